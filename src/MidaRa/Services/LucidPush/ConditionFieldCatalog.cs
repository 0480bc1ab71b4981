/*
 * Holds the trigger builder's field catalog: each entry pairs a context key with a group, a label,
 * a comparison type and the operators offered for it. The entries are built through F from five
 * shared operator arrays, listed in dropdown order in All, and indexed by a case-insensitive
 * dictionary. ConditionEvaluator.Matches calls TryGetField to pick its comparison path, and any id
 * missing from the catalog is compared as a string. Static fields initialise in textual order, so
 * the operator arrays must stay above All and All must stay above ById, or those initialisers
 * would read null.
 */
using System.Collections.Generic;
using System.Linq;
using MidaRa.Models;

namespace MidaRa.Services.LucidPush
{
    /// <summary>One entry in the trigger builder's field (dropdown) catalog.</summary>
    public class ConditionFieldInfo
    {
        /// <summary>Stable string key sent to the server.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Dropdown section/optgroup.</summary>
        public string Group { get; set; } = string.Empty;

        /// <summary>Human-readable label shown in the builder.</summary>
        public string Label { get; set; } = string.Empty;

        /// <summary>Coarse comparison type — drives both coercion and which operators apply.</summary>
        public ConditionFieldType Type { get; set; }

        /// <summary>Operators this field supports.</summary>
        public List<ConditionOperator> Operators { get; set; } = new List<ConditionOperator>();
    }

    /// <summary>
    /// The trigger builder's catalog of event-context fields: each entry carries a stable id
    /// (the <c>{id}</c> message-template token), its comparison type and the operators it supports.
    /// </summary>
    public static class ConditionFieldCatalog
    {
        /// <summary>
        /// Builds one catalog entry. ToList copies the shared operator array into a new list, so
        /// changing one field's Operators list leaves the array and every other field untouched. A
        /// null ops array would throw from ToList while the static list is being built, which would
        /// fail the whole type's initialisation.
        /// </summary>
        private static ConditionFieldInfo F(
            string id,
            string group,
            string label,
            ConditionFieldType type,
            ConditionOperator[] ops)
        {
            // Group and Label are only for display in the builder. The evaluator reads only Type,
            // through TryGetField, and never consults Operators. An operator outside a type's
            // switch in ConditionEvaluator simply evaluates to false rather than throwing.
            return new ConditionFieldInfo
            {
                Id = id,
                Group = group,
                Label = label,
                Type = type,
                Operators = ops.ToList()
            };
        }

        // Operator sets per field type.
        private static readonly ConditionOperator[] StringOps =
        {
            ConditionOperator.Equals, ConditionOperator.NotEquals,
            ConditionOperator.Contains, ConditionOperator.NotContains,
            ConditionOperator.StartsWith, ConditionOperator.EndsWith,
            ConditionOperator.In, ConditionOperator.NotIn,
            ConditionOperator.Matches
        };

        /// <summary>
        /// In and NotIn split the condition value on ',' or ';', trim each piece and skip any piece
        /// that will not parse as a number. The remaining values are compared within 1e-9, so "7;
        /// 8.5" matches an actual 8.5. Because the comma is a list separator, a threshold written
        /// with a decimal comma only works with the single-value operators, where the
        /// current-culture parse applies.
        /// </summary>
        private static readonly ConditionOperator[] NumberOps =
        {
            ConditionOperator.Equals, ConditionOperator.NotEquals,
            ConditionOperator.GreaterThan, ConditionOperator.LessThan,
            ConditionOperator.GreaterOrEqual, ConditionOperator.LessOrEqual,
            ConditionOperator.In, ConditionOperator.NotIn
        };

        /// <summary>
        /// Equals and NotEquals parse the condition value with bool.TryParse, also accepting "1"
        /// and "0". An unparsable expected value makes both of them false, not just Equals. IsFalse
        /// is also the only operator that matches when the field is absent or null in the event
        /// context.
        /// </summary>
        private static readonly ConditionOperator[] BoolOps =
        {
            ConditionOperator.IsTrue, ConditionOperator.IsFalse,
            ConditionOperator.Equals, ConditionOperator.NotEquals
        };

        /// <summary>
        /// These compare calendar days only. Equals is true for any two timestamps that fall on the
        /// same day once string input has been normalised to UTC. In and NotIn are not offered
        /// because EvalDate has no list branch and would return false for them.
        /// </summary>
        private static readonly ConditionOperator[] DateOps =
        {
            ConditionOperator.Equals, ConditionOperator.NotEquals,
            ConditionOperator.GreaterThan, ConditionOperator.LessThan,
            ConditionOperator.GreaterOrEqual, ConditionOperator.LessOrEqual
        };

        /// <summary>
        /// Contains and NotContains test whether any list element equals the whole condition value,
        /// ignoring case, and never perform a substring search. In and NotIn test whether any
        /// element equals any entry of a comma or semicolon separated value. For example, the
        /// genres [Drama, Comedy] with In "comedy; horror" match. A single string context value is
        /// treated as a one-element list.
        /// </summary>
        private static readonly ConditionOperator[] ListOps =
        {
            ConditionOperator.Contains, ConditionOperator.NotContains,
            ConditionOperator.In, ConditionOperator.NotIn
        };

        /// <summary>
        /// The full ordered catalog. Order is the dropdown order (grouped by
        /// <see cref="ConditionFieldInfo.Group"/>).
        /// </summary>
        public static readonly IReadOnlyList<ConditionFieldInfo> All = new List<ConditionFieldInfo>
        {
            F("itemName", "Item", "Item name", ConditionFieldType.String, StringOps),
            F("itemId", "Item", "Item ID", ConditionFieldType.String, StringOps),
            F("type", "Item", "Item type (Movie / Episode / Series / Season / Album)", ConditionFieldType.String, StringOps),
            F("genre", "Item", "Genre", ConditionFieldType.StringList, ListOps),
            F("officialRating", "Item", "Parental rating", ConditionFieldType.String, StringOps),
            F("year", "Item", "Year", ConditionFieldType.Number, NumberOps),
            F("communityRating", "Item", "Community rating (0–10)", ConditionFieldType.Number, NumberOps),
            F("collection", "Item", "Collection membership", ConditionFieldType.Date, DateOps),
            F("tag", "Episodes", "Tag", ConditionFieldType.StringList, ListOps),
            F("studio", "Episodes", "Studio", ConditionFieldType.StringList, ListOps),
            F("network", "Episodes", "Network (TV series)", ConditionFieldType.Bool, BoolOps),
            F("album", "Episodes", "Album name", ConditionFieldType.Bool, BoolOps),
            F("artist", "Episodes", "Artist name", ConditionFieldType.Bool, BoolOps),
            F("albumArtist", "Episodes", "Album-artist name", ConditionFieldType.Bool, BoolOps),
            F("albumArtistIsFavorite", "Episodes", "Album artist is favourite", ConditionFieldType.Bool, BoolOps),
            F("albumArtistPlaybackCount", "Episodes", "Album artist's play count", ConditionFieldType.Bool, BoolOps),
            F("albumArtistPlaybackCountToday", "Episodes", "Album artist plays today (viewer)", ConditionFieldType.Bool, BoolOps),
            F("albumArtistLastPlayedDate", "Episodes", "Album artist last played", ConditionFieldType.Bool, BoolOps),
            F("releaseDate", "Episodes", "Release date", ConditionFieldType.Date, DateOps),
            F("episode", "Episodes", "Episode number", ConditionFieldType.Bool, BoolOps),
            F("season", "Episodes", "Season number", ConditionFieldType.Bool, BoolOps),
            F("episode.inProgress", "Episodes", "Viewer has started but not finished this episode", ConditionFieldType.Bool, BoolOps),
            F("episode.unwatched", "Episodes", "Viewer has not started this episode", ConditionFieldType.Bool, BoolOps),
            F("episode.progressMinutes", "Episodes", "Minutes viewed of this episode", ConditionFieldType.Bool, BoolOps),
            F("episode.durationMinutes", "Episodes", "Episode duration (minutes)", ConditionFieldType.Bool, BoolOps),
            F("episode.progressPercent", "Episodes", "Percent viewed of this episode", ConditionFieldType.Bool, BoolOps),
            F("episode.playedPercentage", "Episodes", "Played percentage of this episode", ConditionFieldType.String, StringOps),
            F("season.unwatchedCount", "Episodes", "Unwatched episodes left in the season", ConditionFieldType.Number, NumberOps),
            F("season.watchedCount", "Episodes", "Episodes the viewer has watched in the season", ConditionFieldType.Number, NumberOps),
            F("season.eligibleCount", "Episodes", "Eligible (aired) episodes in the season", ConditionFieldType.String, StringOps),
            F("season.totalRuntimeMinutes", "Seasons", "Season total runtime (minutes)", ConditionFieldType.String, StringOps),
            F("season.remainingMinutes", "Seasons", "Remaining behaviour-gate runtime (minutes)", ConditionFieldType.String, StringOps),
            F("season.progressPercent", "Music", "Percent watched of the season", ConditionFieldType.String, StringOps),
            F("season.remainingPercent", "Music", "Percent of the season left after the viewer's watched progress", ConditionFieldType.String, StringOps),
            F("season.remainingAfterCurrentMinutes", "Seasons", "Remaining season time (minutes) from the current episode's position", ConditionFieldType.String, StringOps),
            F("season.remainingAfterCurrentPercent", "Series", "Percent attributable to the current episode plus unseen episodes", ConditionFieldType.String, StringOps),
            F("series.unwatchedCount", "Series", "Unwatched episodes left in the series", ConditionFieldType.Bool, BoolOps),
            F("series.watchedCount", "Viewer", "Episodes the viewer has watched in the series", ConditionFieldType.String, StringOps),
            F("series.eligibleCount", "Viewer", "Eligible (aired) episodes in the series", ConditionFieldType.String, StringOps),
            F("series.progressPercent", "Viewer", "Percent of eligible episodes the viewer has watched", ConditionFieldType.String, StringOps),
            F("userName", "Viewer", "Viewer name", ConditionFieldType.StringList, ListOps),
            F("linkedJellyfinUserId", "Viewer", "Linked Jellyfin user ID", ConditionFieldType.StringList, ListOps),
            F("adultEnabled", "Viewer", "Adult content enabled", ConditionFieldType.StringList, ListOps),
            F("maxParentalRating", "Viewer", "Maximum parental rating (e.g. PG-13)", ConditionFieldType.Number, NumberOps),
            F("profileRating", "Viewer", "Profile watch rating (movie/TV/YouTube per item type)", ConditionFieldType.Number, NumberOps),
            F("resolvedRating", "Viewer", "Profile rating cap for the item's type (movie/tv/youtube)", ConditionFieldType.String, StringOps),
            F("videoTimeLimitMinutes", "Viewer", "Combined movies + TV limit (minutes / day)", ConditionFieldType.Number, NumberOps),
            F("musicTimeLimitMinutes", "Viewer", "Music time limit (minutes / day, 0 = no listening)", ConditionFieldType.Bool, BoolOps),
            F("youtubeTimeLimitMinutes", "Viewer", "YouTube time limit (minutes / day)", ConditionFieldType.Bool, BoolOps),
            F("profileVideoWatchedMinutes", "Viewer", "Movie + TV minutes the viewer has watched so far today (decremented by approved extensions)", ConditionFieldType.Bool, BoolOps),
            F("profileMusicListenedMinutes", "Viewer", "Music minutes the viewer has listened so far today", ConditionFieldType.Number, NumberOps),
            F("profileYouTubeWatchedMinutes", "Viewer", "YouTube minutes the viewer has watched so far today (decremented by approved extensions)", ConditionFieldType.String, StringOps),
            F("profileVideoBehaviourMaximum", "Viewer", "Intermediate movie/TV watching escalation (0 Ask · 1 At Day End · 2 Immediately)", ConditionFieldType.Date, DateOps),
            F("profileMusicBehaviourMaximum", "Age rating", "Intermediate music listening escalation (0 Ask · 1 At Day End · 2 Immediately)", ConditionFieldType.Number, NumberOps),
            F("profileYouTubeBehaviourMaximum", "Age rating", "Intermediate YouTube watching escalation (0 Ask · 1 At Day End · 2 Immediately)", ConditionFieldType.Number, NumberOps),
            F("profileDailyLimitBehaviourMaximum", "Age rating", "Daily-limit final warning escalation (0 Ask · 1 At Day End · 2 Immediately)", ConditionFieldType.String, StringOps),
            F("itemRating", "Age rating", "Detected TV-Parental age rating", ConditionFieldType.String, StringOps),
            F("viewerMaxRating", "Age rating", "Viewer's profile rating cap for the item's type", ConditionFieldType.Bool, BoolOps),
            F("viewerWouldBlock", "Age rating", "Item is above the viewer's profile rating cap for its type", ConditionFieldType.Number, NumberOps),
            F("viewerWouldAllow", "Age rating", "Item is at or below the viewer's profile rating cap for its type", ConditionFieldType.Number, NumberOps),
            F("viewerWouldLimitVideoTime", "Compound", "Item is no higher than the viewer's highest enabled patterned rating", ConditionFieldType.String, StringOps),
            F("media.title", "Compound", "Series title, else season title, else item title", ConditionFieldType.String, StringOps),
            F("media.name", "Compound", "Alias of media.title", ConditionFieldType.String, StringOps),
            F("media.id", "Compound", "Series ID, else season ID, else item ID", ConditionFieldType.String, StringOps),
            F("media.year", "Compound", "Series year, else season year, else item year", ConditionFieldType.Bool, BoolOps),
            F("media.genre", "Compound", "Series genre, else season genre, else item genre", ConditionFieldType.Bool, BoolOps)
        };

        // O(1) id lookup, case-insensitive so a copied/typed id matches regardless of casing.
        private static readonly Dictionary<string, ConditionFieldInfo> ById =
            All.ToDictionary(f => f.Id, f => f, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Returns true when <paramref name="id"/> is a known catalog field.</summary>
        public static bool TryGetField(string id, out ConditionFieldInfo field)
        {
            // The lookup ignores case, so "ItemName" resolves to the itemName entry. A null id
            // would throw from Dictionary.TryGetValue. Matches avoids this by rejecting null or
            // whitespace fields before it gets here. Building ById with ToDictionary means any
            // duplicate id, including one that differs only by case, throws during type
            // initialisation.
            return ById.TryGetValue(id, out field);
        }
    }
}
