using System;
using System.Text.RegularExpressions;

namespace MidaRa.Helpers
{
    /// <summary>
    /// Helper class for creating virtual IDs from Jellyfin IDs.
    /// </summary>
    public static class VirtualIdHelper
    {
        private const string VirtualIdPrefix = "ace0ace0-ace0-ace0-ace0-";
        /// <summary>
        /// Matches exactly 12 hex digits in either case. Formatting with x12 gives 12 digits only
        /// for values from 0 to 0xFFFFFFFFFFFF. For example, 255 becomes
        /// ace0ace0-ace0-ace0-ace0-0000000000ff.
        /// </summary>
        private static readonly Regex VirtualIdRegex = new(@"^ace0ace0-ace0-ace0-ace0-([0-9a-fA-F]{12})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Converts a real Jellyfin ID (long) to a virtual ID (GUID-like string).
        /// </summary>
        /// <param name="realId">The real Jellyfin ID.</param>
        /// <returns>A GUID-like virtual ID.</returns>
        public static string CreateVirtualId(string realId)
        {
            // Empty input is rejected with ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(realId))
            {
                throw new ArgumentNullException(nameof(realId));
            }

            // Check if already virtual
            if (IsVirtualId(realId))
            {
                // Already-virtual IDs pass through unchanged, so converting twice gives the same
                // result.
                return realId;
            }

            // Try to parse as long
            if (long.TryParse(realId, out long longId))
            {
                // Format as hex, padded to 12 chars
                return $"{VirtualIdPrefix}{longId:x12}";
            }

            // If not a long, we can't convert it
            throw new ArgumentException("Cannot convert ID to virtual ID: not a numeric ID", nameof(realId));
        }

        /// <summary>
        /// Checks if an ID is a virtual ID.
        /// </summary>
        /// <param name="id">The ID to check.</param>
        /// <returns>True if the ID is a virtual ID, false otherwise.</returns>
        public static bool IsVirtualId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            return VirtualIdRegex.IsMatch(id);
        }

        /// <summary>
        /// Converts a virtual ID back to the real Jellyfin ID.
        /// </summary>
        /// <param name="virtualId">The virtual ID to convert.</param>
        /// <param name="realId">The output real ID.</param>
        /// <returns>True if conversion succeeded, false otherwise.</returns>
        public static bool TryGetRealId(string virtualId, out string realId)
        {
            realId = string.Empty;

            if (string.IsNullOrEmpty(virtualId))
            {
                return false;
            }

            var match = VirtualIdRegex.Match(virtualId);
            // Twelve hex digits always fit in a positive long. The value comes back as decimal
            // without padding, so "007" round-trips to "7".
            if (match.Success && long.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, null, out long longId))
            {
                realId = longId.ToString();
                return true;
            }

            return false;
        }
    }
}
