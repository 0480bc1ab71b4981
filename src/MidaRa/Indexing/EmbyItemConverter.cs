/*
 * Filters Emby library items down to the shard media types and copies the fields the index keeps
 * into a MediaItem record. Virtual items and every other type give null, so callers have to skip
 * null results.
 */
using System;
using System.Linq;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Logging;
using MidaRa.Compat;
using MidaRa.Indexing.Models;
using MidaRa.Search;

namespace MidaRa.Indexing
{
    /// <summary>
    /// Converts Emby items into index records; shared by the full index, the live sync and the reconcile.
    /// </summary>
    public static class EmbyItemConverter
    {
        public static MediaItem? ToMediaItem(BaseItem item, ILogger logger)
        {
            var typeName = item.GetType().Name;
            if (item.IsVirtualItem || !IsShardMediaType(typeName))
            {
                return null;
            }

            // Id is formatted with Fmt.Guid, and InternalId keeps the server's numeric id next to
            // it.
            return new MediaItem
            {
                Id = item.Id.ToString(Fmt.Guid),
                Name = item.Name,
                OriginalTitle = item.OriginalTitle,
                Type = typeName,
                Path = item.Path,
                InternalId = item.InternalId
            };
        }

        public static bool IsShardMediaType(string typeName)
        {
            // Compares the runtime class name with ShardTypes ignoring case, so a name that
            // differs only in letter case still qualifies.
            return SearchEngineManager.ShardTypes.Contains(typeName, StringComparer.OrdinalIgnoreCase);
        }
    }
}
