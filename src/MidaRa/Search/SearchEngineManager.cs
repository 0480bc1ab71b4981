/*
 * Implements LucidSearch as an in-memory name index held in MetadataCache, loaded from the index
 * directory on construction. Each add, remove, rebuild or id patch marks the index pending.
 * CommitAsync writes only when a change is pending and persistence is not suppressed, while
 * ForceSaveToDiskAsync always writes. Searches scan every cached entry, score its normalised name
 * and original title against the query, drop weak matches, apply per-type boosts and return the
 * top results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;
using MidaRa.Configuration;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Indexing.Models;
using MidaRa.Search.Models;
using MidaRa.Services.Search.Models;

namespace MidaRa.Search;

public class IndexStatistics
{
    public int DocumentCount { get; set; }
}

public interface ISearchEngine
{
    Task<List<SearchResult>> SearchAsync(string searchTerm, int limit, List<string> types, CancellationToken ct);
    Task IndexItemAsync(MediaItem item);
    Task IndexItemsAsync(IEnumerable<MediaItem> items);
    Task RemoveItemAsync(string itemId);
    Task CommitAsync();
    void SetPersistenceSuppressed(bool suppressed);
    Task ForceSaveToDiskAsync();
    Task SaveMetadataAsync();
    Task RebuildIndexAsync();
    IndexStatistics GetStatistics();
    Task<IEnumerable<string>> GetAllIndexedIdsAsync();
    Task<IEnumerable<string>> GetItemIdsByPathPrefixAsync(string path);
    long GetInternalId(string itemId);
    int SetInternalIds(IReadOnlyDictionary<string, long> map);
}

/// <summary>
/// The LucidSearch engine: a name index over <see cref="MetadataCache"/>, persisted to one file.
/// </summary>
public class SearchEngineManager : ISearchEngine
{
    /// <summary>
    /// A fixed type list, so GetShardStatistics reports these seven types, with zero counts where
    /// nothing is indexed.
    /// </summary>
    public static IEnumerable<string> ShardTypes { get; } = new[] { "Movie", "Series", "Season", "Episode", "BoxSet", "Person", "Studio" };

    private readonly ILogger _logger;
    private readonly string _indexDirectory;
    private readonly MetadataCache _cache;
    private readonly object _saveLock = new();
    /// <summary>
    /// Set by each change and cleared just before a save.
    /// </summary>
    private volatile bool _pending;
    /// <summary>
    /// Suppression blocks only the saves made by CommitAsync.
    /// </summary>
    private volatile bool _suppressed;

    public SearchEngineManager(ILogger logger, string indexDirectory)
    {
        _logger = logger;
        _indexDirectory = indexDirectory;
        _cache = new MetadataCache(logger);
        Directory.CreateDirectory(indexDirectory);
        // An unreadable index file is logged and replaced by an empty index, so construction does
        // not fail for that.
        try
        {
            _cache.LoadFromDisk(indexDirectory);
        }
        catch (Exception ex)
        {
            _logger.ErrorException("LucidSearch: the index file could not be read; starting with an empty index", ex);
            _cache.Clear();
        }
    }

    public Task<List<SearchResult>> SearchAsync(string searchTerm, int limit, List<string> types, CancellationToken ct)
    {
        var results = new List<SearchResult>();
        var query = TextHelper.Normalize(searchTerm);
        // A term that is empty after normalising returns an empty list.
        if (string.IsNullOrEmpty(query))
        {
            return Task.FromResult(results);
        }

        // Types match case-insensitively; an empty types list matches nothing.
        var wanted = new HashSet<string>(types, StringComparer.OrdinalIgnoreCase);
        // Uses default filter options when no plugin instance exists.
        var options = Plugin.Instance?.GetTypeFiltersOptions() ?? new MidaRaTypeFiltersUI();
        var minimum = options.GetMinimumRelevanceScore();
        foreach (var (id, entry) in _cache.GetAll())
        {
            ct.ThrowIfCancellationRequested();
            if (entry is not SearchableContentDto record || !wanted.Contains(record.Type))
            {
                continue;
            }

            // The better of the two scores counts, so a match on the original title alone still
            // qualifies.
            var relevance = Math.Max(Relevance(record.NormalizedName, query), Relevance(record.NormalizedOriginalTitle, query));
            // The minimum is compared with relevance divided by 100: a relevance of 40 passes a
            // minimum of 0.35 but not 0.5.
            if (relevance == 0f || relevance / 100f < minimum)
            {
                continue;
            }

            results.Add(new SearchResult
            {
                Id = id,
                Name = record.Name ?? record.OriginalTitle,
                OriginalTitle = record.OriginalTitle,
                Type = record.Type,
                Score = relevance * Boost(options, record.Type)
            });
        }

        // Equal scores are ordered by name, ignoring case, before limit results are kept.
        return Task.FromResult(results
            .OrderByDescending(r => r.Score)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList());
    }

    private static float Relevance(string normalized, string query) =>
        string.IsNullOrEmpty(normalized) ? 0f : CrossServerIndex.ScoreNormalized(normalized, query);

    private static float Boost(MidaRaTypeFiltersUI options, string type) => type switch
    {
        "Movie" => options.GetMovieBoost(),
        "Series" => options.GetSeriesBoost(),
        "Season" => options.GetSeasonBoost(),
        "Episode" => options.GetEpisodeBoost(),
        "BoxSet" => options.GetBoxSetBoost(),
        "Person" => options.GetPersonBoost(),
        "Studio" => options.GetStudioBoost(),
        _ => 1f
    };

    public Task IndexItemAsync(MediaItem item)
    {
        _cache.AddOrUpdate(item);
        _pending = true;
        return Task.CompletedTask;
    }

    public Task IndexItemsAsync(IEnumerable<MediaItem> items)
    {
        foreach (var item in items)
        {
            _cache.AddOrUpdate(item);
            // An empty sequence leaves the pending flag as it was.
            _pending = true;
        }

        return Task.CompletedTask;
    }

    public Task RemoveItemAsync(string itemId)
    {
        _cache.RemoveMetadata(itemId);
        _pending = true;
        return Task.CompletedTask;
    }

    public Task CommitAsync()
    {
        // No write when nothing changed or while persistence is suppressed.
        if (_pending && !_suppressed)
        {
            SaveToDisk();
        }

        return Task.CompletedTask;
    }

    public void SetPersistenceSuppressed(bool suppressed) => _suppressed = suppressed;

    /// <summary>
    /// Writes even if nothing is pending or persistence is suppressed.
    /// </summary>
    public Task ForceSaveToDiskAsync()
    {
        SaveToDisk();
        return Task.CompletedTask;
    }

    public Task SaveMetadataAsync() => ForceSaveToDiskAsync();

    /// <summary>
    /// Only empties the cache and marks it pending; the index stays empty until items are indexed
    /// again.
    /// </summary>
    public Task RebuildIndexAsync()
    {
        _cache.Clear();
        _pending = true;
        return Task.CompletedTask;
    }

    public IndexStatistics GetStatistics() => new() { DocumentCount = _cache.Count };

    public IEnumerable<KeyValuePair<string, IndexStatistics>> GetShardStatistics()
    {
        // Counts entries per type, ignoring case; types outside ShardTypes are left out of the
        // result.
        var counts = _cache.GetAll()
            .GroupBy(kv => kv.Value.Type, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        return ShardTypes.Select(type => new KeyValuePair<string, IndexStatistics>(
            type, new IndexStatistics { DocumentCount = counts.TryGetValue(type, out var count) ? count : 0 }));
    }

    public Task<IEnumerable<string>> GetAllIndexedIdsAsync() =>
        Task.FromResult<IEnumerable<string>>(_cache.GetAllItemIds());

    public Task<IEnumerable<string>> GetItemIdsByPathPrefixAsync(string path) =>
        Task.FromResult<IEnumerable<string>>(_cache.GetAllItemIdsWithinDirectory(path));

    public long GetInternalId(string itemId) => _cache.GetInternalId(itemId);

    public int SetInternalIds(IReadOnlyDictionary<string, long> map)
    {
        var changed = _cache.PatchInternalIds(map);
        // Marks pending only when at least one id actually changed.
        if (changed > 0)
        {
            _pending = true;
        }

        return changed;
    }

    private void SaveToDisk()
    {
        lock (_saveLock)
        {
            // Clearing pending before the write means a change made during the write sets it
            // again, so the next commit saves once more.
            _pending = false;
            _cache.SaveToDisk(_indexDirectory);
        }
    }
}
