using MidaRa.Security;

namespace MidaRa.Services.License;

/// <summary>
/// The outcome of a license validation probe.
/// </summary>
/// <param name="Status">Outcome of the probe.</param>
/// <param name="Reply">The signed reply that backs the outcome, or <c>null</c> when unavailable.</param>
/// <param name="Message">Human-readable explanation.</param>
public sealed record LicenseCheck(LicenseCheckStatus Status, SignedReply? Reply, string Message);
