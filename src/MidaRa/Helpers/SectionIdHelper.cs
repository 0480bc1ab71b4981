/*
 * Builds and parses home-row section ids of the form midara_{type} or midara_{type}_{user}.
 * Parsing works by splitting on '_', so the type is the second part and the user the third.
 */
using System;
using MidaRa.Models;

namespace MidaRa.Helpers
{
    /// <summary>
    /// Builds and reads LucidTop home-row ids: midara_{type}[_{userId "N"}].
    /// </summary>
    public static class SectionIdHelper
    {
        private const string Prefix = "midara_";

        public static string GenerateSectionId(VirtualSectionType type, string? userId = null)
        {
            var id = Prefix + type;
            if (string.IsNullOrWhiteSpace(userId))
            {
                return id;
            }

            // A GUID user id is written in "N" form (32 hex digits, no hyphens), so it adds no
            // extra '_' or '-' to the id; other ids are only trimmed.
            return id + "_" + (Guid.TryParse(userId, out var guid) ? guid.ToString("N") : userId.Trim());
        }

        public static bool IsMidaRaSection(string sectionId) =>
            sectionId != null && sectionId.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for null, for ids without a type part, for values outside the enum (a
        /// numeric "99" parses but fails IsDefined) and for None.
        /// </summary>
        public static VirtualSectionType? ParseSectionType(string sectionId)
        {
            var parts = sectionId?.Split('_');
            if (parts == null || parts.Length < 2
                || !Enum.TryParse<VirtualSectionType>(parts[1], true, out var type)
                || !Enum.IsDefined(type) || type == VirtualSectionType.None)
            {
                return null;
            }

            return type;
        }

        public static string? GetUserIdFromSectionId(string sectionId)
        {
            var parts = sectionId?.Split('_');
            // Returns the user part as stored, so a GUID comes back in "N" form.
            return parts != null && parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null;
        }

        /// <summary>
        /// A GUID in any accepted form becomes the lower-case hyphenated "D" form, so the "N" id
        /// from a section id and a "D" id compare equal after normalising; other ids are trimmed
        /// and lower-cased.
        /// </summary>
        public static string NormalizeUserId(string userId) =>
            Guid.TryParse(userId, out var guid) ? guid.ToString() : userId.Trim().ToLowerInvariant();
    }
}
