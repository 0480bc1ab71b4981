/*
 * Refreshes the enabled home sections from TMDB list endpoints and stores, for each section, the
 * library item ids that match the TMDB results. Execute first checks the license and option gates,
 * loads the persisted last-refresh times, and builds a map from TMDB ids to library items, which
 * is reused for up to an hour. It then walks the sections, skips any still inside its per-type
 * TTL, fetches from TMDB, and maps the results through that map. The map and the refresh times
 * live on the instance and carry over between runs, and both matchers need the map built first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Configuration;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Models;
using MidaRa.Services.License;
using MidaRa.Services.Tmdb;
using MidaRa.Services.VirtualSections;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;

namespace MidaRa.Tasks
{
    /// <summary>
    /// Refreshes TMDB-backed virtual sections whose per-type cache age has expired.
    /// </summary>
    public class TmdbSectionTask : IScheduledTask, IConfigurableScheduledTask
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Keys are "movie:&lt;tmdbId&gt;" or "tv:&lt;tmdbId&gt;" and values are library
        /// InternalIds; the field stays null until the first build.
        /// </summary>
        private Dictionary<string, long>? _tmdbToEmbyCache;
        /// <summary>
        /// Compared against _cacheExpiration to decide whether the map must be rebuilt; MinValue
        /// makes the first comparison always stale.
        /// </summary>
        private DateTime _cacheBuiltAt = DateTime.MinValue;
        private readonly TimeSpan _cacheExpiration = TimeSpan.FromHours(1);
        /// <summary>
        /// Keyed by data store key; seeded from the data store on each run and set after each
        /// successful refresh, and entries are never removed here.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastRefreshed =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);


        public TmdbSectionTask(ILogManager logManager)
        {
            _logger = logManager.GetLogger("Lucid");
        }

        public string Name => "LucidTop TMDB Sections";
        public string Description => "Refreshes TMDB trending and popular virtual sections.";
        public string Category => "Lucid";
        public string Key => "LucidTopTmdbSections";
        /// <summary>
        /// Hidden and disabled together whenever the feature gate is off.
        /// </summary>
        public bool IsHidden => !IsFeatureActive;
        public bool IsEnabled => IsFeatureActive;
        public bool IsLogged => true;

        private static bool IsFeatureActive
        {
            get
            {
                var generalUI = Plugin.Instance?.GetGeneralOptions();
                var license = Plugin.Instance?.LicenseManager;
                // Both the general option and the license flag must be true; a missing plugin
                // instance, options object or license manager yields false.
                return generalUI?.EnableLucidTop == true && (license?.IsLucidTopEnabled ?? false);
            }
        }

        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
        {
            // A single daily trigger at five hours past midnight.
            return new[]
            {
                new TaskTriggerInfo
                {
                    Type = TaskTriggerInfo.TriggerDaily,
                    TimeOfDayTicks = TimeSpan.FromHours(5).Ticks
                }
            };
        }

        /// <summary>
        /// Per-section cache durations (how long before we re-fetch from TMDB).
        /// </summary>
        private static TimeSpan CacheExpirationForSection(VirtualSectionType type)
        {
            // The TTL is measured from the last successful fetch: a weekly trending section
            // fetched at 06:00 is skipped until 06:00 the next day, and unlisted types get 24
            // hours.
            return type switch
            {
                VirtualSectionType.TmdbTrendingDaily => TimeSpan.FromHours(6),
                VirtualSectionType.TmdbTrendingAllDaily => TimeSpan.FromHours(6),
                VirtualSectionType.TmdbTrendingTvDaily => TimeSpan.FromHours(6),
                VirtualSectionType.TmdbTrendingWeekly => TimeSpan.FromHours(24),
                VirtualSectionType.TmdbTrendingAllWeekly => TimeSpan.FromHours(24),
                VirtualSectionType.TmdbTrendingTvWeekly => TimeSpan.FromHours(24),
                VirtualSectionType.TmdbPopular => TimeSpan.FromHours(12),
                VirtualSectionType.TmdbPopularTv => TimeSpan.FromHours(12),
                VirtualSectionType.TmdbTopRatedMovies => TimeSpan.FromDays(7),
                VirtualSectionType.TmdbTopRatedTv => TimeSpan.FromDays(7),
                _ => TimeSpan.FromHours(24)
            };
        }

        /// <summary>
        /// Whether the playlist type returns TV shows (vs movies).
        /// </summary>
        private static bool IsTvPlaylist(TmdbPlaylistType type)
        {
            // Chooses the fetch path in Execute: these types use FetchTmdbItemsAsync, whose items
            // carry a media type, so mixed "All" trending lists can map each entry to a movie or
            // tv key.
            return type switch
            {
                TmdbPlaylistType.TrendingAllWeek => true,
                TmdbPlaylistType.TrendingAllDay => true,
                TmdbPlaylistType.TrendingTvWeek => true,
                TmdbPlaylistType.TrendingTvDay => true,
                TmdbPlaylistType.PopularTv => true,
                TmdbPlaylistType.TopRatedTv => true,
                _ => false
            };
        }

        public async Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
        {
            // Early out when feature is disabled
            if (!IsFeatureActive)
            {
                _logger.Debug("[TmdbSectionTask] Skipping: LucidTop not enabled");
                progress.Report(100);
                return;
            }

            if (Plugin.Instance == null)
            {
                _logger.Warn("[TmdbSectionTask] Required services not available");
                return;
            }

            // Get configuration
            var generalUI = Plugin.Instance.GetOptionsStore()?.GetLucidTopOptions();
            if (generalUI == null)
            {
                _logger.Warn("[TmdbSectionTask] Could not load LucidTop options");
                return;
            }

            if (!generalUI.EnableTmdbPlaylists)
            {
                _logger.Debug("[TmdbSectionTask] Skipping: TMDB Playlists disabled");
                progress.Report(100);
                return;
            }

            if (string.IsNullOrWhiteSpace(generalUI.TmdbApiKey))
            {
                _logger.Warn("[TmdbSectionTask] Skipping: TMDB API key not configured");
                progress.Report(100);
                return;
            }

            var tmdbApiService = Plugin.Instance.TmdbApiService;
            var virtualSectionDataStore = Plugin.Instance.VirtualSectionDataStore;
            var libraryManager = Plugin.Instance.LibraryManager;
            if (tmdbApiService == null || virtualSectionDataStore == null || libraryManager == null)
            {
                _logger.Warn("[TmdbSectionTask] Required services not available");
                return;
            }

            // Get configured sections
            var homeSections = Plugin.Instance.GetOptionsStore()?.GetHomeSectionsOptions();
            // Keeps enabled sections with a non-default type, which can include non-TMDB types;
            // those are dropped later when ToTmdbPlaylistType returns null.
            var sections = (homeSections?.Sections ?? new List<VirtualSectionConfig>())
                .Where(s => s.Type != default(VirtualSectionType) && s.Enabled)
                .ToList();

            if (sections.Count == 0)
            {
                _logger.Debug("[TmdbSectionTask] No TMDB sections configured or enabled");
                progress.Report(100);
                return;
            }

            // Load persistent cache so we don't re-fetch unnecessarily across restarts
            foreach (var kvp in virtualSectionDataStore.GetLastRefreshUtc())
            {
                _lastRefreshed[kvp.Key] = kvp.Value;
            }

            try
            {
                var stopwatch = Stopwatch.StartNew();

                // Build TMDB → Emby mapping cache (single pass over all items)
                await BuildTmdbToEmbyCacheAsync(libraryManager, cancellationToken).ConfigureAwait(false);

                int sectionProgress = 0;
                int refreshed = 0;
                int failed = 0;
                int totalItemsMapped = 0;
                int total = sections.Count;

                foreach (var section in sections)
                {
                    // Checked once per section; the resulting exception escapes the inner catch
                    // and is rethrown by the outer handler.
                    cancellationToken.ThrowIfCancellationRequested();

                    var sectionType = section.Type;
                    var dataStoreKey = SectionTypeMapping.ToDataStoreKey(sectionType);
                    var expiry = CacheExpirationForSection(sectionType);

                    // Check cache expiry
                    if (_lastRefreshed.TryGetValue(dataStoreKey, out var lastFetch) &&
                        DateTime.UtcNow - lastFetch < expiry)
                    {
                        _logger.Debug(
                            $"[TmdbSectionTask]   {sectionType}: still fresh " +
                            $"(TTL {expiry.TotalHours:F0}h), skipping");
                        sectionProgress++;
                        // Each section advances progress by an equal share; with 4 sections, each
                        // adds 25.
                        progress.Report(sectionProgress * 100d / total);
                        continue;
                    }

                    try
                    {
                        var playlistType = SectionTypeMapping.ToTmdbPlaylistType(sectionType);
                        if (playlistType == null)
                        {
                            _logger.Debug($"[TmdbSectionTask]   {sectionType}: unsupported section type");
                            sectionProgress++;
                            progress.Report(sectionProgress * 100d / total);
                            continue;
                        }

                        var maxItems = section.MaxItems;
                        // Falls back to "en-US" when no language is set; the page limit is passed
                        // through unchanged.
                        var tmdbLanguage = generalUI.TmdbLanguage ?? "en-US";
                        var tmdbMaxPages = generalUI.TmdbMaxPages;

                        List<long> matchedIds;

                        if (IsTvPlaylist(playlistType.Value))
                        {
                            var shows = await tmdbApiService.FetchTmdbItemsAsync(
                                generalUI.TmdbApiKey,
                                playlistType.Value,
                                maxItems,
                                tmdbLanguage,
                                tmdbMaxPages,
                                cancellationToken).ConfigureAwait(false);

                            _logger.Debug($"[TmdbSectionTask]   {sectionType} — TMDB returned {shows.Count} shows");
                            // Despite its name, this matcher keys each item by the media type the
                            // item reports.
                            matchedIds = MatchTmdbMoviesToEmby(shows, maxItems);
                        }
                        else
                        {
                            var tmdbIds = await tmdbApiService.FetchTmdbIdsAsync(
                                generalUI.TmdbApiKey,
                                playlistType.Value,
                                maxItems,
                                tmdbLanguage,
                                tmdbMaxPages,
                                cancellationToken).ConfigureAwait(false);

                            _logger.Debug($"[TmdbSectionTask]   {sectionType} — TMDB returned {tmdbIds.Count} IDs");
                            // Bare ids carry no media type, so every id is looked up as a movie
                            // key.
                            matchedIds = MatchTmdbIdsToEmby(tmdbIds, maxItems);
                        }

                        _logger.Debug($"[TmdbSectionTask]   {sectionType} — Matched {matchedIds.Count}/{maxItems} to Emby");

                        // The same timestamp goes to the store and to the in-memory table so the
                        // two agree. Failed sections record no time, so the next run retries them
                        // regardless of TTL.
                        var now = DateTime.UtcNow;
                        virtualSectionDataStore.SetSectionData(dataStoreKey, matchedIds, now);
                        _lastRefreshed[dataStoreKey] = now;

                        refreshed++;
                        totalItemsMapped += matchedIds.Count;
                        sectionProgress++;
                        progress.Report(sectionProgress * 100d / total);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug($"[TmdbSectionTask]   {sectionType} — Failed to refresh: {ex.Message}");
                        failed++;
                        sectionProgress++;
                        progress.Report(sectionProgress * 100d / total);
                    }
                }

                stopwatch.Stop();
                var summary =
                    $"[TmdbSectionTask] Completed: {refreshed} refreshed ({totalItemsMapped} items) " +
                    $"in {stopwatch.Elapsed.TotalSeconds:F1}s";
                if (failed > 0)
                    summary += $", {failed} failed";
                _logger.Info(summary + ".");

                progress.Report(100);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorException("[TmdbSectionTask] Execute failed", ex);
                progress.Report(100);
            }
        }

        // ===================================================================
        // CACHE BUILDING
        // ===================================================================

        /// <summary>
        /// Builds the TMDB ID → Emby ID mapping in a single pass.
        /// Rebuilds every hour to catch new library items.
        /// </summary>
        private Task BuildTmdbToEmbyCacheAsync(ILibraryManager libraryManager, CancellationToken ct)
        {
            // Return cached result if still fresh
            if (_tmdbToEmbyCache != null && DateTime.UtcNow - _cacheBuiltAt < _cacheExpiration)
                return Task.CompletedTask;

            _logger.Debug("[TmdbSectionTask] Building TMDB → Emby cache (single pass)...");

            // The map is replaced before the pass. If a cancellation stops the pass midway, the
            // partial map keeps the old, already stale timestamp, so the next run rebuilds it.
            _tmdbToEmbyCache = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            // Only movies and series are mapped; Recursive covers nested folders, and the total
            // count is skipped because only the items are needed.
            var query = new InternalItemsQuery
            {
                IncludeItemTypes = new[] { "Movie", "Series" },
                Recursive = true,
                EnableTotalRecordCount = false
            };

            var allItems = libraryManager.GetItemsResult(query).Items;

            foreach (var item in allItems)
            {
                ct.ThrowIfCancellationRequested();

                var tmdbId = TmdbIdHelper.GetTmdbId(item);
                if (string.IsNullOrEmpty(tmdbId)) continue;

                // Uses the runtime type name: "Series" becomes "tv" and everything else "movie",
                // matching the keys the matchers build from TMDB data.
                var mediaType = item.GetType().Name == "Series" ? "tv" : "movie";
                var key = mediaType + ":" + tmdbId;

                // The first item seen wins for a duplicate key, for example the same movie present
                // in two libraries.
                if (!_tmdbToEmbyCache.ContainsKey(key))
                    _tmdbToEmbyCache[key] = item.InternalId;
            }

            // Set only after the full pass, so a cancelled pass does not count as a fresh build.
            _cacheBuiltAt = DateTime.UtcNow;
            _logger.Debug($"[TmdbSectionTask]   Cache built: {_tmdbToEmbyCache.Count} items mapped");

            return Task.CompletedTask;
        }

        // ===================================================================
        // MATCHING
        // ===================================================================

        /// <summary>
        /// Converts TMDB movie results to matched Emby item IDs.
        /// </summary>
        private List<long> MatchTmdbMoviesToEmby(List<TmdbMovie> tmdbItems, int maxItems)
        {
            var matchedIds = new List<long>();
            var seenIds = new HashSet<long>();

            // An unbuilt map yields an empty list rather than an error.
            if (_tmdbToEmbyCache == null) return matchedIds;

            foreach (var tmdbMovie in tmdbItems)
            {
                // The cap counts matched ids, not TMDB inputs, so unmatched entries don't use up
                // slots; a maxItems of 0 or less returns an empty list.
                if (matchedIds.Count >= maxItems) break;

                // A missing media type defaults to "movie" and the value is lower-cased, so an
                // item with MediaType "TV" and Id 1399 looks up "tv:1399". Person results from
                // mixed trending lists are skipped.
                var mediaType = string.IsNullOrEmpty(tmdbMovie.MediaType) ? "movie" : tmdbMovie.MediaType.ToLowerInvariant();
                if (mediaType == "person") continue;

                var cacheKey = $"{mediaType}:{tmdbMovie.Id}";

                if (_tmdbToEmbyCache.TryGetValue(cacheKey, out var embyId))
                {
                    // Deduplicates on the library id, so two TMDB entries mapping to the same item
                    // add it once.
                    if (seenIds.Add(embyId))
                    {
                        matchedIds.Add(embyId);
                    }
                }
            }

            return matchedIds;
        }

        /// <summary>
        /// Converts raw TMDB IDs to matched Emby item IDs.
        /// </summary>
        private List<long> MatchTmdbIdsToEmby(List<int> tmdbIds, int maxItems)
        {
            var matchedIds = new List<long>();
            var seenIds = new HashSet<long>();

            if (_tmdbToEmbyCache == null) return matchedIds;

            foreach (var tmdbId in tmdbIds)
            {
                // As in the item matcher, only successful matches count toward maxItems.
                if (matchedIds.Count >= maxItems) break;

                // Always a movie key, so a TV id on this path finds no match.
                var cacheKey = $"movie:{tmdbId}";

                if (_tmdbToEmbyCache.TryGetValue(cacheKey, out var embyId))
                {
                    // Keeps the first occurrence and preserves TMDB ranking order.
                    if (seenIds.Add(embyId))
                    {
                        matchedIds.Add(embyId);
                    }
                }
            }

            return matchedIds;
        }
    }
}
