namespace MidaRa.Services.License;

/// <summary>
/// The outcome of a daily plays-out reservation request.
/// </summary>
/// <param name="Status">Outcome of the request.</param>
/// <param name="ReservationId">Opaque reservation token; only meaningful on <see cref="ReservationStatus.Granted"/>.</param>
/// <param name="Used">Plays-out counted toward today's limit; only meaningful on <see cref="ReservationStatus.Granted"/>.</param>
/// <param name="Limit">The limit; <c>-1</c> means unmetered — see <see cref="Unmetered"/>.</param>
/// <param name="ResetsAt">Unix seconds of the next reset; only meaningful on <see cref="ReservationStatus.Granted"/>.</param>
public sealed record Reservation(ReservationStatus Status, string ReservationId, int Used, int Limit, long ResetsAt)
{
    /// <summary>No reservation could be made.</summary>
    public static readonly Reservation Unavailable = new(
        ReservationStatus.Unavailable,
        ReservationId: string.Empty,
        Used: 0,
        Limit: 0,
        ResetsAt: 0);

    /// <summary>
    /// A granted reservation with no limit (<c>Limit = -1</c>).
    /// </summary>
    public static readonly Reservation Unmetered = new(
        ReservationStatus.Granted,
        ReservationId: string.Empty,
        Used: 0,
        Limit: -1,
        ResetsAt: 0);
}
