/*
 * Answers search-hint requests by running the plugin's loaded search engine, optionally merging
 * results from a background Seerr feed, filtering by user access and parent scope, paging, and
 * converting the page into BaseItemDto objects. GetSearchHints drives the whole path: it validates
 * the term, builds a normalized key for a 30-second page cache, starts or reuses a per-query Seerr
 * task, and runs the local engine, searching deeper when access filtering thins the results. It
 * then hands the page to the batch converter, which reads and fills a separate 60-second per-item
 * DTO cache. Both caches are static and shared by every instance, each guarded by its own lock and
 * kept as a dictionary plus a most-recent-first linked list. A finished Seerr task that produced
 * results evicts the cached pages for its query, so the next request sees them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Patching;
using MidaRa.Search;
using MidaRa.Search.Models;
using MidaRa.Services.Core;
using MidaRa.Services.Seerr;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;

namespace MidaRa.Api
{
    /// <summary>
    /// Service for handling search requests.
    /// </summary>
    public class SearchService : BaseApiService
    {
        /// <summary>
        /// Upper bound on cached search pages; StoreCachedResult evicts from the
        /// least-recently-used end until the count is below this before adding.
        /// </summary>
        private const int ResultCacheCapacity = 500;
        /// <summary>
        /// Multiplier applied to the per-type depth on each access-filter deepening round, e.g. 25
        /// becomes 100, then 400.
        /// </summary>
        private const int AccessDeepeningFactor = 4;
        /// <summary>
        /// Cap on the deepening depth when a parent scope is set; unscoped searches are capped at
        /// the smaller of four times the per-type limit and 500.
        /// </summary>
        internal const int ScopedSearchMaxDepth = 4096;
        /// <summary>
        /// Lifetime of a cached page, counted from when it was stored; reads do not extend it.
        /// </summary>
        private static readonly TimeSpan ResultCacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A bounded Seerr feed wait bounds an otherwise complete local page.
        /// </summary>
        private static readonly TimeSpan SeerrFeedWait = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// Upper bound on cached per-item DTOs; eviction works the same way as for the page cache.
        /// </summary>
        private const int DtoCacheCapacity = 500;
        /// <summary>
        /// Lifetime of a cached DTO from the moment it was stored; a cache hit moves the entry to
        /// the front but keeps its expiry.
        /// </summary>
        private static readonly TimeSpan DtoCacheTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Guards both _dtoCache and _dtoCacheLru, which must change together so that each
        /// dictionary value is a node still in the list.
        /// </summary>
        private static readonly object _dtoCacheLock = new();
        /// <summary>
        /// Maps a key from GetConversionCacheKey to its node in _dtoCacheLru, giving fast lookup
        /// and O(1) removal from the list.
        /// </summary>
        private static readonly Dictionary<string, LinkedListNode<DtoCacheEntry>> _dtoCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Most recently used first; the tail is the next eviction candidate.
        /// </summary>
        private static readonly LinkedList<DtoCacheEntry> _dtoCacheLru = new();
        /// <summary>
        /// Guards _resultCache and _resultCacheLru together, the same way the DTO cache lock guards
        /// its pair.
        /// </summary>
        private static readonly object _resultCacheLock = new();
        /// <summary>
        /// Page cache keyed by the normalized request; the list on the next line orders its entries
        /// most recently used first.
        /// </summary>
        private static readonly Dictionary<ResultCacheKey, LinkedListNode<ResultCacheEntry>> _resultCache = new();
        private static readonly LinkedList<ResultCacheEntry> _resultCacheLru = new();

        /// <summary>
        /// Static helper instances built once with a null argument and handed to every
        /// SearchService through the constructor, so all instances share them.
        /// </summary>
        private static readonly DtoConversionService _sharedDtoConverter = new(null);
        private static readonly TypeFilterService _sharedTypeFilter = new(null);
        private static readonly SearchQueryParser _sharedQueryParser = new(null);

        private readonly DtoConversionService _dtoConverter;
        private readonly TypeFilterService _typeFilter;
        private readonly SearchQueryParser _queryParser;

        /// <summary>
        /// Window during which a Seerr feed marker counts as in flight, so a second request for the
        /// same query does not launch another task.
        /// </summary>
        private static readonly TimeSpan SeerrFeedRunning = TimeSpan.FromSeconds(20);
        /// <summary>
        /// After a feed that produced results, its query is blocked from relaunching for this long.
        /// </summary>
        private static readonly TimeSpan SeerrFeedReuse = TimeSpan.FromSeconds(30);
        /// <summary>
        /// When the marker map reaches this size, TryAcquireSeerrFeed clears it entirely before
        /// adding a new marker.
        /// </summary>
        private const int SeerrFeedCapacity = 1000;
        /// <summary>
        /// Maps a query to a deadline in Environment.TickCount64 milliseconds; while that deadline
        /// is in the future, the query may not launch a new feed. Keys compare case-insensitively.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> _seerrFeeds =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a query to its currently running Seerr task so GetSearchHints can wait on it
        /// briefly; the task's continuation removes its own entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task> _seerrFeedTasks =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One cached DTO stored with its key, so eviction from the list tail can also remove the
        /// dictionary entry.
        /// </summary>
        private sealed class DtoCacheEntry
        {
            public DtoCacheEntry(string key, BaseItemDto dto, DateTime expiresAtUtc)
            {
                Key = key;
                Dto = dto;
                ExpiresAtUtc = expiresAtUtc;
            }

            public string Key { get; }
            public BaseItemDto Dto { get; }
            public DateTime ExpiresAtUtc { get; }
        }

        /// <summary>
        /// Normalized form of a search request; two requests share a cached page only when all nine
        /// parts match ordinally. BuildResultCacheKey does the normalizing, so the key itself
        /// compares exactly.
        /// </summary>
        private readonly struct ResultCacheKey : IEquatable<ResultCacheKey>
        {
            public ResultCacheKey(
                string query,
                string userId,
                string includeTypes,
                string parentId,
                int startIndex,
                int limit,
                int pageSize,
                string fields,
                string enableUserData)
            {
                Query = query;
                UserId = userId;
                IncludeTypes = includeTypes;
                ParentId = parentId;
                StartIndex = startIndex;
                Limit = limit;
                PageSize = pageSize;
                Fields = fields;
                EnableUserData = enableUserData;
            }

            private string Query { get; }
            private string UserId { get; }
            private string IncludeTypes { get; }
            private string ParentId { get; }
            private int StartIndex { get; }
            private int Limit { get; }
            private int PageSize { get; }
            private string Fields { get; }
            private string EnableUserData { get; }

            public bool Equals(ResultCacheKey other)
            {
                return StartIndex == other.StartIndex
                    && Limit == other.Limit
                    && PageSize == other.PageSize
                    && string.Equals(Query, other.Query, StringComparison.Ordinal)
                    && string.Equals(UserId, other.UserId, StringComparison.Ordinal)
                    && string.Equals(IncludeTypes, other.IncludeTypes, StringComparison.Ordinal)
                    && string.Equals(ParentId, other.ParentId, StringComparison.Ordinal)
                    && string.Equals(Fields, other.Fields, StringComparison.Ordinal)
                    && string.Equals(EnableUserData, other.EnableUserData, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is ResultCacheKey key && Equals(key);
            }

            /// <summary>
            /// Used by RemoveResultCacheEntries to find every cached page for a query, whatever the
            /// user, types or paging; the argument must already be upper-cased, as
            /// BuildResultCacheKey stores it.
            /// </summary>
            public bool Matches(string query)
            {
                return string.Equals(Query, query, StringComparison.Ordinal);
            }

            /// <summary>
            /// Hashes the same nine parts that Equals compares; default string hashing is ordinal,
            /// which matches the ordinal comparisons there.
            /// </summary>
            public override int GetHashCode()
            {
                var hash = new HashCode();
                hash.Add(Query);
                hash.Add(UserId);
                hash.Add(IncludeTypes);
                hash.Add(ParentId);
                hash.Add(StartIndex);
                hash.Add(Limit);
                hash.Add(PageSize);
                hash.Add(Fields);
                hash.Add(EnableUserData);
                return hash.ToHashCode();
            }
        }

        /// <summary>
        /// A cached page stored with its key, so tail eviction and query-wide removal can delete
        /// the dictionary entry.
        /// </summary>
        private sealed class ResultCacheEntry
        {
            public ResultCacheEntry(
                ResultCacheKey key,
                QueryResult<BaseItemDto> result,
                DateTime expiresAtUtc)
            {
                Key = key;
                Result = result;
                ExpiresAtUtc = expiresAtUtc;
            }

            public ResultCacheKey Key { get; }
            public QueryResult<BaseItemDto> Result { get; }
            public DateTime ExpiresAtUtc { get; }
        }

        /// <summary>
        /// Points this instance at the shared static helpers rather than creating new ones per
        /// request.
        /// </summary>
        public SearchService()
        {
            _dtoConverter = _sharedDtoConverter;
            _typeFilter = _sharedTypeFilter;
            _queryParser = _sharedQueryParser;
        }
        
        /// <summary>
        /// Gets or sets the library manager, injected by the server.
        /// </summary>
        public ILibraryManager  LibraryManager { get; set; }
        
        /// <summary>
        /// Gets or sets the user manager, injected by the server.
        /// </summary>
        public IUserManager UserManager { get; set; }
        
        /// <summary>
        /// Gets or sets the logger, injected by the server.
        /// </summary>
        public ILogger Logger { get; set; }


        /// <summary>
        /// Gets search hints based on the search term.
        /// Errors are logged and rethrown to the caller.
        /// </summary>
        public async Task<QueryResult<BaseItemDto>> GetSearchHints(
            string searchTerm,
            int? limit = null,
            string userId = null,
            string includeItemTypes = null,
            string fields = null,
            int? startIndex = null,
            string parentId = null,
            bool? enableUserData = null,
            bool enableTotalRecordCount = true,
            CancellationToken cancellationToken = default)
        {
            // Any exception, including cancellation, is logged at debug level by the catch at the
            // end and rethrown unchanged.
            try
            {
                Logger?.Debug($"[MidaRa] Search hints requested for: '{searchTerm}'");
                
                // Validate and sanitize search term
                var validatedSearchTerm = _queryParser.ValidateSearchTerm(searchTerm);
                
                // A null from the validator, or a term shorter than two characters, returns an
                // empty page before any plugin state is read.
                if (validatedSearchTerm == null || validatedSearchTerm.Length < 2)
                {
                    return EmptyResult();
                }
                
                // Get plugin instance
                var activePlugin = Plugin.Instance;
                var options = activePlugin?.GetOptionsStore().GetGeneralOptions();
                var licenseManager = activePlugin?.LicenseManager;
                var searchEngine = activePlugin?.LoadedSearchEngine;

                // Search runs only when the plugin, its loaded engine and its general options all
                // exist, the option is switched on, and the license manager reports search
                // enabled; otherwise an empty page is returned.
                if (activePlugin == null || searchEngine == null || options == null || !options.EnableLucidSearch || licenseManager?.IsSearchEnabled != true)
                {
                    Logger?.Debug("[MidaRa] Search disabled or search engine not available");
                    return EmptyResult();
                }
                
                // Parse types to search and types to return
                var typesToSearch = _typeFilter.ParseIncludeItemTypes(includeItemTypes);
                // typesToSearch is what the caller asked for; actualTypesToSearch narrows it
                // against the enabled types and is what the local engine searches. The caller's
                // list also decides whether Seerr results are merged.
                var enabledTypes = _typeFilter.GetEnabledTypes();
                var actualTypesToSearch = _typeFilter.GetTypesToSearch(typesToSearch, enabledTypes);
                
                // Get typed limits
                var typeFilterOptions = activePlugin.GetOptionsStore().GetTypeFiltersOptions();
                // A negative or missing start index counts as zero.
                var requestedStartIndex = Math.Max(0, startIndex ?? 0);
                // When a total count is requested, the window extends one page past the current
                // one, so the count covers more matches.
                var pageFetchMultiplier = enableTotalRecordCount ? 2 : 1;
                // Example: start 20, limit 10 and total count enabled give a window of 20 + 10 * 2
                // = 40. With no positive limit, the raw limit, possibly null, is passed through to
                // GetEffectiveLimit.
                var requestedWindow = limit.GetValueOrDefault() > 0
                    ? requestedStartIndex + limit.GetValueOrDefault() * pageFetchMultiplier
                    : limit;
                // Per-type depth for the engine, derived from the window and the configured
                // MaxSearchResults.
                var resultsPerType = _queryParser.GetEffectiveLimit(requestedWindow, typeFilterOptions.MaxSearchResults);
                var itemFields = ParseFields(fields);
                // Page size: the caller's limit when it is positive, otherwise the per-type depth
                // times the number of searched types, counting at least one.
                var fetchLimit = limit.GetValueOrDefault() > 0
                    ? limit.GetValueOrDefault()
                    : resultsPerType * Math.Max(1, actualTypesToSearch.Count);
                // The key stores resultsPerType in its limit slot and fetchLimit in its page-size
                // slot, so requests that differ in either get separate cache entries.
                var cacheKey = BuildResultCacheKey(
                    validatedSearchTerm,
                    userId,
                    typesToSearch,
                    parentId,
                    startIndex,
                    resultsPerType,
                    fetchLimit,
                    itemFields,
                    enableUserData);

                // Checked before the cache lookup, so a cancelled request returns nothing, not
                // even a cached page.
                cancellationToken.ThrowIfCancellationRequested();

                // A hit returns the same QueryResult object that was stored, shared by every
                // caller until it expires or its query is evicted.
                if (TryGetCachedResult(cacheKey, out var cachedResult))
                {
                    Logger?.Debug($"[MidaRa] Returning cached result with {cachedResult.Items.Length} items (TotalRecordCount={cachedResult.TotalRecordCount})");
                    return cachedResult;
                }

                // Local wall-clock time, used only for the debug timings.
                var queryStart = DateTime.Now;
                var resultsToConvert = new List<SearchResult>();

                // Seerr results are only merged into unscoped searches that ask for their type.
                var hasParent = !string.IsNullOrWhiteSpace(parentId);
                // Seerr results join only unscoped requests whose explicit type list names the
                // requestable type; an empty type list leaves them out.
                var includeSeerr = !hasParent
                    && typesToSearch.Count > 0
                    && typesToSearch.Contains(SeerrStyleConstants.RequestableItemType);
                // Launched before the merge check, so a feed can start and fill the cross-server
                // index even for requests that will not merge its results.
                LaunchSeerrFeed(activePlugin, validatedSearchTerm);
                var seerrResults = new List<SearchResult>();
                var seerrFeedPending = false;
                // Seerr options are checked again here because the feed may be disabled even when
                // the type was requested.
                if (includeSeerr && TryGetSeerrOptions(activePlugin, out var seerrOptions))
                {
                    // If a feed task for this query is still running, wait for whichever comes
                    // first: the task or SeerrFeedWait. Cancellation ends the delay early without
                    // throwing here; the check after the merge throws instead.
                    if (_seerrFeedTasks.TryGetValue(validatedSearchTerm, out var seerrFeedTask) && !seerrFeedTask.IsCompleted)
                    {
                        await Task.WhenAny(
                            seerrFeedTask,
                            Task.Delay(SeerrFeedWait, cancellationToken)).ConfigureAwait(false);
                        // A task still running after the wait means this response lacks that
                        // feed's results, and that later decides whether the page is cached.
                        seerrFeedPending = !seerrFeedTask.IsCompleted;
                    }
                    // Results are read from the cross-server index rather than from the task, so
                    // anything an earlier feed stored for this query is used even when no task was
                    // waited on.
                    seerrResults = MidaRa.Search.CrossServerIndex.FindForQuery(validatedSearchTerm, seerrOptions.MaxResults);
                    Logger?.Debug($"[MidaRa] Seerr feed for '{validatedSearchTerm}': returned {seerrResults.Count} results");

                    // Pre-warm poster and detail caches for the Seerr results
                    ItemImagesPatcher.PrefetchPosters(seerrResults.Select(r => r.Id));
                    ItemDetailsPatcher.PrefetchDetails(seerrResults.Select(r => r.Id));
                }

                // Search local engine types if requested
                var user = SearchAccessFilter.ResolveUser(UserManager, userId);

                // With no enabled types to search, resultsToConvert stays empty and only Seerr
                // results, if any, reach the page.
                if (actualTypesToSearch.Count > 0)
                {
                    // neededCount is the end of the requested page, e.g. start 20 plus page size
                    // 10 gives 30, so access filtering searches deeper until that many results
                    // survive or another stop condition holds.
                    var localResults = await SearchLocalEngineAsync(
                        searchEngine,
                        LibraryManager ?? activePlugin.Resolve<ILibraryManager>(),
                        validatedSearchTerm,
                        resultsPerType,
                        actualTypesToSearch,
                        typesToSearch,
                        user,
                        parentId,
                        requestedStartIndex + fetchLimit,
                        cancellationToken);
                    resultsToConvert = localResults;
                }

                // Seerr results go after the local results; without includeSeerr this list is
                // empty.
                resultsToConvert.AddRange(seerrResults);
                cancellationToken.ThrowIfCancellationRequested();

                // When Seerr results are merged, sort the combined results by score
                var sortedResultsToConvert = !includeSeerr
                    ? resultsToConvert
                    : resultsToConvert.OrderByDescending(r => r.Score).ToList();
                
                var searchTime = (DateTime.Now - queryStart).TotalMilliseconds;
                
                // Convert to DTOs
                var conversionStart = DateTime.Now;
                // Counted before paging, so TotalRecordCount reports every merged match that
                // survived filtering, not just the page.
                var matchingTotalRecordCount = sortedResultsToConvert.Count;
                // Skip and Take past the end return an empty page rather than throwing.
                var pageResults = sortedResultsToConvert
                    .Skip(requestedStartIndex)
                    .Take(fetchLimit)
                    .ToList();
                
                // Batch convert to DTOs for better performance

                var resultDto = ConvertToBaseItemDtosBatch(pageResults, user, userId, activePlugin, itemFields, enableUserData, cancellationToken);
                
                var conversionTime = (DateTime.Now - conversionStart).TotalMilliseconds;
                Logger?.Debug($"[MidaRa] Returning {resultDto.Length} results (matching={matchingTotalRecordCount}, search: {searchTime:F2}ms, conversion: {conversionTime:F2}ms)");

                var result = new QueryResult<BaseItemDto>
                {
                    Items = resultDto,
                    TotalRecordCount = matchingTotalRecordCount
                };

                // A cancellation that arrived during conversion discards the result before it can
                // be cached.
                cancellationToken.ThrowIfCancellationRequested();

                // Do not pin an incomplete first search into the 30-second search cache.
                if (!seerrFeedPending)
                {
                    // Storing is skipped while a Seerr feed is still pending; if that feed later
                    // produces results, its continuation evicts this query's pages anyway.
                    StoreCachedResult(cacheKey, result);
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger?.Debug($"[MidaRa] Search error: {ex.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// Returns an empty QueryResult.
        /// </summary>
        private QueryResult<BaseItemDto> EmptyResult()
        {
            // Each call creates a new result object around the shared empty array.
            return new QueryResult<BaseItemDto>
            {
                Items = Array.Empty<BaseItemDto>(),
                TotalRecordCount = 0
            };
        }

        /// <summary>
        /// Normalizes the request so equivalent spellings share a cache entry. Example: types
        /// movie, Series and MOVIE become MOVIE,SERIES; fields are stored as their integer values,
        /// deduplicated and sorted as strings, so values 9 and 10 give 10,9. A null enableUserData
        /// becomes an empty string, distinct from ud=0 and ud=1.
        /// </summary>
        private static ResultCacheKey BuildResultCacheKey(
            string query,
            string userId,
            List<string> includeTypes,
            string parentId,
            int? startIndex,
            int limit,
            int pageSize,
            ItemFields[] itemFields,
            bool? enableUserData)
        {
            var types = string.Join(
                ",",
                includeTypes
                    .Select(type => type.ToUpperInvariant())
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(type => type, StringComparer.Ordinal));
            var fieldList = string.Join(
                ",",
                itemFields
                    .Select(field => ((int)field).ToString())
                    .Distinct()
                    .OrderBy(field => field, StringComparer.Ordinal));

            return new ResultCacheKey(
                query.ToUpperInvariant(),
                NormalizeKeyPart(userId),
                types,
                NormalizeKeyPart(parentId),
                Math.Max(0, startIndex.GetValueOrDefault()),
                limit,
                pageSize,
                fieldList,
                enableUserData.HasValue ? (enableUserData.Value ? "ud=1" : "ud=0") : string.Empty);
        }

        private static string NormalizeKeyPart(string value)
        {
            // Null, empty and whitespace all become empty; other values are trimmed and
            // upper-cased, so " abc " and "ABC" match.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Turns the comma-separated field list into enum values, ignoring case, skipping blank
        /// tokens and dropping names that do not parse. Genres is always in the output: it is the
        /// only field for empty input and is appended when missing. Example: "overview,
        /// ,genres,bogus" gives Overview and Genres; duplicates are kept.
        /// </summary>
        private static ItemFields[] ParseFields(string fields)
        {
            if (string.IsNullOrWhiteSpace(fields))
            {
                return new[] { ItemFields.Genres };
            }

            var parsed = new List<ItemFields>();
            var hasGenres = false;
            foreach (var token in fields.Split(','))
            {
                var trimmed = token.Trim();
                if (string.IsNullOrEmpty(trimmed))
                {
                    continue;
                }

                if (Enum.TryParse<ItemFields>(trimmed, true, out var parsedField))
                {
                    parsed.Add(parsedField);
                    if (parsedField == ItemFields.Genres)
                    {
                        hasGenres = true;
                    }
                }
            }

            if (!hasGenres)
            {
                parsed.Add(ItemFields.Genres);
            }

            return parsed.ToArray();
        }

        /// <summary>
        /// Splits the page into requestable results and library results, converts each group
        /// separately, then rebuilds the original order by taking the next DTO of the matching
        /// group for each result. When a group produced fewer DTOs than it had results, its
        /// remaining results get no slot, so the output can be shorter than the input.
        /// </summary>
        private BaseItemDto[] ConvertToBaseItemDtosBatch(
            List<SearchResult> resultsToConvert,
            User user,
            string userId,
            Plugin activePlugin,
            ItemFields[] itemFields,
            bool? enableUserData = null,
            CancellationToken cancellationToken = default)
        {
            var requestables = new List<SearchResult>();
            var others = new List<SearchResult>();
            
            foreach (var r in resultsToConvert)
            {
                if (r.Type == SeerrStyleConstants.RequestableItemType)
                    requestables.Add(r);
                else
                    others.Add(r);
            }

            var otherDtos = ConvertToBaseItemDtos(others, user, userId, activePlugin, itemFields, enableUserData, cancellationToken);
            // Requestable results skip user data and library lookups and go through the shared
            // converter in a single call.
            var requestableDtos = requestables.Any() ? _dtoConverter.ConvertToBaseItemDtos(requestables) : Array.Empty<BaseItemDto>();
            
            var combinedDtos = new List<BaseItemDto>(resultsToConvert.Count);
            int otherIdx = 0, requestableIdx = 0;
            foreach (var r in resultsToConvert)
            {
                if (r.Type == SeerrStyleConstants.RequestableItemType)
                {
                    if (requestableIdx < requestableDtos.Length) combinedDtos.Add(requestableDtos[requestableIdx++]);
                }
                else
                {
                    if (otherIdx < otherDtos.Count) combinedDtos.Add(otherDtos[otherIdx++]);
                }
            }
            
            return combinedDtos.ToArray();
        }

        /// <summary>
        /// Converts library search results to DTOs for the given user, reusing per-item DTOs from
        /// the static cache where possible and resolving and converting only the misses, in one
        /// batch. Results whose Id is not a GUID are skipped, and items that cannot be resolved or
        /// converted are left out, so the list can be shorter than the input while keeping its
        /// order.
        /// </summary>
        private List<BaseItemDto> ConvertToBaseItemDtos(
            List<SearchResult> resultsToConvert,
            User user,
            string userId,
            Plugin activePlugin,
            ItemFields[] itemFields,
            bool? enableUserData = null,
            CancellationToken cancellationToken = default)
        {
            if (resultsToConvert.Count == 0)
            {
                return new List<BaseItemDto>();
            }

            // Both services are needed; if either cannot be resolved, the whole group returns
            // empty rather than partly converted.
            var dtoService = activePlugin.Resolve<IDtoService>();
            var libraryManager = LibraryManager ?? activePlugin.Resolve<ILibraryManager>();

            if (dtoService == null || libraryManager == null)
            {
                Logger?.Debug("[MidaRa] DtoService or libraryManager not available for conversion");
                return new List<BaseItemDto>();
            }

            // Images are limited to one per type; user data defaults to on when the caller did not
            // specify it.
            var options = new DtoOptions
            {
                Fields = itemFields,
                ImageTypeLimit = 1,
                EnableImages = true,
                EnableUserData = enableUserData ?? true
            };

            var results = new List<BaseItemDto>(resultsToConvert.Count);
            var itemsToConvert = new List<BaseItem>();
            var itemConversionIds = new List<string>();
            // One entry per GUID result, in input order: a cache hit carries its DTO, while a miss
            // carries null until the final pass reads the freshly stored DTO by key.
            var resultEntries = new List<(string CacheKey, BaseItemDto PartialDto)>(resultsToConvert.Count);
            var failedItemResolutions = 0;
            string firstResolutionError = null;
            // missingConversionIds and the index list on the next line run in parallel: position i
            // in each refers to the same result, linking a resolved item back to its entry.
            var missingConversionIds = new List<string>();
            var missingConversionResultIndexes = new List<int>();

            // Pass 0: Result cache path — avoid conversion for already-seen IDs (same user + fields + userdata preference)
            foreach (var result in resultsToConvert)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A non-GUID Id gets no entry at all, and therefore no DTO.
                if (!Guid.TryParse(result.Id, out var resultGuid))
                {
                    continue;
                }

                // The key includes the user id, so a DTO carrying one user's data is served only
                // under that same id; see GetConversionCacheKey.
                var conversionKey = GetConversionCacheKey(resultGuid, userId, itemFields, enableUserData);
                if (TryGetDtoFromCache(conversionKey, out var cachedDto))
                {
                    resultEntries.Add((CacheKey: conversionKey, PartialDto: cachedDto));
                    continue;
                }

                resultEntries.Add((CacheKey: conversionKey, PartialDto: null));
                missingConversionIds.Add(result.Id);
                missingConversionResultIndexes.Add(resultEntries.Count - 1);
            }

            // Pass 1: Resolve the uncached IDs to library items in one batch
            if (missingConversionIds.Count > 0)
            {
                // Returns one internal id per input id, in the same order; zero marks an id that
                // did not resolve.
                var resolvedMissingItems = SearchAccessFilter.ResolveInternalIds(libraryManager, missingConversionIds, cancellationToken);

                for (var i = 0; i < missingConversionIds.Count; i++)
                {
                    try
                    {
                        // A zero id is skipped without a lookup.
                        BaseItem item = resolvedMissingItems[i] != 0
                            ? libraryManager.GetItemById(resolvedMissingItems[i])
                            : null;

                        // Retry once with a fresh lookup when the batch id does not resolve to an item.
                        if (item == null && resolvedMissingItems[i] != 0)
                        {
                            // Looks the id up again; the fresh id is used only when it is non-zero
                            // and differs from the one that just failed, otherwise the item stays
                            // null.
                            var freshItemId = SearchAccessFilter.ResolveAndRemember(
                                libraryManager,
                                missingConversionIds[i],
                                cancellationToken);
                            item = freshItemId != 0 && freshItemId != resolvedMissingItems[i]
                                ? libraryManager.GetItemById(freshItemId)
                                : null;
                        }

                        if (item == null)
                        {
                            continue;
                        }

                        itemsToConvert.Add(item);
                        // itemsToConvert and itemConversionIds grow together, so index i of the
                        // converted array maps back to the right cache key.
                        itemConversionIds.Add(resultEntries[missingConversionResultIndexes[i]].CacheKey);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Lookup failures are counted and skipped so one bad item does not fail
                        // the page; cancellation is excluded by the filter above and propagates.
                        failedItemResolutions++;
                        if (firstResolutionError == null)
                        {
                            firstResolutionError = ex.Message;
                        }
                    }
                }
            }

            // Logged once per call, with the count and the first message, rather than once per
            // failure.
            if (failedItemResolutions > 0)
            {
                Logger?.Debug(
                    "[MidaRa] Skipped {FailedItems} item(s) during DTO resolution; first error: {Error}",
                    failedItemResolutions,
                    firstResolutionError);
            }

            if (itemsToConvert.Count > 0)
            {
                // One conversion call covers every uncached item; the loop guards against a
                // shorter returned array and skips null DTOs, which then stay out of the output.
                var convertedDtos = dtoService.GetBaseItemDtos(itemsToConvert.ToArray(), options, user);
                for (var i = 0; i < itemsToConvert.Count && i < convertedDtos.Length; i++)
                {
                    if (convertedDtos[i] != null)
                    {
                        // A fresh DTO reaches the output only through the cache; the final pass
                        // reads it back by key.
                        StoreDtoInCache(itemConversionIds[i], convertedDtos[i]);
                    }
                }
            }

            foreach (var entry in resultEntries)
            {
                // Cache hits use the DTO captured in the first pass; misses are read from the
                // cache now, and any key not found there is left out. That second read also moves
                // the entry to the front of the LRU list.
                var dto = entry.PartialDto ?? TryGetDtoFromCache(entry.CacheKey);

                if (dto != null)
                {
                    results.Add(dto);
                }
            }

            return results;
        }


        /// <summary>
        /// Builds the per-item DTO key from the GUID in 32-digit form, the raw user id (null as
        /// empty), the field integers sorted as strings, and the user-data flag, joined by "|".
        /// Unlike the page key, fields are not deduplicated and the user id is not trimmed or
        /// upper-cased.
        /// </summary>
        private static string GetConversionCacheKey(
            Guid resultId,
            string userId,
            ItemFields[] itemFields,
            bool? enableUserData)
        {
            return string.Concat(
                resultId.ToString("N"),
                "|",
                userId ?? string.Empty,
                "|",
                string.Join(",", itemFields.Select(x => ((int)x).ToString()).OrderBy(x => x, StringComparer.Ordinal)),
                "|",
                enableUserData.HasValue ? (enableUserData.Value ? "ud=1" : "ud=0") : string.Empty);
        }

        private static bool TryGetDtoFromCache(string key, out BaseItemDto dto)
        {
            lock (_dtoCacheLock)
            {
                // Expired entries are pruned on every read, under the lock and before the lookup,
                // so an entry past its expiry is never returned.
                PruneExpiredDtoCache(DateTime.UtcNow);

                if (_dtoCache.TryGetValue(key, out var existing))
                {
                    // A hit moves the node to the front, marking it most recently used without
                    // changing its expiry.
                    _dtoCacheLru.Remove(existing);
                    _dtoCacheLru.AddFirst(existing);
                    dto = existing.Value.Dto;
                    return true;
                }
            }

            dto = null;
            return false;
        }

        private static BaseItemDto TryGetDtoFromCache(string key)
        {
            // Convenience overload that returns null on a miss.
            return TryGetDtoFromCache(key, out var dto) ? dto : null;
        }

        /// <summary>
        /// Inserts or replaces a DTO: any old node for the key is removed first,
        /// least-recently-used entries are dropped from the tail until there is room, and the new
        /// entry goes to the front with a fresh 60-second expiry.
        /// </summary>
        private static void StoreDtoInCache(string key, BaseItemDto dto)
        {
            lock (_dtoCacheLock)
            {
                var now = DateTime.UtcNow;
                PruneExpiredDtoCache(now);

                if (_dtoCache.TryGetValue(key, out var existing))
                {
                    _dtoCacheLru.Remove(existing);
                    _dtoCache.Remove(key);
                }

                // At 500 entries the tail is removed once, leaving 499, and the insert brings the
                // count back to 500.
                while (_dtoCache.Count >= DtoCacheCapacity)
                {
                    var oldest = _dtoCacheLru.Last;
                    if (oldest == null)
                    {
                        break;
                    }

                    _dtoCache.Remove(oldest.Value.Key);
                    _dtoCacheLru.RemoveLast();
                }

                var entry = new DtoCacheEntry(key, dto, now.Add(DtoCacheTtl));
                var node = _dtoCacheLru.AddFirst(entry);
                _dtoCache[key] = node;
            }
        }

        /// <summary>
        /// Walks from the tail toward the head and removes every expired node. The whole list is
        /// scanned because a cache hit moves an older entry to the front, so list order does not
        /// follow expiry order. Previous is read before removal because a removed node no longer
        /// links into the list.
        /// </summary>
        private static void PruneExpiredDtoCache(DateTime now)
        {
            for (var node = _dtoCacheLru.Last; node != null;)
            {
                var previous = node.Previous;
                if (node.Value.ExpiresAtUtc <= now)
                {
                    _dtoCache.Remove(node.Value.Key);
                    _dtoCacheLru.Remove(node);
                }

                node = previous;
            }
        }

        /// <summary>
        /// Runs one engine query for all types, keeps the top resultsPerType by score within each
        /// type, then orders the survivors by score. Example: three types at 20 per type fetch 20 *
        /// 3 * 2 = 120 results, so a type with lower scores still gets its share; a single type
        /// fetches exactly 20.
        /// </summary>
        private async Task<List<SearchResult>> SearchLocalEngineAsync(
            ISearchEngine searchEngine,
            string searchTerm,
            int resultsPerType,
            List<string> typesToSearch,
            List<string> requestedTypes,
            CancellationToken cancellationToken)
        {
            // For single type search, we can request exactly what's needed
            // For multi-type search, we need to request more to account for cross-type score comparison
            var fetchMultiplier = typesToSearch.Count == 1 ? 1 : typesToSearch.Count * 2;
            var fetchLimit = resultsPerType * fetchMultiplier;
            
            var engineResults = await searchEngine.SearchAsync(searchTerm, fetchLimit, typesToSearch, cancellationToken);

            return engineResults
                .GroupBy(r => r.Type)
                .SelectMany(g => g.OrderByDescending(r => r.Score).Take(resultsPerType))
                .OrderByDescending(r => r.Score)
                .ToList();
        }

        /// <summary>
        /// Wraps the engine search with access and parent-scope filtering. An unscoped search for a
        /// user who needs no filtering returns the engine results unchanged; otherwise results are
        /// filtered, and when filtering leaves too few, the engine is queried again with a deeper
        /// per-type limit.
        /// </summary>
        private async Task<List<SearchResult>> SearchLocalEngineAsync(
            ISearchEngine searchEngine,
            ILibraryManager libraryManager,
            string searchTerm,
            int resultsPerType,
            List<string> typesToSearch,
            List<string> requestedTypes,
            User user,
            string parentId,
            int neededCount,
            CancellationToken cancellationToken)
        {
            var results = await SearchLocalEngineAsync(
                searchEngine,
                searchTerm,
                resultsPerType,
                typesToSearch,
                requestedTypes,
                cancellationToken);

            if (string.IsNullOrWhiteSpace(parentId) && !SearchAccessFilter.NeedsFiltering(user, null))
            {
                return results;
            }

            if (libraryManager == null)
            {
                // Filtering needs the library manager to resolve the scope and the items, so its
                // absence here is an error rather than an empty result.
                throw new InvalidOperationException("Library manager is required to filter search results.");
            }

            // Turns parentId into the scope the filter checks; if this user needs no filtering
            // under that scope, the results are returned as they are.
            var scope = SearchAccessFilter.ResolveScope(libraryManager, parentId);
            if (!SearchAccessFilter.NeedsFiltering(user, scope))
            {
                return results;
            }

            // Search deeper while access filtering leaves fewer results than the page needs.
            var depth = resultsPerType;
            // Example, unscoped at 50 per type: the maximum depth is min(200, 500) = 200, so there
            // is at most one deeper round. Scoped at 50, the depth goes 50, 200, 800, 3200, then
            // 4096 and stops.
            var maxDepth = scope != null ? ScopedSearchMaxDepth : Math.Min(resultsPerType * AccessDeepeningFactor, 500);
            while (true)
            {
                var filtered = SearchAccessFilter.Filter(results, libraryManager, user, scope, cancellationToken);
                var nextDepth = Math.Min(depth * AccessDeepeningFactor, maxDepth);
                // If no type returned at least depth results, the engine has run out of matches
                // and a deeper query cannot add any.
                var anyTypeTruncated = results
                    .GroupBy(result => result.Type)
                    .Any(group => group.Count() >= depth);
                // Stops when the page is covered, when filtering removed nothing, when no type
                // reached its limit, or when the depth cannot grow past the cap. Each round reruns
                // the full engine query and filters it from scratch.
                if (filtered.Count >= neededCount
                    || filtered.Count == results.Count
                    || !anyTypeTruncated
                    || nextDepth <= depth)
                {
                    return filtered;
                }

                depth = nextDepth;
                results = await SearchLocalEngineAsync(
                    searchEngine,
                    searchTerm,
                    depth,
                    typesToSearch,
                    requestedTypes,
                    cancellationToken);
            }

        }


        /// <summary>
        /// Reads the Seerr options and tells whether the Seerr feed is licensed and configured.
        /// </summary>
        private bool TryGetSeerrOptions(Plugin activePlugin, out SeerrOptions options)
        {
            // Options are returned through the out parameter even when the method returns false.
            options = activePlugin.GetSeerrOptions();
            return activePlugin.LicenseManager?.IsSeerrEnabled == true
                && options.Enabled
                && !string.IsNullOrWhiteSpace(options.BaseUrl)
                && !string.IsNullOrWhiteSpace(options.Email)
                && !string.IsNullOrWhiteSpace(options.Password);
        }

        /// <summary>
        /// Starts one background Seerr search per query unless one is already running or
        /// recently succeeded. The running task is tracked in _seerrFeedTasks.
        /// </summary>
        private void LaunchSeerrFeed(Plugin activePlugin, string searchTerm)
        {
            // Terms shorter than two characters do not start a feed, matching the minimum length
            // GetSearchHints accepts.
            if (searchTerm.Length < 2) return;
            // Set once the marker is taken, so the catch blocks release only a marker this call
            // owns.
            var acquired = false;
            try
            {
                if (!TryGetSeerrOptions(activePlugin, out var seerrOptions)) return;
                if (!TryAcquireSeerrFeed(searchTerm)) return;
                acquired = true;

                // Reuses the plugin's shared Seerr client when one exists; otherwise a service is
                // built from the stored URL and credentials.
                var seerrService = activePlugin.SeerrClient != null
                    ? new MidaRa.Services.Seerr.SeerrSearchService(
                        activePlugin.SeerrClient, Logger, seerrOptions.MaxResults, seerrOptions.HideItemsWithoutPoster)
                    : new MidaRa.Services.Seerr.SeerrSearchService(
                        seerrOptions.BaseUrl, seerrOptions.Email, seerrOptions.Password, seerrOptions.ApiKey,
                        Logger, seerrOptions.MaxResults, seerrOptions.HideItemsWithoutPoster);
                // The feed is cancelled after 15 seconds.
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var task = seerrService.SearchAsync(searchTerm, activePlugin.ServerId ?? string.Empty, cts.Token);
                // Recorded before the continuation is attached, so a waiting request can find the
                // task.
                _seerrFeedTasks[searchTerm] = task;
                // Runs when the task ends in any state. A run that completed with at least one
                // result holds the marker for SeerrFeedReuse; failure, cancellation or an empty
                // result frees it so the next search may retry. The pair form of TryRemove removes
                // the entry only if it still maps to this task, leaving a newer task for the same
                // query in place.
                _ = task.ContinueWith(t =>
                {
                    seerrService.Dispose();
                    cts.Dispose();
                    var produced = t.Status == TaskStatus.RanToCompletion && t.Result.Count > 0;
                    ReleaseSeerrFeed(searchTerm, produced);
                    _seerrFeedTasks.TryRemove(new KeyValuePair<string, Task>(searchTerm, t));

                    if (produced)
                    {
                        // Evicts every cached page for this query, for all users and paging, so
                        // the next request rebuilds its page with the new Seerr results.
                        RemoveResultCacheEntries(searchTerm);
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex.InnerException is OperationCanceledException)
            {
                // Frees the marker only when this call acquired it.
                if (acquired)
                {
                    ReleaseSeerrFeed(searchTerm, false);
                }
                Logger?.Debug("[MidaRa] Seerr feed timed out before the search budget");
            }
            catch (Exception ex)
            {
                // Log the first failure of a burst, then throttle for 10 minutes so a
                // persistent failure doesn't spam the log on every search.
                if (acquired)
                {
                    ReleaseSeerrFeed(searchTerm, false);
                }
                if (LogThrottle.ShouldLog("SeerrSearch.Error", TimeSpan.FromMinutes(10)))
                {
                    Logger?.ErrorException("[MidaRa] Failed to launch Seerr feed", ex);
                }
            }
        }

        /// <summary>
        /// Claims the right to launch a feed for a query. An entry whose deadline is still ahead
        /// blocks the launch; an expired entry is swapped for a new 20-second deadline by
        /// compare-and-swap, and an absent one is added. If another thread changes the entry
        /// between the read and the write, the loop retries with the fresh value.
        /// </summary>
        private static bool TryAcquireSeerrFeed(string searchTerm)
        {
            // A monotonic millisecond tick count, unaffected by wall-clock changes.
            var now = Environment.TickCount64;
            var until = now + (long)SeerrFeedRunning.TotalMilliseconds;
            while (true)
            {
                if (_seerrFeeds.TryGetValue(searchTerm, out var active))
                {
                    if (active > now)
                    {
                        return false;
                    }
                    if (!_seerrFeeds.TryUpdate(searchTerm, until, active)) continue;
                    return true;
                }
                // Clear under capacity pressure: an evicted in-flight marker costs at most a duplicate refresh.
                if (_seerrFeeds.Count >= SeerrFeedCapacity) _seerrFeeds.Clear();
                // TryAdd fails only if another thread added the key first; the loop then re-reads
                // that thread's deadline.
                if (_seerrFeeds.TryAdd(searchTerm, until)) break;
            }
            return true;
        }

        /// <summary>
        /// Success replaces the running deadline with a reuse deadline 30 seconds ahead; failure
        /// deletes the marker so the query may launch again at once.
        /// </summary>
        private static void ReleaseSeerrFeed(string searchTerm, bool success)
        {
            if (success)
            {
                _seerrFeeds[searchTerm] = Environment.TickCount64 + (long)SeerrFeedReuse.TotalMilliseconds;
            }
            else
            {
                _seerrFeeds.TryRemove(searchTerm, out _);
            }
        }

        /// <summary>
        /// Same pattern as the DTO cache: prune expired pages, then on a hit move the node to the
        /// front and return the stored result.
        /// </summary>
        private static bool TryGetCachedResult(ResultCacheKey key, out QueryResult<BaseItemDto> result)
        {
            lock (_resultCacheLock)
            {
                PruneExpiredResultCache(DateTime.UtcNow);

                if (_resultCache.TryGetValue(key, out var existing))
                {
                    _resultCacheLru.Remove(existing);
                    _resultCacheLru.AddFirst(existing);
                    result = existing.Value.Result;
                    return true;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Replaces any entry for the same key, evicts from the tail until there are fewer than 500
        /// entries, then adds the page at the front with a 30-second expiry.
        /// </summary>
        private static void StoreCachedResult(ResultCacheKey key, QueryResult<BaseItemDto> result)
        {
            lock (_resultCacheLock)
            {
                var now = DateTime.UtcNow;
                PruneExpiredResultCache(now);

                if (_resultCache.TryGetValue(key, out var existing))
                {
                    _resultCacheLru.Remove(existing);
                    _resultCache.Remove(key);
                }

                while (_resultCache.Count >= ResultCacheCapacity)
                {
                    var oldest = _resultCacheLru.Last;
                    if (oldest == null)
                    {
                        break;
                    }

                    _resultCache.Remove(oldest.Value.Key);
                    _resultCacheLru.RemoveLast();
                }

                var entry = new ResultCacheEntry(key, result, now.Add(ResultCacheTtl));
                var node = _resultCacheLru.AddFirst(entry);
                _resultCache[key] = node;
            }
        }

        /// <summary>
        /// Upper-cases the query the same way BuildResultCacheKey does, then removes every page
        /// whose key carries that query, walking the list so both structures stay in step. Next is
        /// read before each removal.
        /// </summary>
        private static void RemoveResultCacheEntries(string query)
        {
            var normalized = query.ToUpperInvariant();
            lock (_resultCacheLock)
            {
                for (var node = _resultCacheLru.First; node != null;)
                {
                    var next = node.Next;
                    if (node.Value.Key.Matches(normalized))
                    {
                        _resultCache.Remove(node.Value.Key);
                        _resultCacheLru.Remove(node);
                    }

                    node = next;
                }
            }
        }

        /// <summary>
        /// Same whole-list scan as PruneExpiredDtoCache, for the same reason: hits move entries
        /// without extending their expiry.
        /// </summary>
        private static void PruneExpiredResultCache(DateTime now)
        {
            for (var node = _resultCacheLru.Last; node != null;)
            {
                var previous = node.Previous;
                if (node.Value.ExpiresAtUtc <= now)
                {
                    _resultCache.Remove(node.Value.Key);
                    _resultCacheLru.Remove(node);
                }

                node = previous;
            }
        }
    }
}
