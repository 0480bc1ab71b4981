namespace MidaRa.Services.Update;

/// <summary>The signed reply of the update check: {"version", "sha256"}.</summary>
public class LatestVersionResponse
{
    public string? Version { get; set; }
    /// <summary>
    /// Either property stays null when the reply lacks that field.
    /// </summary>
    public string? Sha256 { get; set; }
}
