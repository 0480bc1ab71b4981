namespace MidaRa.Services.License;

/// <summary>Outcome of a reservation request. Granted and Accepted are one value.</summary>
public enum ReservationStatus
{
    Accepted = 0,
    /// <summary>
    /// An alias with the same value, so a switch cannot list both as cases.
    /// </summary>
    Granted = Accepted,
    Denied,
    Unavailable
}
