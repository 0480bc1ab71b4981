namespace MidaRa.Services.License;

/// <summary>The <c>code</c> values of the license API's error bodies.</summary>
public static class ApiErrorCodes
{
    public const string QuotaExceeded = "quota_exceeded";
}
