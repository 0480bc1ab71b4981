using System;
using System.Collections.Generic;
using System.Linq;
using MidaRa.Helpers;
using MidaRa.Search.Models;

namespace MidaRa.Search
{
    /// <summary>
    /// Process-wide bounded LRU of recently-seen <see cref="SearchResult"/> items.
    /// Populated by <c>SeerrSearchService</c> with remote catalog hits so they can later be
    /// found again by an in-memory name lookup.
    ///
    /// Keyed by item id: re-adding a result moves it to the MRU and refreshes its timestamp,
    /// so the most-recent payload always wins.
    ///
    /// Holds at most 2,000 entries, each expiring 60 minutes after it was last added.
    /// </summary>
    internal static class CrossServerIndex
    {
        /// <summary>
        /// With the &gt;= check in AddOrUpdate, the index never holds more than 2,000 entries after
        /// an add.
        /// </summary>
        private const int Capacity = 2000;
        private static readonly TimeSpan EntryTtl = TimeSpan.FromMinutes(60);

        private static readonly object _lock = new();
        // key = item id → LinkedListNode pointing at an IndexedItem holding the cached item
        private static readonly Dictionary<string, LinkedListNode<IndexedItem>> _items = new(StringComparer.Ordinal);
        // MRU order: most-recently-added at the front
        private static readonly LinkedList<IndexedItem> _lru = new();

        /// <summary>
        /// Adds or refreshes items in the index. Oldest entry is evicted when over capacity.
        /// </summary>
        public static void AddOrUpdate(IEnumerable<SearchResult> items)
        {
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                // Expired entries are pruned first so they do not count toward capacity and push
                // out fresher ones.
                PruneStaleLocked(now);

                foreach (var item in items)
                {
                    var normalized = TextHelper.Normalize(item.Name);
                    // A name that normalizes to empty could never match a query, so such an item
                    // is not stored.
                    if (string.IsNullOrEmpty(normalized))
                    {
                        continue;
                    }

                    var normalizedOriginal = TextHelper.Normalize(item.OriginalTitle);
                    // Stored as a copy, so later changes to the caller's object do not reach the
                    // cache.
                    var entry = new IndexedItem(Clone(item), normalized, normalizedOriginal, now);

                    // The existing entry is removed before the capacity check, so refreshing an
                    // item in a full index evicts nothing else.
                    if (_items.TryGetValue(item.Id, out var existing))
                    {
                        _lru.Remove(existing);
                        _items.Remove(item.Id);
                    }

                    // Evicts from the tail, the least recently added, until there is room for one
                    // more.
                    while (_items.Count >= Capacity)
                    {
                        var oldest = _lru.Last;
                        if (oldest == null)
                        {
                            break;
                        }
                        _items.Remove(oldest.Value.Item.Id);
                        _lru.RemoveLast();
                    }

                    var node = _lru.AddFirst(entry);
                    _items[item.Id] = node;
                }
            }
        }

        /// <summary>
        /// Returns cached items whose normalized name matches the query (exact / prefix /
        /// substring), scored by relevance. Returns up to <paramref name="limit"/> items
        /// ordered by score, with ties broken by name for stable presentation.
        /// </summary>
        public static List<SearchResult> FindForQuery(string query, int limit)
        {
            // A null or empty normalized query returns an empty list instead of matching
            // everything.
            var normalizedQuery = TextHelper.Normalize(query) ?? string.Empty;
            if (normalizedQuery.Length == 0)
            {
                return new List<SearchResult>();
            }

            var scored = new List<(IndexedItem item, float score)>();

            lock (_lock)
            {
                PruneStaleLocked(DateTime.UtcNow);

                foreach (var entry in _lru)
                {
                    var score = ScoreForEntry(entry, normalizedQuery);
                    if (score > 0)
                    {
                        scored.Add((entry, score));
                    }
                }
            }

            // Scoring runs under the lock; sorting and copying run outside it. A limit of zero or
            // less yields an empty list.
            return scored
                .OrderByDescending(s => s.score)
                .ThenBy(s => s.item.Item.Name, StringComparer.OrdinalIgnoreCase)
                .Take(limit)
                .Select(s =>
                {
                    var copy = Clone(s.item.Item);
                    copy.Score = s.score;
                    return copy;
                })
                .ToList();
        }

        private static float ScoreForEntry(IndexedItem entry, string normalizedQuery)
        {
            var score = ScoreNormalized(entry.NormalizedName, normalizedQuery);
            // The original title is consulted only when the name scores 0, so a name substring
            // match (50) stands even where the original title would match exactly (100).
            if (score == 0f && !string.IsNullOrEmpty(entry.NormalizedOriginalTitle))
            {
                score = ScoreNormalized(entry.NormalizedOriginalTitle, normalizedQuery);
            }
            return score;
        }

        /// <summary>
        /// Scores a normalized name against a normalized query: 100 for an exact match,
        /// 80 for a prefix match, 50 for a substring match, otherwise 0.
        /// </summary>
        internal static float ScoreNormalized(string normalizedName, string normalizedQuery)
        {
            // Checks run from strongest to weakest because an exact match is also a prefix and a
            // substring match.
            if (normalizedName.Equals(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            {
                return 100f;
            }
            if (normalizedName.StartsWith(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            {
                return 80f;
            }
            if (!normalizedName.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            {
                return 0f;
            }
            return 50f;
        }

        /// <summary>
        /// Makes a shallow copy of a <see cref="SearchResult"/> so the index never hands
        /// out references that callers could mutate and corrupt cached state.
        /// </summary>
        private static SearchResult Clone(SearchResult item) => new()
        {
            Id = item.Id,
            Name = item.Name,
            Type = item.Type,
            OriginalTitle = item.OriginalTitle,
            Score = item.Score,
            ProductionYear = item.ProductionYear,
            PrimaryImageAspectRatio = item.PrimaryImageAspectRatio,
            ImageTagsJson = item.ImageTagsJson,
            BackdropImageTagsJson = item.BackdropImageTagsJson,
            ServerId = item.ServerId,
            MediaType = item.MediaType,
        };

        /// <summary>
        /// Drops LRU entries whose TTL has expired, walking the whole list from the tail.
        ///
        /// Caller must hold <c>_lock</c>.
        /// </summary>
        private static void PruneStaleLocked(DateTime now)
        {
            // Entries expire when strictly older than 60 minutes: one added at 10:00 is dropped by
            // the first prune after 11:00.
            var node = _lru.Last;
            while (node != null)
            {
                // Previous is read before removal, because a removed node is unlinked from the
                // list.
                var prev = node.Previous;
                if (now - node.Value.FetchedAtUtc > EntryTtl)
                {
                    _items.Remove(node.Value.Item.Id);
                    _lru.Remove(node);
                }
                node = prev;
            }
        }

        private sealed class IndexedItem
        {
            public IndexedItem(SearchResult item, string normalizedName, string normalizedOriginalTitle, DateTime fetchedAtUtc)
            {
                Item = item;
                NormalizedName = normalizedName;
                NormalizedOriginalTitle = normalizedOriginalTitle;
                FetchedAtUtc = fetchedAtUtc;
            }

            public SearchResult Item { get; }
            public string NormalizedName { get; }
            public string NormalizedOriginalTitle { get; }
            public DateTime FetchedAtUtc { get; }
        }
    }
}
