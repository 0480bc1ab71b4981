namespace MidaRa.Services.License;

/// <summary>
/// Host-environment inputs for <see cref="LicenseService"/>. Grouped into a single record so the
/// service constructor has a manageable parameter list and so tests can substitute a precomputed
/// server id, a throwaway configuration directory, or a deterministic uptime source without poking
/// at embedded statics.
/// </summary>
/// <param name="ServerId">
/// Raw Jellyfin server id.
/// </param>
/// <param name="ConfigurationDirectory">
/// Directory the license ticket lives in.
/// </param>
/// <param name="ReadLicenseKey">
/// Live reader for the operator's license key. Returning <c>null</c> means "no key entered".
/// </param>
public sealed record LicenseEnvironment(
    string ServerId,
    string ConfigurationDirectory,
    Func<string?> ReadLicenseKey)
{
    /// <summary>
    /// Monotonic process uptime source. Defaults to <see cref="Environment.TickCount64"/>; tests
    /// override via the <c>init</c> accessor to drive the failure-cache freshness check
    /// deterministically.
    /// </summary>
    public Func<TimeSpan> Uptime { get; init; } = static () => TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Per-attempt delays for the server-pull refund path. The retry loop always makes
    /// <c>Count + 1</c> attempts: one initial plus one per delay. Defaults to 5s + 30s.
    /// </summary>
    public IReadOnlyList<TimeSpan> RefundRetryDelays { get; init; } =
        [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30)];
}
