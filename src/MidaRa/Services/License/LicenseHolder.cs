namespace MidaRa.Services.License;

/// <summary>The identity a license call is made under: this server and its license key.</summary>
public sealed record LicenseHolder(string ServerId, string LicenseKey);
