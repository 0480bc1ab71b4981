namespace MidaRa.Services.License;

/// <summary>
/// Immutable license/usage snapshot composed by <see cref="LicenseService"/>. Carries the
/// server-presented tier (or <c>free</c> fallback) plus quota state.
/// </summary>
public sealed class LicenseStatus
{
    /// <summary>
    /// Server-presented tier id, or empty when the server hasn't produced a valid ticket yet
    /// (free tier fallback).
    /// </summary>
    public string TierId { get; init; } = string.Empty;

    /// <summary>
    /// Human-readable tier name from the server, or empty when no ticket is available.
    /// </summary>
    public string TierName { get; init; } = string.Empty;

    /// <summary>
    /// Hard entitlements applied to every library scan + single apply.
    /// </summary>
    public LicenseLimits Limits { get; init; } = new();

    /// <summary>
    /// Per-day counters for movies scanned and scenes applied against the server-presented tier's
    /// quota. Distinct from <see cref="Limits"/>.
    /// </summary>
    public LicenseUsage Usage { get; init; } = new();

    /// <summary>
    /// True when the cache holds a valid ticket the plugin can currently honor.
    /// </summary>
    public bool HasTicket { get; init; }

    /// <summary>
    /// True when the cached status reflects a freshly-pulled ticket from the server.
    /// </summary>
    public bool IsFresh { get; init; }

    /// <summary>
    /// Human-readable status message returned by the server, or empty when no tier is
    /// available.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// True when the most recent server-pull attempt could not reach the worker, regardless of
    /// whether a cached ticket exists.
    /// </summary>
    public bool ServerUnreachable { get; init; }

    /// <summary>
    /// Unix epoch seconds when the daily movie cap resets.
    /// </summary>
    public long ResetsAt { get; init; }
}
