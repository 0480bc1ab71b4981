namespace MidaRa.Services.License;

using MidaRa.Configuration.Options;
using System;
using System.Collections.Generic;

/// <summary>What the cached <see cref="LicenseTicket"/> entitles this server to do.</summary>
/// <remarks>
/// The owner's local UX policy, derived from the signed ticket and re-computed on every
/// plugin start — so gates flip as the ticket refreshes. Holds no <see cref="MidaRa.Plugin"/>
/// reference (a static constant drags the plugin statics into the type initializer) and
/// stays independent of configuration, so it can back both the show/hide gating on the
/// config page and the runtime enforcement in the services.
///
/// Enforcement note: structural limits — protected tabs, the row cap, the sorts ledger —
/// are also enforced server-authoritatively by the license API; these mirrors exist to
/// gate the UI and avoid a doomed round trip. The recommendations row is the exception:
/// generating it no longer touches the sorts ledger server-side, so it is gated here only.
/// </remarks>
public sealed class LicenseRights
{
    /// <summary>No usable ticket: nothing but Search is entitled.</summary>
    public static readonly LicenseRights None = new(null, isFresh: false);

    /// <summary>
    /// Never null. With no ticket it holds default limits, so every limit-based gate reads off or
    /// zero.
    /// </summary>
    private readonly LicenseLimits _limits;

    /// <summary>
    /// IsFresh comes from At, which requires now to be strictly before ExpiresAt. At the exact
    /// expiry second the ticket is already stale.
    /// </summary>
    private LicenseRights(LicenseTicket? ticket, bool isFresh)
    {
        HasTicket = ticket is not null;
        IsFresh = isFresh;
        TierName = ticket?.Tier ?? string.Empty;
        _limits = ticket?.Limits ?? new LicenseLimits();
    }

    /// <summary>
    /// Rights as of <paramref name="now"/>. The signature check stays with the reader —
    /// whoever builds the value must already hold a verified ticket; this only applies the
    /// local freshness window (with its offline grace) so fade windows re-evaluate over time.
    /// </summary>
    public static LicenseRights At(LicenseTicket? ticket, DateTimeOffset now) =>
        ticket is null ? None : new LicenseRights(ticket, now.ToUnixTimeSeconds() < ticket.ExpiresAt);

    /// <summary>Whether a valid ticket is cached at all (even a faded one).</summary>
    public bool HasTicket { get; }

    /// <summary>Whether the ticket is still inside its expiry (plus offline grace).</summary>
    public bool IsFresh { get; }

    /// <summary>The tier name to display; empty with no ticket.</summary>
    public string TierName { get; }

    /// <summary>Free and above: simulations can check a ticket.</summary>
    public bool Search => HasTicket;

    /// <summary>Standard and above: auto requests and LucidScan are entitled.</summary>
    public bool Push => HasTicket;

    /// <summary>Standard and above: the relay (Seerr) is unlocked while fresh — LucidSeerr fades.</summary>
    public bool Seerr => IsFresh;

    /// <summary>Standard and above: LucidTop runs while fresh.</summary>
    public bool LucidTop => IsFresh;

    /// <summary>Standard and above: LucidFlow sorts folders while fresh — totals lock at lapse.</summary>
    public bool LucidFlow => IsFresh;

    /// <summary>The per-tier auto-update entitlement, held through lapse like the other caps.</summary>
    public bool AutoUpdate => IsFresh && _limits.AutoUpdate;

    /// <summary>
    /// The recommendations row: a Standard+ capability generated from Seerr (0 API calls),
    /// fading with the relay while the cached rows keep rendering.
    /// </summary>
    public bool Recommendations => IsFresh && _limits.LucidTopReco;

    /// <summary>
    /// Editable virtual rows the UI may expose at once: 0 off tier or lapsed, -1 unlimited,
    /// else the tier's cap. A deliberately crude count mirroring the server's enabled-and-ordinal
    /// cap for the custom; the server enforces the rest (the row-as-created limit, and
    /// exactly which custom rows keep serving at lapse).
    /// </summary>
    public int LucidTopRows => IsFresh ? _limits.LucidTopRows : 0;

    /// <summary>
    /// The config page's virtual-row gate: the enabled subset the entitlement allows,
    /// recommendations subject to <see cref="Recommendations"/> and customs to
    /// <see cref="LucidTopRows"/>.
    /// </summary>
    public List<VirtualSectionConfig> AllowedSections(IEnumerable<VirtualSectionConfig> sections)
    {
        List<VirtualSectionConfig> allowed = [];
        // Only enabled custom rows count toward the cap, in input order. For example, a cap of 2
        // with three enabled customs keeps the first two. The recommendations row never takes a
        // custom slot here.
        int customs = 0;
        foreach (VirtualSectionConfig section in sections)
        {
            // Disabled sections are skipped before any gate, so they never use up a slot.
            if (!section.Enabled)
            {
                continue;
            }

            // The recommendations row is gated only by Recommendations, whatever the custom cap
            // is.
            if (section.Type == VirtualRowTypes.Recommendations)
            {
                if (Recommendations)
                {
                    allowed.Add(section);
                }
            }
            else if (LucidTopRows == LicenseLimits.Unlimited || customs < LucidTopRows)
            {
                // With LucidTopRows at 0 (lapsed or off) no custom passes. Unlimited is tested
                // first because customs < -1 is never true.
                allowed.Add(section);
                customs++;
            }
        }

        return allowed;
    }
}
