/*
 * Builds a fixed list of display entries, one per listed trigger kind, each named by its enum
 * member's ToString, then indexes that list in a case-insensitive dictionary so GetLabel can turn
 * a stored trigger name into its label.
 */
using System.Collections.Generic;
using System.Linq;
using MidaRa.Models;

namespace MidaRa.Services.LucidPush;

/// <summary>One trigger kind's name + display text. <see cref="Name"/> is the exact
/// <see cref="LucidPushTrigger"/> enum-member name.</summary>
public class LucidPushTriggerInfo
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Display metadata for every trigger kind. Unknown trigger names degrade to the
/// raw name as their label.
/// </summary>
public static class LucidPushTriggerCatalog
{
    /// <summary>
    /// Name comes from the enum's ToString, so renaming a member changes the key GetLabel looks up.
    /// </summary>
    private static LucidPushTriggerInfo Info(LucidPushTrigger t, string label, string description) =>
        new()
        {
            Name = t.ToString(),
            Label = label,
            Description = description,
        };

    public static readonly IReadOnlyList<LucidPushTriggerInfo> All = new List<LucidPushTriggerInfo>
    {
        Info(LucidPushTrigger.UserLogin, "Login", "A user logs in to the server (session authenticated)."),
        Info(LucidPushTrigger.PlaybackStart, "Playback Start", "A user starts playback of an item."),
        Info(LucidPushTrigger.ItemAdded, "Item Added", "An item (movie/episode/etc.) is added to the library."),
        Info(LucidPushTrigger.Scheduled, "Scheduled", "A recurring server-settings time (daily/weekly cadence), evaluated on Jellyfin's own job schedule."),
        Info(LucidPushTrigger.ApiPush, "API Push", "The nightly LucidSparks API-key push path (not yet implemented — behaves like 'never fires')."),
        Info(LucidPushTrigger.SessionConnect, "Session Connect", "A WebSocket control session finishes its versioned capability handshake (the connect event I13's Scheduled check-in rides on)."),
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below All; a duplicate name,
    /// compared ignoring case, makes ToDictionary throw and the type fail to initialize.
    /// </summary>
    private static readonly Dictionary<string, LucidPushTriggerInfo> ByName =
        All.ToDictionary(t => t.Name, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lookup ignores case, so "userlogin" yields "Login"; a null name yields an empty string
    /// rather than null.
    /// </summary>
    public static string GetLabel(string name) =>
        !string.IsNullOrEmpty(name) && ByName.TryGetValue(name, out var info) ? info.Label : name ?? string.Empty;
}
