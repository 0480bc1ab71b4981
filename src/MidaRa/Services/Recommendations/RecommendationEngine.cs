/*
 * Builds per-user movie and series recommendations for a media library. AnalyzeUserPreferences
 * turns watch history, favorites and the user's own ratings into normalized genre, people, studio
 * and tag scores. GenerateRecommendations scores unwatched candidates against those scores, adds a
 * TMDB agreement bonus, decays items already shown, enforces genre quotas and backfills with
 * popular titles. BuildFeatureIndex's result has to be passed to SetFeatureIndex before the
 * bounded pool and the index-based popular lists can be used; without it both fall back to
 * querying the whole unwatched catalog. AdvanceImpressionDay and NextImpressionMap maintain the
 * impression map between generations. Per-request error counts and item lookups live in
 * async-local state, while the people cache and feature index belong to the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Querying;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Entities;
using MidaRa.Configuration.Options;
using MidaRa.Models;
using MidaRa.Services.Tmdb;
using MidaRa.Helpers;


namespace MidaRa.Services.Recommendations
{
    /// <summary>
    /// Instance state is the library services, the optional TMDB client, the injected feature index
    /// and the people cache, so one engine can analyze many users in turn. State that belongs to a
    /// single request, such as error counts and item lookups, sits in async-local fields instead.
    /// </summary>
    public class RecommendationEngine
    {
        private readonly ILibraryManager _libraryManager;
        private readonly IUserManager _userManager;
        private readonly IUserDataManager _userDataManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Null until SetTmdbApiService is called; ApplyTmdbVerificationBonus does nothing while it
        /// is null.
        /// </summary>
        private TmdbApiService? _tmdbApiService;

        // Weight Settings (0-100)
        private const double DefaultGenreWeight = 45;
        /// <summary>
        /// Default weights are on a 0–100 scale and CalculateScore divides each by 100, so a fully
        /// preferred genre (normalized score 1.0) adds 0.45 with the default genre weight.
        /// </summary>
        private const double DefaultDirectorWeight = 25;
        private const double DefaultActorWeight = 20;
        private const double DefaultStudioWeight = 10;

        /// <summary>
        /// Copy of all seven configured weights, taken once per GenerateRecommendations call, so
        /// every parallel scoring worker uses the same values and the options store is not read
        /// once per candidate.
        /// </summary>
        private struct WeightSnapshot
        {
            public double GenreW, ActorW, DirectorW, WriterW, ProducerW, StudioW, TagW;

            public static WeightSnapshot Capture() => new WeightSnapshot
            {
                GenreW = GetGenreWeight(),
                ActorW = GetActorWeight(),
                DirectorW = GetDirectorWeight(),
                WriterW = GetWriterWeight(),
                ProducerW = GetProducerWeight(),
                StudioW = GetStudioWeight(),
                TagW = GetTagWeight(),
            };
        }
        private const double RecentWatchMultiplier = 1.8;   // Reward recent behavior more strongly
        private const int RecentDays = 60;    // Window for "recent" watches
        /// <summary>
        /// With the log2 boost in CalculateRecencyWeight, 10 plays multiply the weight by 1 +
        /// log2(10) ≈ 4.32, and any higher count is treated as 10.
        /// </summary>
        private const int MaxPlayCountSignal = 10; // Max diminishing return for rewatches
        private const double RecencyWeight = 20;             // Weight for recency boost
        private const int RecencyDecayDays = 730;            // Items older than 2 years get no recency boost
        /// <summary>
        /// CalculateScore turns this into tau = 150 / ln 2 ≈ 216.4 days, so a title 300 days old
        /// gets a quarter of RecencyWeight.
        /// </summary>
        private const double RecencyHalfLife = 150.0;        // Days at which the recency factor reaches ~50%
        /// <summary>
        /// CalculateScore scales this by a rating boost and a linear freshness factor. A title
        /// rated 8.5 and released 100 days ago adds 15 × 1.25 × 0.726 / 100 ≈ 0.136.
        /// ApplyTmdbVerificationBonus reuses the same constant as a flat 0.15 bonus.
        /// </summary>
        private const double HighRatedRecentBonus = 15;      // Boost for high-rated items from the last year
        private const double MinHighRating = 7.0;             // Considered "high rated" from 7
        private const int HighRatedRecentDays = 365;         // Window for "recent high-rated" bonus
        /// <summary>
        /// Subtracted once for each candidate genre missing from GenreScores. Two unknown genres
        /// cost 1.0, which is more than a fully matched genre adds at the default weight (0.45).
        /// </summary>
        private const double UnwatchedGenrePenalty = 0.5;    // Penalty per candidate genre the user hasn't engaged with
        private const int MinAbandonmentsForPenalty = 3;      // Need 3+ abandons before a genre is penalized
        /// <summary>
        /// Subtracted once for each qualifying genre, before the multiplicative rating penalties
        /// are applied.
        /// </summary>
        private const double AbandonedGenrePenalty = 0.3;     // Penalty applied to candidates from oft-abandoned genres

        // Soft penalty for candidates whose community rating indicates a poor
        // title. A low rating dampens the score but never removes the item outright.
        private const double LowRatingThreshold = 5.0;
        /// <summary>
        /// Used by CalculateScore: a candidate rated above 0 and below 5 keeps 85% of its score. A
        /// rating of exactly 0 is treated like no rating.
        /// </summary>
        private const double LowRatingPenaltyFactor = 0.85;
        /// <summary>
        /// Used by the popularity scores in BuildFeatureIndex and GetPopularRecommendations, where
        /// a low-rated title keeps only half of its 0–100 score.
        /// </summary>
        private const double LowRatingBackfillPenalty = 0.5;

        // Diminishing returns for genre concentration
        private const double DiminishingReturnRate = 0.05; // 5% reduction per additional watch of same genre

        // Exploration vs Exploitation
        private const double ExplorationFactor = 0.15; // 15% slots for unexplored genres

        // Genre Quota (Distribution Control)
        private const int MinGenreQuota = 2; // Minimum items per top genre
        /// <summary>
        /// ApplyGenreDiversity clamps every quota into this range, so a genre missing from the
        /// quota map still gets 2 slots and no genre gets more than 10.
        /// </summary>
        private const int MaxGenreQuota = 10; // Maximum items per top genre

        // Personal Importance Multipliers (Favorites & Ratings)
        private const double FavoriteMultiplier = 2.0; // 2x weight for favorited items
        /// <summary>
        /// These thresholds apply to the user's own item rating. A rating of 8 or more multiplies
        /// an item's weight by 2.5, and 4 or less turns the item into an abandonment.
        /// </summary>
        private const double HighUserRatingThreshold = 8.0;
        private const double HighUserRatingMultiplier = 2.5; // +150% for user rating >= 8
        private const double LowUserRatingThreshold = 4.0;
        private const int HiddenAbandonmentExtraCount = 1; // +1 extra for "hide from resume"

        // People & Tag Weighting
        private const double DefaultTagWeight = 8;   // Keywords/themes
        private const double DefaultWriterWeight = 8;  // Screenwriters
        private const double DefaultProducerWeight = 5;  // Producers/execs

        // Performance and memory optimization constants
        private const int HistoryLimit = 500;
        // Starting page size for the play-date walk; grows when a whole page was played.
        private const int PlayDateWalkInitialLimit = 200;
        /// <summary>
        /// FetchItemsInBatches uses this to keep the ID list of each library query at no more than
        /// 500 entries.
        /// </summary>
        private const int ItemIdBatchSize = 500; // SQL chunk safety
        /// <summary>
        /// Caps both the favorite movies and the favorite series read during analysis.
        /// </summary>
        private const int FavoritesLimit = 200;
        /// <summary>
        /// With a limit of 30, the bounded pool is rejected when fewer than 90 items survive
        /// filtering.
        /// </summary>
        private const int BoundedPoolFallbackMultiplier = 3; // fallback to full catalog when pool < limit*multiplier
        // Cap for the bounded candidate pool, to keep the WHERE IN batch bounded.
        private const int BoundedPoolCapMultiplier = 20;
        /// <summary>
        /// BuildFeatureIndex keeps only the 500 highest popularity scores, so the index-based
        /// popular lists never draw from more than that.
        /// </summary>
        private const int PopularCandidatesCap = 500;

        // Impression decay. Once an item has been shown, surfacing it again
        // is discouraged. Stored values are integer "days" that advance by one
        // per persisted generation (see AdvanceImpressionDay); negative values
        // are cooldown sentinels set for items that dropped out of the selection.
        //
        // An item only starts to decay after a grace period of
        // ImpressionGraceDays, jittered per item by ImpressionGraceJitterDays
        // (deterministic, derived from the item's internal ID), and then decays
        // a little more each additional day down to ImpressionDecayFloor.
        //
        // An item that still scores at or above the relevance bar keeps at least
        // the bar, so relevance still wins out for items that deserve a re-show.
        private const int ImpressionGraceDays = 7;
        private const int ImpressionGraceJitterDays = 2;
        /// <summary>
        /// Multiplier for each day past the grace period. Three days past gives 0.8³ ≈ 0.51, and
        /// from about seven days past (0.8⁷ ≈ 0.21) the floor of 0.25 applies instead.
        /// </summary>
        private const double ImpressionDecayPerDay = 0.8;
        private const double ImpressionDecayFloor = 0.25;
        /// <summary>
        /// ApplyImpressionRanking sets the bar to 0.6 × the average base score of the top limit
        /// candidates.
        /// </summary>
        private const double ImpressionRelevanceBarRatio = 0.6;

        // Cooldown applied to items that were shown before but not selected this generation.
        private const int ImpressionCooldownDays = 10;
        /// <summary>
        /// GetPopularRecommendations collects limit × 3 popular candidates before impression
        /// ranking. With a limit of 30, titles ranked up to 90th can move into the returned 30 once
        /// the top ones have decayed.
        /// </summary>
        private const int PopularRotationWindowMultiplier = 3;

        // Multiplicative penalty applied when the candidate's official rating is
        // rarely seen in the user's profile. Only fires once the rated watched set
        // is large enough that the rating is meaningful.
        private const double MismatchedRatingPenaltyFactor = 0.85;
        /// <summary>
        /// The candidate's rating must appear 1–4 times and make up under 5% of the rated watched
        /// items. With 100 rated items, a rating seen 3 times (3%) costs 15%. With 60 items, a
        /// rating seen 4 times (6.7%) is left alone. A rating never seen at all is not penalized.
        /// </summary>
        private const double MismatchedRatingThreshold = 0.05;
        private const int MismatchedRatingMinAbsoluteCount = 5;

        // Cached reflection references for ProviderIds lookups
        private static System.Reflection.PropertyInfo? _cachedProviderIdsProperty;
        /// <summary>
        /// EnsureReflectionInitialized fills these from the first item it is given. Being static,
        /// they are shared by every engine instance in the process.
        /// </summary>
        private static System.Reflection.MethodInfo? _cachedGetProviderIdMethod;
        private static Type? _cachedMovieType;
        private static readonly object _reflectionLock = new object();
        /// <summary>
        /// Set only after all three lookups succeed, so a failed attempt is retried on the next
        /// call.
        /// </summary>
        private static bool _reflectionInitialized = false;

        // People lookups
        private const int PeopleQueryBatchSize = 500;
        /// <summary>
        /// PrefetchPeople keeps at most 10 actors per item, guest stars included. It keeps at most
        /// 3 each of directors, writers and producers, in the order the library returns them.
        /// </summary>
        private const int MaxActorsPerItem = 10;
        private const int MaxCrewPerTypePerItem = 3;
        /// <summary>
        /// Roles requested from the library; people of any other type are never loaded into the
        /// people cache.
        /// </summary>
        private static readonly PersonType[] RecommendationPersonTypes =
        {
            PersonType.Actor,
            PersonType.GuestStar,
            PersonType.Director,
            PersonType.Writer,
            PersonType.Producer
        };

        // Feature index cache (built once per generation, shared across users)
        private volatile FeatureIndex? _featureIndex;

        // Track errors for smart logging (reduce log spam).
        // Errors are tracked per-request via AsyncLocal fields.
        private static readonly AsyncLocal<ErrorSummary?> _itemErrorSummary = new AsyncLocal<ErrorSummary?>();
        /// <summary>
        /// Backing store for the _itemCache property. Because it is async-local, separate
        /// GenerateRecommendations calls can each hold their own dictionary.
        /// </summary>
        private static readonly AsyncLocal<ConcurrentDictionary<Guid, BaseItem>?> _itemCacheLocal = new AsyncLocal<ConcurrentDictionary<Guid, BaseItem>?>();
        // Centralized parallelism strategy: ~75% of cores and at least 2 workers.
        private static readonly int MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount * 3 / 4);

        /// <summary>
        /// Each weight getter reads the current plugin options through GetWeight. Zero is a valid
        /// setting that switches that signal off, while a negative value falls back to the constant
        /// default.
        /// </summary>
        private static double GetGenreWeight() => GetWeight(o => o.RecoGenreWeight, DefaultGenreWeight);

        private static double GetDirectorWeight() => GetWeight(o => o.RecoDirectorWeight, DefaultDirectorWeight);

        private static double GetActorWeight() => GetWeight(o => o.RecoActorWeight, DefaultActorWeight);

        private static double GetStudioWeight() => GetWeight(o => o.RecoStudioWeight, DefaultStudioWeight);

        private static double GetTagWeight() => GetWeight(o => o.RecoTagWeight, DefaultTagWeight);

        private static double GetWriterWeight() => GetWeight(o => o.RecoWriterWeight, DefaultWriterWeight);

        private static double GetProducerWeight() => GetWeight(o => o.RecoProducerWeight, DefaultProducerWeight);

        /// <summary>
        /// Reads a weight from the plugin options, falling back to the default when unset or negative.
        /// </summary>
        private static double GetWeight(Func<LucidTopGeneralUI, int> selector, double defaultWeight)
        {
            try
            {
                // A missing plugin instance, options store or options object all end here with the
                // default.
                LucidTopGeneralUI? options = Plugin.Instance?.GetOptionsStore()?.GetLucidTopOptions();
                if (options == null)
                {
                    return defaultWeight;
                }
                int value = selector(options);
                return value < 0 ? defaultWeight : value;
            }
            catch
            {
                // Any failure while reading options is swallowed, so scoring keeps working with
                // the defaults.
                return defaultWeight;
            }
        }

        /// <summary>
        /// Injects the FeatureIndex built by BuildFeatureIndex.
        /// Must be called before generating recommendations.
        /// </summary>
        public void SetFeatureIndex(FeatureIndex index)
        {
            // Volatile write. Readers copy the field into a local once, so a later replacement
            // does not change the index in the middle of building a pool or a popular list.
            _featureIndex = index;
        }

        /// <summary>
        /// Gets or sets the per-request item cache.
        /// </summary>
        private ConcurrentDictionary<Guid, BaseItem>? _itemCache
        {
            // Reads and writes go to the async-local slot. Assigning here affects the current call
            // flow and the flows it starts afterwards, not other requests.
            get => _itemCacheLocal.Value;
            set => _itemCacheLocal.Value = value;
        }

        // Lazy-load cache for people (prevents repeated queries)
        private readonly ConcurrentDictionary<long, List<PersonData>?> _peopleByItem = new();

        public RecommendationEngine(
            ILibraryManager libraryManager,
            IUserManager userManager,
            IUserDataManager userDataManager,
            ILogger logger)
        {
            _libraryManager = libraryManager ?? throw new ArgumentNullException(nameof(libraryManager));
            _userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            _userDataManager = userDataManager ?? throw new ArgumentNullException(nameof(userDataManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void SetTmdbApiService(TmdbApiService tmdbApiService)
        {
            _tmdbApiService = tmdbApiService;
        }

        /// <summary>
        /// Initializes cached reflection references for ProviderIds.GetProviderId.
        /// </summary>
        private void EnsureReflectionInitialized(BaseItem item)
        {
            // Double-checked initialization. The unlocked test avoids taking the lock on every
            // call, and the test inside the lock stops two threads from both initializing.
            if (_reflectionInitialized) return;
            lock (_reflectionLock)
            {
                if (_reflectionInitialized) return;
                try
                {
                    // The runtime type of whichever item arrives first is cached; later items of a
                    // different runtime type reuse it.
                    Type t = item!.GetType();
                    _cachedMovieType = t;
                    _cachedProviderIdsProperty = t.GetProperty("ProviderIds");
                    _cachedGetProviderIdMethod = t.GetMethod("GetProviderId", new Type[] { typeof(string) });
                    _reflectionInitialized = true;
                }
                catch (Exception ex)
                {
                    // Failures are counted as item errors of the current request instead of
                    // propagating.
                    _itemErrorSummary.Value?.Add(ex);
                }
            }
        }

        /// <summary>
        /// Get BaseItem with caching to avoid repeated library lookups (thread-safe)
        /// </summary>
        private BaseItem? GetCachedItem(Guid itemId)
        {
            // Created lazily when no request cache is active. GenerateRecommendations creates it
            // up front so that its parallel and awaited steps share one dictionary.
            if (_itemCache == null)
            {
                _itemCache = new ConcurrentDictionary<Guid, BaseItem>();
            }
            // On a miss, the item is fetched by ID and stored. A null result is cached too, so an
            // item that is not found is not looked up again during the request. Two threads
            // missing the same ID at once can both run the fetch, but only one result is kept.
            return _itemCache.GetOrAdd(itemId, FetchItemById);
        }

        /// <summary>
        /// Clear per-request item cache
        /// </summary>
        private void ClearItemCache()
        {
            // Empties the dictionary as well as detaching it from the async-local slot. This
            // releases the items even where the dictionary was captured in a local.
            _itemCache?.Clear();
            _itemCache = null;
        }

        /// <summary>
        /// Analyzes user's watched history to build preference profile.
        /// Watched movies and played favorites are weighted by recency, completion,
        /// favorites and ratings; series are analyzed from the play history.
        /// </summary>
        /// <param name="user">User to analyze.</param>
        public UserPreferences AnalyzeUserPreferences(MediaBrowser.Controller.Entities.User user)
        {
            // The profile is returned even when analysis fails part-way, holding whatever was
            // accumulated before the failure.
            UserPreferences preferences = new UserPreferences
            {
                UserId = user.Id,
                UserName = user.Name,
                LastAnalyzed = DateTime.UtcNow
            };

            try
            {
                ErrorSummary errorSummary = new ErrorSummary();
                // Helpers called below, such as the watched ratio, people lookups and series
                // analysis, report their failures into this summary through the async-local slot.
                _itemErrorSummary.Value = errorSummary;
                int processedItems = 0;
                // Watches after this point in time (60 days ago) get RecentWatchMultiplier in
                // CalculateRecencyWeight.
                DateTime recentCutoff = DateTime.UtcNow.AddDays(-RecentDays);
                List<(Guid id, double weight)> weightedItems = new List<(Guid, double)>();

                InternalItemsQuery watchedMoviesQuery = new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { "Movie" },
                    Recursive = true,
                    User = user,
                    IsPlayed = true,
                    OrderBy = new[] { (ItemSortBy.DatePlayed, SortOrder.Descending) },
                    Limit = HistoryLimit,
                    EnableTotalRecordCount = false
                };
                // Up to 500 played movies, most recently played first. Older played movies beyond
                // that do not shape the profile unless they are favorites.
                QueryResult<BaseItem> watchedMovies = _libraryManager.GetItemsResult(watchedMoviesQuery);

                // Fetch favorites for ID-based matching
                InternalItemsQuery favoritesQuery = new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { "Movie" },
                    Recursive = true,
                    User = user,
                    IsFavorite = true,
                    Limit = FavoritesLimit,
                    EnableTotalRecordCount = false
                };
                BaseItem[] favoritesItems = _libraryManager.GetItemsResult(favoritesQuery).Items;
                // Used to apply the favorite multiplier even when the per-user data says
                // otherwise, and to find favorites that fall outside the 500-item history page.
                var favoriteIds = new HashSet<Guid>(favoritesItems.Select(f => f.Id));
                var processedIds = new HashSet<Guid>();

                // Process watched movies
                foreach (BaseItem item in watchedMovies.Items)
                {
                    try
                    {
                        UserItemData? userData = _userDataManager.GetUserData(user, item);
                        // Items without user data are skipped and not added to processedIds, so a
                        // favorite among them gets a second chance in the favorites loop.
                        if (userData == null) continue;

                        processedIds.Add(item.Id);
                        double watchedRatio = CalculateWatchedRatio(item, userData);
                        // The item joins the watched sets before the abandonment checks, so
                        // abandoned and disliked titles still end up in the sets used to exclude
                        // watched items.
                        preferences.WatchedItemIds.Add(item.Id);
                        preferences.WatchedInternalIds.Add(item.InternalId);

                        // Example: stopping 45 minutes into a 120-minute film gives 0.375. That
                        // records an abandonment against each of the film's genres and contributes
                        // no weight.
                        if (watchedRatio < 0.5)
                        {
                            RecordAbandonment(item, userData, preferences);
                            continue;
                        }

                        // A user rating of 4 or less is handled like an abandonment, even for a
                        // fully watched item.
                        if (IsLowUserRating(userData))
                        {
                            RecordAbandonment(item, userData, preferences);
                            continue;
                        }

                        // Only items that pass both checks count toward TotalWatched. A user whose
                        // every movie was abandoned and who has no series is therefore treated as
                        // a cold start later.
                        processedItems++;

                        // Worked example: last played 30 days ago with 3 plays gives e^(−30/180) ≈
                        // 0.846 × 1.8 × (1 + log2 3 ≈ 2.585) ≈ 3.94. Finishing at least 90%
                        // multiplies by 1.2, a favorite by 2 and a rating of 8 or more by 2.5, for
                        // about 23.6 in total.
                        double weight = CalculateRecencyWeight(userData, recentCutoff);
                        if (watchedRatio >= 0.9)
                        {
                            weight *= 1.2;
                        }
                        if (userData.IsFavorite || favoriteIds.Contains(item.Id))
                        {
                            weight *= FavoriteMultiplier;
                        }
                        if (IsHighUserRating(userData))
                        {
                            weight *= HighUserRatingMultiplier;
                        }

                        weightedItems.Add((item.Id, weight));

                        // All four score updates receive the same weight. The official rating
                        // tally ignores the weight and just counts the title once.
                        UpdateGenreScores(item, weight, preferences);
                        UpdatePeopleScores(item, weight, preferences);
                        UpdateStudioScores(item, weight, preferences);
                        UpdateTagScores(item, weight, preferences);
                        UpdateOfficialRatingScores(item, preferences);
                    }
                    catch (Exception ex)
                    {
                        // A failing item is counted and skipped; the rest of the history is still
                        // analyzed.
                        errorSummary.Add(ex);
                    }
                }

                // Process played favorites that were not part of the watched history page
                foreach (BaseItem item in favoritesItems)
                {
                    try
                    {
                        // Favorites already handled in the history loop are not counted twice.
                        if (processedIds.Contains(item.Id))
                            continue;

                        UserItemData? favData = _userDataManager.GetUserData(user, item);
                        // Unplayed favorites carry no viewing signal and are ignored here.
                        if (favData == null || !favData.Played)
                            continue;

                        preferences.WatchedItemIds.Add(item.Id);
                        preferences.WatchedInternalIds.Add(item.InternalId);

                        double watchedRatio = CalculateWatchedRatio(item, favData);
                        if (watchedRatio < 0.5)
                        {
                            RecordAbandonment(item, favData, preferences);
                            continue;
                        }

                        if (IsLowUserRating(favData))
                        {
                            RecordAbandonment(item, favData, preferences);
                            continue;
                        }

                        processedItems++;

                        // The favorite multiplier is applied unconditionally here because every
                        // item in this loop came from the favorites query.
                        double weight = CalculateRecencyWeight(favData, recentCutoff) * FavoriteMultiplier;
                        if (watchedRatio >= 0.9)
                        {
                            weight *= 1.2;
                        }
                        if (IsHighUserRating(favData))
                        {
                            weight *= HighUserRatingMultiplier;
                        }

                        weightedItems.Add((item.Id, weight));

                        UpdateGenreScores(item, weight, preferences);
                        UpdatePeopleScores(item, weight, preferences);
                        UpdateStudioScores(item, weight, preferences);
                        UpdateTagScores(item, weight, preferences);
                        UpdateOfficialRatingScores(item, preferences);
                    }
                    catch (Exception ex)
                    {
                        errorSummary.Add(ex);
                    }
                }

                // Sort by weight and take top items
                preferences.TopWeightedItemIds = weightedItems.OrderByDescending(x => x.weight).Take(10).Select(x => x.id).ToList();

                preferences.TotalWatched = processedItems;

                // Series analysis must run before normalization and the ratio calculation, because
                // it adds to the same genre, people, studio and tag dictionaries and to
                // TotalGenreOccurrences.
                AnalyzeSeriesPreferences(user, preferences);
                NormalizeScores(preferences);
                CalculateGenreWatchRatios(preferences);

                _logger.Debug(
                    $"User {user.Name}: movies {processedItems}, series {preferences.TotalSeriesWatched}, errors {errorSummary.Count}" +
                    (errorSummary.FirstReason != null ? "; first error: " + errorSummary.FirstReason : string.Empty));
                LogPreferences(user.Name, preferences);
                // Reset so that later calls on this flow do not report into this request's
                // summary.
                _itemErrorSummary.Value = null; // Clear for next call

                return preferences;
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error analyzing user preferences for " + user.Name, ex);
                _itemErrorSummary.Value = null; // Clear for next call
                return preferences;
            }
        }

        /// <summary>
        /// Normalizes scores to 0.0-1.0 range after analysis complete
        /// </summary>
        private void NormalizeScores(UserPreferences preferences)
        {
            NormalizeScoreDictionary(preferences.GenreScores);
            NormalizeScoreDictionary(preferences.ActorScores);
            NormalizeScoreDictionary(preferences.DirectorScores);
            NormalizeScoreDictionary(preferences.StudioScores);
            NormalizeScoreDictionary(preferences.WriterScores);
            NormalizeScoreDictionary(preferences.ProducerScores);
            NormalizeScoreDictionary(preferences.TagScores);
        }

        /// <summary>
        /// Normalizes all scores in a dictionary to 0.0-1.0 range
        /// </summary>
        private void NormalizeScoreDictionary(Dictionary<string, double> scores)
        {
            // Each dictionary is scaled by its own maximum, so genre sums of 12 and 6 become 1.0
            // and 0.5. The top entry is always 1.0 whatever the length of the history.
            if (scores.Count == 0) return;

            double maxScore = scores.Values.Max();
            // A non-positive maximum leaves the dictionary untouched, which avoids dividing by
            // zero.
            if (maxScore <= 0) return;

            // The keys are copied first because assigning values while enumerating the live key
            // collection would throw.
            foreach (string key in scores.Keys.ToList())
            {
                scores[key] = scores[key] / maxScore;
            }
        }

        /// <summary>
        /// Calculates watch ratios for genre preferences as a share of all genre occurrences
        /// </summary>
        private void CalculateGenreWatchRatios(UserPreferences preferences)
        {
            // Until this point GenreWatchRatios hold raw occurrence counts. Afterwards each is a
            // share: Drama seen 10 times out of 40 genre occurrences becomes 0.25, and the shares
            // sum to 1.
            if (preferences.TotalGenreOccurrences <= 0) return;

            double totalOccurrences = preferences.TotalGenreOccurrences;

            foreach (string genre in preferences.GenreWatchRatios.Keys.ToList())
            {
                preferences.GenreWatchRatios[genre] = preferences.GenreWatchRatios[genre] / totalOccurrences;
            }
        }

        /// <summary>
        /// Logs top preferences for debugging
        /// </summary>
        private void LogPreferences(string userName, UserPreferences preferences)
        {
            if (preferences.GenreWatchRatios.Count == 0) return;

            List<string> topWatchedGenres = preferences.GenreWatchRatios
                .OrderByDescending(kvp => kvp.Value)
                .Take(5)
                .Select(kvp => $"{kvp.Key}:{kvp.Value:F2}")
                .ToList();
            _logger.Debug("Top watched genres for " + userName + ": " + string.Join(", ", topWatchedGenres));
        }

        private double CalculateRecencyWeight(UserItemData userData, DateTime cutoffDate)
        {
            // Uses the item's stored last-played date and play count.
            return CalculateRecencyWeight(userData.LastPlayedDate, userData.PlayCount, cutoffDate);
        }

        /// <summary>
        /// Calculates recency weight with exponential decay.
        /// Recent items carry more weight; rewatched items get a diminishing boost.
        /// </summary>
        private double CalculateRecencyWeight(System.DateTimeOffset? lastPlayedDate, int playCount, DateTime cutoffDate)
        {
            // Decay by date: exponential decay over 180 days
            double baseWeight = 1.0;
            // With no last-played date, the base weight stays 1.0 and neither the decay nor the
            // recent boost applies.
            if (lastPlayedDate.HasValue)
            {
                // A watch 90 days ago gives e^(−0.5) ≈ 0.61. The 0.2 floor is reached after about
                // 290 days, so very old watches still count for something.
                double daysSince = (DateTime.UtcNow - lastPlayedDate.Value).TotalDays;
                double decay = Math.Exp(-daysSince / 180.0);
                baseWeight *= Math.Max(0.2, decay);
                // A watch inside the recent window is boosted on top of the decay; 30 days ago
                // gives 0.846 × 1.8 ≈ 1.52.
                if (lastPlayedDate.Value > cutoffDate)
                {
                    baseWeight *= RecentWatchMultiplier;
                }
            }
            // PlayCount boost: rewatches carry extra, with diminishing returns.
            if (playCount > 1)
            {
                // Two plays double the weight (1 + log2 2) and four plays triple it; the boost
                // stops growing at 10 plays.
                int capped = Math.Min(playCount, MaxPlayCountSignal);
                baseWeight *= 1.0 + Math.Log(capped, 2);
            }
            return baseWeight;
        }

        /// <summary>
        /// Calculates watched weight ratio based on playback position and completion status.
        /// Returns values 0.0-1.0 to represent how much of the item was watched.
        /// </summary>
        private double CalculateWatchedRatio(BaseItem item, UserItemData userData)
        {
            try
            {
                // Treat played items with zero position as complete.
                if (userData.Played && userData.PlaybackPositionTicks == 0)
                    return 1.0;

                // Without a usable runtime no ratio can be computed, so only the played flag
                // decides.
                long? runTimeTicks = item.RunTimeTicks;
                if (runTimeTicks == null || runTimeTicks <= 0)
                    return userData.Played ? 1.0 : 0.0;

                // A stored position wins even for a played item. A played film with a resume point
                // at 40% yields 0.4, and the caller treats it as abandoned.
                if (userData.PlaybackPositionTicks > 0)
                {
                    // A position past the runtime is capped at 1.0.
                    double playbackWeight = (double)userData.PlaybackPositionTicks / runTimeTicks.Value;
                    return Math.Min(1.0, playbackWeight);
                }

                return userData.Played ? 1.0 : 0.0;
            }
            catch (Exception ex)
            {
                _itemErrorSummary.Value?.Add(ex);
                return userData.Played ? 1.0 : 0.0;
            }
        }

        private static bool IsHighUserRating(UserItemData userData)
        {
            if (userData.Rating.HasValue)
            {
                return userData.Rating.Value >= HighUserRatingThreshold;
            }
            return false;
        }

        private static bool IsLowUserRating(UserItemData userData)
        {
            if (userData.Rating.HasValue)
            {
                return userData.Rating.Value <= LowUserRatingThreshold;
            }
            return false;
        }

        /// <summary>
        /// Counts an abandoned or disliked item against each of its genres.
        /// Items hidden from resume count one extra.
        /// </summary>
        private static void RecordAbandonment(BaseItem item, UserItemData userData, UserPreferences preferences)
        {
            // Hidden-from-resume items count 2 instead of 1. Two hidden abandonments in a genre
            // (4) already pass the threshold of 3 that CalculateScore uses for its genre penalty.
            int count = userData.HideFromResume ? 1 + HiddenAbandonmentExtraCount : 1;
            // Items without genres leave no trace in the abandonment counts.
            if (item.Genres == null) return;

            foreach (string genre in item.Genres)
            {
                if (!preferences.AbandonedGenreCounts.ContainsKey(genre))
                {
                    preferences.AbandonedGenreCounts[genre] = 0;
                }
                preferences.AbandonedGenreCounts[genre] += count;
            }
        }

        /// <summary>
        /// Builds a library-wide play count map (movie play counts and series viewer counts)
        /// across the given users.
        /// </summary>
        public IReadOnlyDictionary<long, int> BuildGlobalPlayCountCache(IReadOnlyList<MediaBrowser.Controller.Entities.User> users, CancellationToken cancellationToken = default)
        {
            // The concurrent dictionary itself is returned, exposed read-only; a null or empty
            // user list yields an empty map.
            var cache = new ConcurrentDictionary<long, int>();
            if (users == null || users.Count == 0)
            {
                return cache;
            }

            var errorSummary = new ErrorSummary();
            var options = new ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism, CancellationToken = cancellationToken };
            // Users are processed in parallel, and AddOrUpdate combines the contributions of
            // several workers into one total per key.
            Parallel.ForEach(users, options, user =>
            {
                try
                {
                    InternalItemsQuery moviesQuery = new InternalItemsQuery
                    {
                        IncludeItemTypes = new[] { "Movie" },
                        Recursive = true,
                        User = user,
                        IsPlayed = true,
                        EnableTotalRecordCount = false
                    };
                    // Movie entries sum play counts over users, so two users with 3 and 1 plays
                    // give 4.
                    foreach (long internalId in _libraryManager.GetInternalItemIds(moviesQuery) ?? Array.Empty<long>())
                    {
                        UserItemData? userData = _userDataManager.GetUserData(user, internalId);
                        if (userData != null && userData.PlayCount > 0)
                        {
                            cache.AddOrUpdate(internalId, userData.PlayCount, (_, existing) => existing + userData.PlayCount);
                        }
                    }

                    InternalItemsQuery episodesQuery = new InternalItemsQuery
                    {
                        IncludeItemTypes = new[] { "Episode" },
                        Recursive = true,
                        User = user,
                        IsPlayed = true,
                        GroupBySeriesPresentationUniqueKey = true,
                        EnableTotalRecordCount = false
                    };
                    // Series entries count viewers instead. Each user adds 1 per series with any
                    // played episode, however many episodes; Distinct stops one user counting
                    // twice, and a series ID of 0 is ignored.
                    foreach (long seriesId in (_libraryManager.GetItemList(episodesQuery) ?? Array.Empty<BaseItem>())
                        .Select(e => e.SeriesId)
                        .Where(id => id != 0)
                        .Distinct())
                    {
                        cache.AddOrUpdate(seriesId, 1, (_, existing) => existing + 1);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown rather than recorded as a user error.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failing user is counted and skipped; the other users still contribute.
                    errorSummary.Add(ex);
                }
            });

            _logger.Debug(
                $"Global play count cache built: {cache.Count} items from {users.Count} users, errors {errorSummary.Count}" +
                (errorSummary.FirstReason != null ? "; first error: " + errorSummary.FirstReason : string.Empty));
            return cache;
        }

        /// <summary>
        /// Deterministic per-item grace period (5-9 days) derived from the internal ID.
        /// </summary>
        private static int GetImpressionGraceDays(long internalId)
        {
            // Multiplies the ID by a fixed 64-bit constant and keeps the upper 32 bits, so
            // neighboring IDs get unrelated grace periods. The same ID always maps to the same
            // value from 5 to 9.
            ulong hash = (ulong)(internalId * -7046029254386353131L >>> 32);
            return 5 + (int)(hash % 5ul);
        }

        /// <summary>
        /// Applies impression decay to a score. Items in cooldown get the floor factor;
        /// items past their grace period decay per day down to the floor. Items at or
        /// above the relevance bar keep at least the bar.
        /// </summary>
        private static double ApplyImpressionDecay(double baseScore, long internalId, IReadOnlyDictionary<long, int> impressionDays, double relevanceBar)
        {
            // Items that were never shown keep their score unchanged.
            if (!impressionDays.TryGetValue(internalId, out int day))
            {
                return baseScore;
            }

            double factor;
            // Negative values are cooldown markers from NextImpressionMap; they go straight to the
            // floor factor of 0.25.
            if (day < 0)
            {
                factor = ImpressionDecayFloor;
            }
            else
            {
                // Example: a stored day of 10 with a grace period of 7 gives 3 elapsed days and a
                // factor of 0.8³ ≈ 0.51. At a stored day of 7 or less, the score is untouched.
                int elapsed = day - GetImpressionGraceDays(internalId);
                if (elapsed <= 0)
                {
                    return baseScore;
                }
                factor = Math.Max(ImpressionDecayFloor, Math.Pow(ImpressionDecayPerDay, elapsed));
            }

            double decayed = baseScore * factor;
            // Below the relevance bar, the decayed score stands. The negated comparison also sends
            // a NaN score down this branch.
            if (!(baseScore >= relevanceBar))
            {
                return decayed;
            }
            // Strong items are held at the bar. With a bar of 1.2, a base score of 1.5 decayed to
            // 0.375 is lifted back to 1.2, while a base score of 1.0 keeps its decayed value.
            return Math.Max(decayed, relevanceBar);
        }

        /// <summary>
        /// Records base scores, applies impression decay and sorts the list best-first.
        /// </summary>
        private static void ApplyImpressionRanking(List<RecommendedItem> recommendations, IReadOnlyDictionary<long, int>? impressionDays, int limit)
        {
            foreach (RecommendedItem rec in recommendations)
            {
                // BaseScore keeps the undecayed score, which feeds the relevance bar and serves as
                // the sort tie-breaker.
                rec.BaseScore = rec.Score;
            }

            if (impressionDays != null && impressionDays.Count > 0 && recommendations.Count > 0)
            {
                // The bar is 0.6 × the mean of the best limit base scores, so if the top 30
                // average 2.0 the bar is 1.2. Math.Max(1, limit) stops Take from returning nothing
                // when limit is zero, which would make Average throw.
                double relevanceBar = ImpressionRelevanceBarRatio * recommendations
                    .Select(r => r.BaseScore)
                    .OrderByDescending(s => s)
                    .Take(Math.Max(1, limit))
                    .Average();
                foreach (RecommendedItem rec in recommendations)
                {
                    rec.Score = ApplyImpressionDecay(rec.BaseScore, rec.InternalId, impressionDays, relevanceBar);
                }
            }

            // Ties in the final score fall back to the base score and then to ascending internal
            // ID, so equal inputs always give the same order. The sort runs even when no
            // impression data exists.
            recommendations.Sort((a, b) =>
            {
                int byScore = b.Score.CompareTo(a.Score);
                if (byScore != 0)
                {
                    return byScore;
                }
                int byBaseScore = b.BaseScore.CompareTo(a.BaseScore);
                if (byBaseScore == 0)
                {
                    return a.InternalId.CompareTo(b.InternalId);
                }
                return byBaseScore;
            });
        }

        /// <summary>
        /// Advances every stored impression value by one persisted generation.
        /// A cooldown reaching -1 is dropped.
        /// </summary>
        public static Dictionary<long, int> AdvanceImpressionDay(IReadOnlyDictionary<long, int> stored)
        {
            // A null input is accepted and yields an empty map.
            var result = new Dictionary<long, int>(stored != null ? stored.Count : 0);
            if (stored == null)
            {
                return result;
            }

            foreach ((long internalId, int day) in stored)
            {
                // Positive days count up with each generation, and cooldowns count up toward zero,
                // so −10 becomes −9. A value of −1 is dropped instead of becoming 0, which ends a
                // cooldown after ten advances.
                if (day != -1)
                {
                    result[internalId] = day + 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the impression map after a selection: selected items keep their count
        /// (items coming out of cooldown restart just past their grace period), and items
        /// that were shown before but not selected enter a cooldown.
        /// </summary>
        public static Dictionary<long, int> NextImpressionMap(IReadOnlyDictionary<long, int> current, IReadOnlyList<long> selectedIds)
        {
            // Selected IDs are written first so that the second loop can tell selected from
            // unselected items by whether a key exists.
            var result = new Dictionary<long, int>(selectedIds.Count + current.Count);
            foreach (long internalId in selectedIds)
            {
                // A newly selected item starts at day 0.
                int day = current.GetValueOrDefault(internalId, 0);
                // An item selected while cooling down restarts just past its grace period. It
                // decays again as soon as it is shown, rather than getting a new grace period.
                result[internalId] = day < 0 ? GetImpressionGraceDays(internalId) + 1 : day;
            }

            foreach ((long internalId, int day) in current)
            {
                if (!result.ContainsKey(internalId))
                {
                    // Items shown before but not picked this time enter a ten-generation cooldown.
                    // Items already cooling keep their remaining countdown.
                    result[internalId] = day >= 0 ? -ImpressionCooldownDays : day;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the shared feature index (genres, people, tags, studios) and the
        /// popular candidate list for the whole library.
        /// </summary>
        public FeatureIndex BuildFeatureIndex(IReadOnlyDictionary<long, int>? globalPlayCounts, CancellationToken cancellationToken = default)
        {
            var index = new FeatureIndex();
            var errorSummary = new ErrorSummary();
            // The async-local summary lets helpers such as PrefetchPeople and GetPeople report
            // their failures into this build.
            _itemErrorSummary.Value = errorSummary;

            try
            {
                // No user is set, so the index covers the whole library and can be shared across
                // users. Each user's played state is applied later, when pools are queried.
                InternalItemsQuery query = new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { "Movie", "Series" },
                    Recursive = true,
                    EnableTotalRecordCount = false
                };
                QueryResult<BaseItem> result = _libraryManager.GetItemsResult(query);
                if (result.Items.Length == 0)
                {
                    _itemErrorSummary.Value = null;
                    return index;
                }

                // Reflection is initialized from the first library item.
                EnsureReflectionInitialized(result.Items[0]);
                // The people cache is reset so that every item's people are reloaded from the
                // library in one batched pass.
                _peopleByItem.Clear();
                // Prefetching all items in batches of 500 avoids one people query per item in the
                // loop below.
                PrefetchPeople(result.Items);
                DateTime now = DateTime.UtcNow;

                foreach (BaseItem item in result.Items)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        long internalId = item.InternalId;

                        if (item.Genres != null)
                        {
                            foreach (string genre in item.Genres)
                            {
                                if (string.IsNullOrEmpty(genre)) continue;
                                if (!index.Genres.TryGetValue(genre, out HashSet<long>? set))
                                {
                                    index.Genres[genre] = set = new HashSet<long>();
                                }
                                set.Add(internalId);
                            }
                        }

                        List<PersonData>? people = GetPeople(item);
                        if (people != null)
                        {
                            foreach (PersonData person in people)
                            {
                                // People keys combine role and name, such as "Director:Name",
                                // which matches the prefixes BuildBoundedCandidatePool uses. Guest
                                // stars are already stored as Actor.
                                string key = person.Type + ":" + person.Name;
                                if (!index.People.TryGetValue(key, out HashSet<long>? set))
                                {
                                    index.People[key] = set = new HashSet<long>();
                                }
                                set.Add(internalId);
                            }
                        }

                        if (item.Tags != null)
                        {
                            foreach (string tag in item.Tags)
                            {
                                if (string.IsNullOrEmpty(tag)) continue;
                                if (!index.Tags.TryGetValue(tag, out HashSet<long>? set))
                                {
                                    index.Tags[tag] = set = new HashSet<long>();
                                }
                                set.Add(internalId);
                            }
                        }

                        if (item.Studios != null)
                        {
                            foreach (string studio in item.Studios)
                            {
                                if (!index.Studios.TryGetValue(studio, out HashSet<long>? set))
                                {
                                    index.Studios[studio] = set = new HashSet<long>();
                                }
                                set.Add(internalId);
                            }
                        }

                        // Popularity: global plays, community rating, release recency
                        double score = 0;
                        // The popularity score is out of 100: plays saturate at 50 (40 points),
                        // the community rating out of 10 gives up to 40, and release recency gives
                        // up to 20.
                        int plays = globalPlayCounts != null ? globalPlayCounts.GetValueOrDefault(internalId, 0) : 0;
                        score += Math.Min(plays / 50.0, 1.0) * 40;
                        if (item.CommunityRating.HasValue)
                        {
                            score += item.CommunityRating.Value / 10.0 * 40;
                        }
                        if (item.PremiereDate.HasValue)
                        {
                            double daysSinceRelease = (now - item.PremiereDate.Value.UtcDateTime).TotalDays;
                            // Titles with a future premiere date have negative day counts, so they
                            // count as recent and get the full 20.
                            if (daysSinceRelease <= 180)
                            {
                                score += 20;
                            }
                            else if (daysSinceRelease <= RecencyDecayDays)
                            {
                                // Between 180 and 730 days, the recency points fall linearly from
                                // 20 to 0; a title released 365 days ago gets 20 × (1 − 185/550) ≈
                                // 13.3. With 25 plays and a 7.5 rating, it totals 20 + 30 + 13.3 ≈
                                // 63.3.
                                score += 20 * (1 - (daysSinceRelease - 180) / 550);
                            }
                        }
                        if (item.CommunityRating.HasValue && item.CommunityRating.Value < LowRatingThreshold && item.CommunityRating.Value > 0)
                        {
                            score *= LowRatingBackfillPenalty;
                        }

                        index.PopularCandidates.Add(new RecommendedItem
                        {
                            ItemId = item.Id,
                            InternalId = internalId,
                            Name = item.Name,
                            Score = score
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        errorSummary.Add(ex);
                    }
                }

                // Only the best 500 remain. Other items reach a user only through the personalized
                // pool or the catalog fallbacks.
                index.PopularCandidates.Sort((a, b) => b.Score.CompareTo(a.Score));
                if (index.PopularCandidates.Count > PopularCandidatesCap)
                {
                    index.PopularCandidates.RemoveRange(PopularCandidatesCap, index.PopularCandidates.Count - PopularCandidatesCap);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the partly filled index is still returned.
                _logger.ErrorException("Error building feature index", ex);
            }

            _logger.Debug(
                $"Feature index built: {index.PopularCandidates.Count} popular candidates, errors {errorSummary.Count}" +
                (errorSummary.FirstReason != null ? "; first error: " + errorSummary.FirstReason : string.Empty));
            _itemErrorSummary.Value = null;
            return index;
        }

        /// <summary>
        /// Builds a bounded candidate pool from the feature index using the user's top
        /// genres, actors, directors, tags and studios. Returns null when the index is
        /// missing or the pool is too small, so the caller falls back to the full catalog.
        /// </summary>
        private List<BaseItem>? BuildBoundedCandidatePool(
            MediaBrowser.Controller.Entities.User user,
            UserPreferences preferences,
            int limit,
            HashSet<string>? excludedViewIds,
            string[] itemTypes,
            IReadOnlySet<long>? inProgressExclusions = null)
        {
            FeatureIndex? index = _featureIndex;
            if (index == null)
            {
                return null;
            }

            // ids is the union of every matching item. hitCounts records how many of the user's
            // top features each item matched, such as 2 for an item that shares a top genre and a
            // top actor.
            var ids = new HashSet<long>();
            var hitCounts = new Dictionary<long, int>();

            // Skips keys that are empty or absent from the index. An item matched by several keys
            // appears once in ids but is counted once per key in hitCounts.
            void Collect(Dictionary<string, HashSet<long>> map, IEnumerable<string> keys)
            {
                foreach (string key in keys)
                {
                    if (string.IsNullOrEmpty(key) || !map.TryGetValue(key, out HashSet<long>? set)) continue;
                    foreach (long id in set)
                    {
                        ids.Add(id);
                        hitCounts[id] = hitCounts.GetValueOrDefault(id, 0) + 1;
                    }
                }
            }

            // The pool is fed by the top 5 genres, 10 actors, 3 directors, 20 tags and 10 studios;
            // writers and producers are not used here.
            Collect(index.Genres, preferences.GetTopGenres(5));
            Collect(index.People, preferences.GetTopActors(10).Select(name => "Actor:" + name));
            Collect(index.People, preferences.GetTopDirectors(3).Select(name => "Director:" + name));
            Collect(index.Tags, preferences.TagScores.OrderByDescending(kvp => kvp.Value).Take(20).Select(kvp => kvp.Key));
            Collect(index.Studios, preferences.StudioScores.OrderByDescending(kvp => kvp.Value).Take(10).Select(kvp => kvp.Key));

            // The internal IDs of watched movies and series, abandoned ones included, are removed
            // before the cap is applied, so they do not take up pool slots.
            foreach (long watchedId in preferences.WatchedInternalIds)
            {
                ids.Remove(watchedId);
            }

            if (inProgressExclusions != null && inProgressExclusions.Count > 0)
            {
                ids.RemoveWhere(id => inProgressExclusions.Contains(id));
            }

            // The pool is capped at 20 × limit IDs, keeping the highest hit counts; with a limit
            // of 30 that is 600 IDs.
            long[] poolIds = ids.Count <= limit * BoundedPoolCapMultiplier
                ? ids.ToArray()
                : ids.OrderByDescending(id => hitCounts.GetValueOrDefault(id, 0)).Take(limit * BoundedPoolCapMultiplier).ToArray();

            // The library query keeps only unplayed items of the requested types for this user, so
            // played items missing from the watched sets are still left out.
            BaseItem[] items = _libraryManager.GetItemList(new InternalItemsQuery
            {
                ItemIds = poolIds,
                IncludeItemTypes = itemTypes,
                Recursive = true,
                User = user,
                IsPlayed = false,
                EnableTotalRecordCount = false
            });
            if (items == null || items.Length == 0)
            {
                return null;
            }

            // In-progress items are filtered again on the returned items, together with the user's
            // excluded library views.
            List<BaseItem> pool = items
                .Where(item => (inProgressExclusions == null || !inProgressExclusions.Contains(item.InternalId))
                    && (excludedViewIds == null || !IsInExcludedView(item, excludedViewIds)))
                .ToList();
            // Returning null rather than a small pool makes GenerateRecommendations score the full
            // unwatched catalog instead.
            if (pool.Count < limit * BoundedPoolFallbackMultiplier)
            {
                return null;
            }
            return pool;
        }

        /// <summary>
        /// Generates personalized recommendations for a user. Users without history get
        /// popular titles; an empty personalized list falls back to popular titles, and a
        /// short list is backfilled with a limited number of popular titles.
        /// </summary>
        public async Task<RecommendationGenerationResult> GenerateRecommendations(
            MediaBrowser.Controller.Entities.User user,
            UserPreferences preferences,
            int limit = 30,
            IReadOnlyDictionary<long, int>? sharedGlobalPlayCounts = null,
            IReadOnlyDictionary<long, int>? impressionDays = null,
            TmdbMediaTypeFilter mediaFilter = TmdbMediaTypeFilter.Both,
            int spares = 0)
        {
            var recommendations = new List<RecommendedItem>();
            var errorSummary = new ErrorSummary();
            _itemErrorSummary.Value = errorSummary;

            try
            {
                string[] itemTypes;
                // Maps the media filter to item type names. These names are also compared with
                // each candidate's runtime type name during scoring.
                switch (mediaFilter)
                {
                    case TmdbMediaTypeFilter.Movies:
                        itemTypes = new[] { "Movie" };
                        break;
                    case TmdbMediaTypeFilter.Series:
                        itemTypes = new[] { "Series" };
                        break;
                    default:
                        itemTypes = new[] { "Movie", "Series" };
                        break;
                }

                // Reuses the play history built during analysis when present, and otherwise
                // rebuilds it here. Every started movie and series is kept out of each list built
                // below, including the cold-start and backfill lists.
                HashSet<long> inProgressExclusions = GetStartedItemIds(user, preferences.PlayHistory);

                // Cold start: no history at all
                if (preferences.TotalWatched == 0 && preferences.TotalSeriesWatched == 0)
                {
                    // Cold start asks for limit + spares popular titles without a watched-ID
                    // exclusion, since there is no history. The result reports 0 personalized
                    // scores.
                    List<RecommendedItem> coldStart = GetPopularRecommendations(user, limit + spares, itemTypes, sharedGlobalPlayCounts, out int coldCandidates, null, impressionDays, inProgressExclusions);
                    _logger.Debug(
                        $"Recommendations for {user.Name}: {coldStart.Count} popular (cold start) from {coldCandidates} candidates, errors {errorSummary.Count}" +
                        (errorSummary.FirstReason != null ? "; first error: " + errorSummary.FirstReason : string.Empty));
                    return new RecommendationGenerationResult(coldStart.Select(r => r.InternalId).ToList(), coldCandidates, 0, "cold-start", false);
                }

                HashSet<string>? excludedViewIds = GetExcludedViewIds(user);
                // limit + spares serves as the pool limit, so spares raise both the pool cap and
                // the minimum pool size.
                List<BaseItem>? pool = BuildBoundedCandidatePool(user, preferences, limit + spares, excludedViewIds, itemTypes, inProgressExclusions);

                IReadOnlyList<BaseItem> candidates;
                if (pool != null)
                {
                    candidates = pool;
                }
                else
                {
                    InternalItemsQuery unwatchedQuery = new InternalItemsQuery
                    {
                        IncludeItemTypes = itemTypes,
                        Recursive = true,
                        User = user,
                        IsPlayed = false,
                        EnableTotalRecordCount = false
                    };
                    // Fallback: every unwatched movie or series the user can see becomes a
                    // candidate, minus in-progress items and excluded views.
                    IEnumerable<BaseItem> unwatched = _libraryManager.GetItemsResult(unwatchedQuery).Items;
                    if (inProgressExclusions.Count > 0)
                    {
                        unwatched = unwatched.Where(item => !inProgressExclusions.Contains(item.InternalId));
                    }
                    candidates = excludedViewIds != null
                        ? unwatched.Where(item => !IsInExcludedView(item, excludedViewIds)).ToList()
                        : unwatched.ToList();
                }

                int candidateCount = candidates.Count;
                if (candidateCount > 0)
                {
                    // The first candidate initializes the reflection cache before parallel scoring
                    // starts.
                    EnsureReflectionInitialized(candidates[0]);
                }

                var scoredItems = new ConcurrentBag<RecommendedItem>();
                // The dictionary is created here, before any parallel or awaited work, so the
                // scoring workers, the TMDB step and the diversity step all share it and can find
                // scored items without a library lookup.
                ConcurrentDictionary<Guid, BaseItem>? itemCache = _itemCache;
                if (itemCache == null)
                {
                    itemCache = new ConcurrentDictionary<Guid, BaseItem>();
                    _itemCache = itemCache;
                }

                var options = new ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism };
                WeightSnapshot weights = WeightSnapshot.Capture();
                Parallel.ForEach(candidates, options, item =>
                {
                    try
                    {
                        // Candidates whose runtime type name is not in itemTypes are skipped.
                        if (Array.IndexOf(itemTypes, item.GetType().Name) < 0)
                        {
                            return;
                        }

                        double score = CalculateScore(item, preferences, weights);
                        // Only positive scores are kept, so an item whose unmatched-genre and
                        // abandonment penalties outweigh its matches is not scored into the
                        // personalized list. Kept items go into the item cache for the later
                        // steps.
                        if (score > 0)
                        {
                            itemCache[item.Id] = item;
                            scoredItems.Add(new RecommendedItem
                            {
                                ItemId = item.Id,
                                InternalId = item.InternalId,
                                Name = item.Name,
                                Score = score
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        errorSummary.Add(ex);
                    }
                });

                recommendations = scoredItems.ToList();
                recommendations.Sort((a, b) => b.Score.CompareTo(a.Score));
                // Only the top (limit + spares) × 5 scores go on to the TMDB and ranking steps;
                // with a limit of 30 and no spares that is 150.
                int shortlistSize = (limit + spares) * 5;
                if (recommendations.Count > shortlistSize)
                {
                    recommendations = recommendations.Take(shortlistSize).ToList();
                }

                // The TMDB bonus is added before impression ranking, so it becomes part of each
                // item's base score and of the relevance bar.
                await ApplyTmdbVerificationBonus(recommendations, preferences);

                ApplyImpressionRanking(recommendations, impressionDays, limit);
                List<RecommendedItem> ranked = recommendations;
                // ranked keeps the whole shortlist in impression order; diversity selection
                // returns at most limit items from it.
                recommendations = ApplyGenreDiversity(ranked, limit, preferences);

                if (spares > 0)
                {
                    var selectedIds = new HashSet<Guid>(recommendations.Select(r => r.ItemId));
                    // Spares are the next best items in impression order that diversity selection
                    // did not take, appended after the selected ones. When the shortlist was no
                    // longer than limit, every item is already selected and no spares are added.
                    recommendations = recommendations.Concat(ranked.Where(r => !selectedIds.Contains(r.ItemId)).Take(spares)).ToList();
                }

                int scoredCount = recommendations.Count;
                // If nothing scored positive, the method falls back to popular titles and excludes
                // watched movies and series by ID.
                if (scoredCount == 0)
                {
                    List<RecommendedItem> fallback = GetPopularRecommendations(
                        user, limit + spares, itemTypes, sharedGlobalPlayCounts, out _,
                        new HashSet<Guid>(preferences.WatchedItemIds.Concat(preferences.WatchedSeriesIds)),
                        impressionDays, inProgressExclusions);
                    return new RecommendationGenerationResult(fallback.Select(r => r.InternalId).ToList(), candidateCount, 0, "popular-fallback", false);
                }

                // Backfill a short list with a limited number of popular titles
                if (recommendations.Count < limit)
                {
                    int missing = limit - recommendations.Count;
                    // Backfill is capped at 30% of limit, at least 1. With a limit of 30 and 20
                    // items selected, 10 are missing but only 9 popular titles are added.
                    int backfillCap = Math.Max(1, (int)Math.Floor(limit * 0.3));
                    int backfillCount = Math.Min(missing, backfillCap);
                    var selectedIds = new HashSet<Guid>(recommendations.Select(r => r.ItemId));
                    // 20 extra titles are requested so that duplicates of already selected items
                    // can be skipped without running short. Passing null play counts means that if
                    // the index path cannot serve the request, the catalog path rebuilds play
                    // counts across all users.
                    List<RecommendedItem> backfill = GetPopularRecommendations(
                        user, backfillCount + 20, itemTypes, null, out _,
                        new HashSet<Guid>(preferences.WatchedItemIds.Concat(preferences.WatchedSeriesIds)),
                        impressionDays, inProgressExclusions);

                    int added = 0;
                    foreach (RecommendedItem rec in backfill)
                    {
                        if (added >= backfillCount)
                        {
                            break;
                        }
                        if (!selectedIds.Contains(rec.ItemId))
                        {
                            recommendations.Add(rec);
                            selectedIds.Add(rec.ItemId);
                            added++;
                        }
                    }
                }

                _logger.Debug(
                    $"Recommendations for {user.Name}: {recommendations.Count} from {candidateCount} candidates ({scoredCount} scored), errors {errorSummary.Count}" +
                    (errorSummary.FirstReason != null ? "; first error: " + errorSummary.FirstReason : string.Empty));
                return new RecommendationGenerationResult(recommendations.Select(r => r.InternalId).ToList(), candidateCount, scoredCount, "personalized", false);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Error generating recommendations for " + user.Name, ex);
                // On this path the last argument of the result is true and the list is empty.
                return new RecommendationGenerationResult(new List<long>(), 0, 0, "personalized", true);
            }
            finally
            {
                // Runs on every exit path so that items and errors from this request do not carry
                // over to the next one on the same flow.
                ClearItemCache();
                _itemErrorSummary.Value = null;
            }
        }

        /// <summary>
        /// Scores a candidate against the user's profile.
        /// </summary>
        private double CalculateScore(BaseItem item, UserPreferences preferences, WeightSnapshot weights)
        {
            double score = 0;
            int unmatchedGenres = 0;

            if (item.Genres != null)
            {
                foreach (string genre in item.Genres)
                {
                    // Each matching genre adds its normalized score × GenreW / 100. A Drama (1.0)
                    // and Thriller (0.5) candidate with default weights gets 0.45 + 0.225 = 0.675.
                    if (preferences.GenreScores.TryGetValue(genre, out double genreScore))
                    {
                        score += genreScore * weights.GenreW / 100;
                    }
                    else
                    {
                        // Genres the user never watched each count toward the unmatched penalty
                        // below.
                        unmatchedGenres++;
                    }
                }
                if (unmatchedGenres > 0)
                {
                    score -= unmatchedGenres * UnwatchedGenrePenalty;
                }
            }

            List<PersonData>? people = GetPeople(item);
            if (people != null)
            {
                foreach (PersonData person in people)
                {
                    // Each person entry adds its normalized role score × role weight / 100. Guest
                    // stars score through the Actor branch because PrefetchPeople stored them as
                    // actors.
                    if (person.Type == "Actor" && preferences.ActorScores.TryGetValue(person.Name, out double actorScore))
                    {
                        score += actorScore * weights.ActorW / 100;
                    }
                    else if (person.Type == "Director" && preferences.DirectorScores.TryGetValue(person.Name, out double directorScore))
                    {
                        score += directorScore * weights.DirectorW / 100;
                    }
                    else if (person.Type == "Writer" && preferences.WriterScores.TryGetValue(person.Name, out double writerScore))
                    {
                        score += writerScore * weights.WriterW / 100;
                    }
                    else if (person.Type == "Producer" && preferences.ProducerScores.TryGetValue(person.Name, out double producerScore))
                    {
                        score += producerScore * weights.ProducerW / 100;
                    }
                }
            }

            if (item.Studios != null)
            {
                foreach (string studio in item.Studios)
                {
                    if (preferences.StudioScores.TryGetValue(studio, out double studioScore))
                    {
                        score += studioScore * weights.StudioW / 100;
                    }
                }
            }

            if (item.Tags != null)
            {
                foreach (string tag in item.Tags)
                {
                    if (!string.IsNullOrEmpty(tag) && preferences.TagScores.TryGetValue(tag, out double tagScore))
                    {
                        score += tagScore * weights.TagW / 100;
                    }
                }
            }

            // Recency boost with half-life decay, plus a bonus for recent high-rated titles
            if (item.PremiereDate.HasValue)
            {
                // Titles with a future premiere date have negative day counts and get no recency
                // boost here.
                double daysSinceRelease = (DateTime.UtcNow - item.PremiereDate.Value.UtcDateTime).TotalDays;
                if (daysSinceRelease <= RecencyDecayDays && daysSinceRelease >= 0)
                {
                    // tau = 150 / ln 2 ≈ 216.4 days, so the factor halves every 150 days. A factor
                    // of 0.5 at 150 days adds 0.1, and 0.25 at 300 days adds 0.05.
                    double tau = RecencyHalfLife / Math.Log(2);
                    double recencyFactor = Math.Exp(-daysSinceRelease / tau);
                    score += recencyFactor * RecencyWeight / 100;

                    if (daysSinceRelease <= HighRatedRecentDays)
                    {
                        // A missing community rating reads as 0 and never reaches the 7.0
                        // threshold.
                        float rating = item.CommunityRating.GetValueOrDefault();
                        if (rating >= MinHighRating)
                        {
                            // ratingBoost grows by 0.5 for every 3 rating points above 7, so 10
                            // gives 1.5. Freshness falls linearly to 0 at 365 days.
                            double ratingBoost = 1 + (rating - MinHighRating) / 3 * 0.5;
                            double freshness = 1 - daysSinceRelease / HighRatedRecentDays;
                            score += HighRatedRecentBonus * ratingBoost * freshness / 100;
                        }
                    }
                }
            }

            if (item.Genres != null)
            {
                foreach (string genre in item.Genres)
                {
                    // Each genre with 3 or more recorded abandonments subtracts 0.3. This is
                    // independent of the unmatched-genre penalty, so an abandoned genre that never
                    // entered GenreScores costs 0.8 in total.
                    if (preferences.AbandonedGenreCounts.TryGetValue(genre, out int abandonments) && abandonments >= MinAbandonmentsForPenalty)
                    {
                        score -= AbandonedGenrePenalty;
                    }
                }
            }

            // The multiplicative penalties come after all the additive parts of the score.
            if (item.CommunityRating.HasValue && item.CommunityRating.Value < LowRatingThreshold && item.CommunityRating.Value > 0)
            {
                score *= LowRatingPenaltyFactor;
            }

            // At least 5 rated watched items are needed before the candidate's official rating is
            // compared with the profile.
            if (preferences.TotalRatedWatchedItems >= MismatchedRatingMinAbsoluteCount && !string.IsNullOrEmpty(item.OfficialRating))
            {
                int ratingCount = preferences.OfficialRatingCounts.GetValueOrDefault(item.OfficialRating, 0);
                if (ratingCount > 0
                    && ratingCount < MismatchedRatingMinAbsoluteCount
                    && (double)ratingCount / preferences.TotalRatedWatchedItems < MismatchedRatingThreshold)
                {
                    score *= MismatchedRatingPenaltyFactor;
                }
            }

            return score;
        }

        private void UpdateGenreScores(BaseItem item, double weight, UserPreferences preferences)
        {
            if (item.Genres == null) return;

            foreach (string genre in item.Genres)
            {
                // New genres stop being added once 200 are tracked; known genres keep
                // accumulating.
                if (!preferences.GenreScores.ContainsKey(genre) && preferences.GenreScores.Count >= 200) continue;

                if (!preferences.GenreWatchRatios.ContainsKey(genre))
                {
                    preferences.GenreWatchRatios[genre] = 0;
                }
                preferences.GenreWatchRatios[genre] += 1;
                preferences.TotalGenreOccurrences++;

                double occurrences = preferences.GenreWatchRatios[genre];
                // The diminishing factor uses the occurrence count after this watch. The first
                // Drama title adds weight × 1/1.05 ≈ 0.95 and the tenth adds weight × 1/1.5 ≈
                // 0.67, so a heavily watched genre grows more slowly.
                double diminishing = 1.0 / (1.0 + occurrences * DiminishingReturnRate);
                if (!preferences.GenreScores.ContainsKey(genre))
                {
                    preferences.GenreScores[genre] = 0;
                }
                preferences.GenreScores[genre] += weight * diminishing;
            }
        }

        private void UpdatePeopleScores(BaseItem item, double weight, UserPreferences preferences)
        {
            List<PersonData>? people = GetPeople(item);
            if (people == null) return;

            foreach (PersonData person in people)
            {
                // Entry caps per role are 500 actors, 300 directors, 300 writers and 200
                // producers; new names beyond a full cap are ignored.
                if (person.Type == "Actor")
                {
                    AddPersonScore(preferences.ActorScores, person.Name, weight, 500);
                }
                else if (person.Type == "Director")
                {
                    AddPersonScore(preferences.DirectorScores, person.Name, weight, 300);
                }
                else if (person.Type == "Writer")
                {
                    AddPersonScore(preferences.WriterScores, person.Name, weight, 300);
                }
                else if (person.Type == "Producer")
                {
                    AddPersonScore(preferences.ProducerScores, person.Name, weight, 200);
                }
            }
        }

        private static void AddPersonScore(Dictionary<string, double> scores, string name, double weight, int maxEntries)
        {
            if (!scores.ContainsKey(name))
            {
                if (scores.Count >= maxEntries)
                {
                    return;
                }
                scores[name] = 0;
            }
            double current = scores[name];
            // Here the diminishing factor depends on the accumulated score, not on a count. At a
            // current score of 10, a further weight of 4 adds 4 / 1.5 ≈ 2.67.
            double diminishing = 1.0 / (1.0 + (current > 0 ? current : 0) * DiminishingReturnRate);
            scores[name] += weight * diminishing;
        }

        private void UpdateTagScores(BaseItem item, double weight, UserPreferences preferences)
        {
            if (item.Tags == null) return;

            foreach (string tag in item.Tags)
            {
                if (string.IsNullOrEmpty(tag)) continue;
                if (!preferences.TagScores.ContainsKey(tag))
                {
                    preferences.TagScores[tag] = 0;
                }
                // Tags have no entry cap and are diminished by their accumulated score, like
                // people.
                double current = preferences.TagScores[tag];
                double diminishing = 1.0 / (1.0 + current * DiminishingReturnRate);
                preferences.TagScores[tag] += weight * diminishing;
            }
        }

        private static void UpdateOfficialRatingScores(BaseItem item, UserPreferences preferences)
        {
            // Counts every contributing title that has an official rating, whatever its weight;
            // CalculateScore compares candidates against these tallies.
            string officialRating = item.OfficialRating;
            if (string.IsNullOrEmpty(officialRating)) return;

            if (!preferences.OfficialRatingCounts.ContainsKey(officialRating))
            {
                preferences.OfficialRatingCounts[officialRating] = 0;
            }
            preferences.OfficialRatingCounts[officialRating]++;
            preferences.TotalRatedWatchedItems++;
        }

        private void UpdateStudioScores(BaseItem item, double weight, UserPreferences preferences)
        {
            if (item.Studios == null) return;

            foreach (string studio in item.Studios)
            {
                if (!preferences.StudioScores.ContainsKey(studio))
                {
                    preferences.StudioScores[studio] = 0;
                }
                double current = preferences.StudioScores[studio];
                // Studios use the same accumulated-score diminishing factor as people and have no
                // entry cap.
                double diminishing = 1.0 / (1.0 + (current > 0 ? current : 0) * DiminishingReturnRate);
                preferences.StudioScores[studio] += weight * diminishing;
            }
        }

        /// <summary>
        /// Analyzes series from the play history: recently played series plus played
        /// favorites, weighted by season progress, completion, binge watching, favorites
        /// and ratings.
        /// </summary>
        private void AnalyzeSeriesPreferences(MediaBrowser.Controller.Entities.User user, UserPreferences preferences)
        {
            try
            {
                // Builds the play history once and stores it on the preferences, so
                // GenerateRecommendations can reuse it for in-progress exclusions.
                PlayHistory history = preferences.PlayHistory ??= BuildPlayHistory(user);

                // Takes up to 500 series, most recently played first; series whose history has no
                // last-played date are left out here.
                HashSet<long> seriesIds = history.Series
                    .Where(kvp => kvp.Value.LastPlayed.HasValue)
                    .OrderByDescending(kvp => kvp.Value.LastPlayed)
                    .Take(HistoryLimit)
                    .Select(kvp => kvp.Key)
                    .ToHashSet();

                InternalItemsQuery favoritesQuery = new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { "Series" },
                    Recursive = true,
                    User = user,
                    IsFavorite = true,
                    Limit = FavoritesLimit,
                    EnableTotalRecordCount = false
                };
                // Played favorite series outside the 500 most recent are added back; favorites
                // with no play date in the history are not.
                var favoriteSeriesIds = new HashSet<long>(_libraryManager.GetItemsResult(favoritesQuery).Items.Select(f => f.InternalId));
                foreach (long favoriteId in favoriteSeriesIds)
                {
                    if (history.Series.TryGetValue(favoriteId, out SeriesPlayHistory? favoriteHistory) && favoriteHistory.LastPlayed.HasValue)
                    {
                        seriesIds.Add(favoriteId);
                    }
                }

                if (seriesIds.Count == 0)
                {
                    return;
                }

                // Series and their seasons are fetched in batches of 500 IDs, and the seasons are
                // grouped by series ID for CalculateSeriesProgress.
                List<BaseItem> seriesItems = FetchItemsInBatches(seriesIds, ids => new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { "Series" },
                    ItemIds = ids,
                    Recursive = true,
                    User = user,
                    EnableTotalRecordCount = false
                });
                Dictionary<long, List<BaseItem>> seasonsBySeries = FetchItemsInBatches(seriesIds, ids => new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { "Season" },
                    AncestorIds = ids,
                    Recursive = true,
                    User = user,
                    EnableTotalRecordCount = false
                })
                    .GroupBy(season => season.SeriesId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                DateTime recentCutoff = DateTime.UtcNow.AddDays(-RecentDays);
                var weightedSeries = new List<(Guid id, double weight)>();

                foreach (BaseItem item in seriesItems)
                {
                    try
                    {
                        // Only series present in the play history are analyzed.
                        if (!history.Series.TryGetValue(item.InternalId, out SeriesPlayHistory? seriesHistory))
                            continue;

                        UserItemData? userData = _userDataManager.GetUserData(user, item);
                        // The series is marked watched before the rating check, so a disliked
                        // series is still excluded from candidates.
                        preferences.WatchedSeriesIds.Add(item.Id);
                        preferences.WatchedInternalIds.Add(item.InternalId);

                        if (userData != null && IsLowUserRating(userData))
                        {
                            RecordAbandonment(item, userData, preferences);
                            continue;
                        }

                        SeriesProgress progress = CalculateSeriesProgress(user, seriesHistory, seasonsBySeries.GetValueOrDefault(item.InternalId));
                        preferences.SeriesSeasonCount[item.Id] = progress.CompletedSeasons;

                        // A play count of 1 gives series the recency decay but no rewatch boost,
                        // and the result is multiplied by seasons watched. Two full seasons plus
                        // 40% of a third, last played 30 days ago, give 1.52 × 2.4 ≈ 3.65 before
                        // the completion, binge, favorite and rating multipliers.
                        double weight = CalculateRecencyWeight(seriesHistory.LastPlayed, 1, recentCutoff) * progress.SeasonsWatched;
                        if (progress.AllSeasonsCompleted)
                        {
                            weight *= 1.3;
                        }
                        if (progress.Binged)
                        {
                            weight *= 1.5;
                        }
                        if (userData?.IsFavorite == true || favoriteSeriesIds.Contains(item.InternalId))
                        {
                            weight *= FavoriteMultiplier;
                        }
                        if (userData != null && IsHighUserRating(userData))
                        {
                            weight *= HighUserRatingMultiplier;
                        }

                        // A series with no measurable season progress has a weight of 0. It adds
                        // nothing to the profile but stays in the watched sets.
                        if (weight <= 0) continue;

                        weightedSeries.Add((item.Id, weight));

                        UpdateGenreScores(item, weight, preferences);
                        UpdatePeopleScores(item, weight, preferences);
                        UpdateStudioScores(item, weight, preferences);
                        UpdateTagScores(item, weight, preferences);
                        UpdateOfficialRatingScores(item, preferences);
                    }
                    catch (Exception ex)
                    {
                        _itemErrorSummary.Value?.Add(ex);
                    }
                }

                preferences.TopWeightedSeriesIds = weightedSeries.OrderByDescending(x => x.weight).Take(5).Select(x => x.id).ToList();
                // Counts every series that reached the watched set, including disliked and
                // zero-weight ones, so any of them prevents a cold start.
                preferences.TotalSeriesWatched = preferences.WatchedSeriesIds.Count;
            }
            catch (Exception ex)
            {
                _itemErrorSummary.Value?.Add(ex);
            }
        }

        /// <summary>
        /// Computes how much of a series was watched: fully completed seasons count
        /// as one, started seasons count by their share of played episodes. Specials
        /// (season 0) are ignored. A series is binged when its completed seasons were
        /// finished within 30 days.
        /// </summary>
        private SeriesProgress CalculateSeriesProgress(MediaBrowser.Controller.Entities.User user, SeriesPlayHistory history, List<BaseItem>? seasons)
        {
            // Only seasons numbered 0 are dropped; seasons without a number are kept.
            List<BaseItem> regularSeasons = seasons?.Where(season => season.IndexNumber != 0).ToList() ?? new List<BaseItem>();

            double seasonsWatched = 0;
            int completedSeasons = 0;
            var completionDates = new List<DateTimeOffset>();

            foreach (BaseItem season in regularSeasons)
            {
                // A season with no played episode in the history adds nothing, yet still counts
                // toward the total that AllSeasonsCompleted compares against.
                if (!history.PlayedSeasons.TryGetValue(season.InternalId, out SeasonPlayHistory? seasonHistory)) continue;

                // The unplayed count comes from the user data DTO; without it, the season is
                // skipped.
                int? unplayed = _userDataManager.GetUserDataDto(season, user)?.UnplayedItemCount;
                if (!unplayed.HasValue) continue;

                if (unplayed.Value == 0)
                {
                    completedSeasons++;
                    seasonsWatched++;
                    if (seasonHistory.LastPlayed.HasValue)
                    {
                        completionDates.Add(seasonHistory.LastPlayed.Value);
                    }
                }
                else
                {
                    // A partial season counts by share, so 4 played and 6 unplayed episodes add
                    // 0.4.
                    seasonsWatched += (double)seasonHistory.PlayedEpisodes / (seasonHistory.PlayedEpisodes + unplayed.Value);
                }
            }

            bool binged = false;
            if (completionDates.Count >= 2)
            {
                double spanDays = (completionDates.Max() - completionDates.Min()).TotalDays;
                // A binge needs at least two completed seasons whose last plays span more than 0
                // and at most 30 days. Seasons finished at the same instant do not count.
                binged = spanDays > 0 && spanDays <= 30;
            }

            return new SeriesProgress(seasonsWatched, completedSeasons, regularSeasons.Count > 0 && completedSeasons == regularSeasons.Count, binged);
        }

        /// <summary>
        /// Adds a bonus to recommendations that TMDB also recommends for the user's
        /// top movies and series.
        /// </summary>
        private async Task ApplyTmdbVerificationBonus(List<RecommendedItem> recommendations, UserPreferences preferences)
        {
            if (_tmdbApiService == null)
            {
                return;
            }

            try
            {
                LucidTopGeneralUI? options = Plugin.Instance?.GetOptionsStore()?.GetLucidTopOptions();
                // Without an API key, no request is made.
                if (options == null || string.IsNullOrWhiteSpace(options.TmdbApiKey))
                {
                    return;
                }

                string apiKey = options.TmdbApiKey;
                string language = options.TmdbLanguage ?? "en";

                // Smart verification: Only check top items (high confidence)
                List<BaseItem> verificationItems = preferences.TopWeightedItemIds.Take(10).Select(GetCachedItem).Where(item => item != null).ToList()!;
                List<BaseItem> verificationSeries = preferences.TopWeightedSeriesIds.Take(5).Select(GetCachedItem).Where(item => item != null).ToList()!;
                var tmdbRecommendedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (BaseItem item in verificationItems)
                {
                    string? externalId = TmdbIdHelper.GetTmdbId(item);
                    // Seeds without a numeric TMDB ID are skipped.
                    if (string.IsNullOrEmpty(externalId) || !int.TryParse(externalId, out int tmdbId))
                        continue;

                    try
                    {
                        // Passing CancellationToken.None means the caller cannot cut these
                        // requests short.
                        List<TmdbMovie> tmdbRecommendations = await _tmdbApiService.FetchRecommendationsAsync(apiKey, tmdbId, "movie", language, 1, CancellationToken.None);
                        foreach (TmdbMovie recommendation in tmdbRecommendations)
                        {
                            // Keys carry the media type, so a movie and a series with the same
                            // TMDB number are not confused.
                            tmdbRecommendedIds.Add($"movie:{recommendation.Id}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _itemErrorSummary.Value?.Add(ex);
                    }
                }

                foreach (BaseItem item in verificationSeries)
                {
                    string? externalId = TmdbIdHelper.GetTmdbId(item);
                    if (string.IsNullOrEmpty(externalId) || !int.TryParse(externalId, out int tmdbId))
                        continue;

                    try
                    {
                        List<TmdbMovie> tmdbRecommendations = await _tmdbApiService.FetchRecommendationsAsync(apiKey, tmdbId, "tv", language, 1, CancellationToken.None);
                        foreach (TmdbMovie recommendation in tmdbRecommendations)
                        {
                            tmdbRecommendedIds.Add($"tv:{recommendation.Id}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _itemErrorSummary.Value?.Add(ex);
                    }
                }

                if (tmdbRecommendedIds.Count == 0)
                {
                    return;
                }

                // Add TMDB-verified bonus to recommendations that match TMDB's recommended list
                foreach (RecommendedItem rec in recommendations)
                {
                    BaseItem? item = GetCachedItem(rec.ItemId);
                    if (item == null) continue;

                    string? externalId = TmdbIdHelper.GetTmdbId(item);
                    if (string.IsNullOrEmpty(externalId)) continue;

                    // A runtime type named Series maps to tv and anything else maps to movie,
                    // matching the prefixes of the collected keys.
                    string tmdbMediaType = item.GetType().Name == "Series" ? "tv" : "movie";
                    string key = tmdbMediaType + ":" + externalId;
                    if (tmdbRecommendedIds.Contains(key))
                    {
                        // A match adds 0.15 (HighRatedRecentBonus / 100), a flat bonus however
                        // many seeds recommended the title.
                        rec.Score += HighRatedRecentBonus / 100;
                    }
                }
            }
            catch (Exception ex)
            {
                _itemErrorSummary.Value?.Add(ex);
            }
        }

        /// <summary>
        /// Gets all users
        /// </summary>
        public IEnumerable<MediaBrowser.Controller.Entities.User> GetAllUsers()
        {
            return _userManager.GetUsers(new UserQuery()).Items;
        }

        /// <summary>
        /// Gets the cached people for an item, loading them on a cache miss.
        /// </summary>
        private List<PersonData>? GetPeople(BaseItem item)
        {
            try
            {
                // A cached null means the item was looked up and had no people; only a true miss
                // triggers a single-item prefetch.
                if (!_peopleByItem.TryGetValue(item.InternalId, out List<PersonData>? people))
                {
                    // Items that do not support people never get a cache entry, so every call for
                    // them repeats this step, though without a library query.
                    PrefetchPeople(new[] { item });
                    _peopleByItem.TryGetValue(item.InternalId, out people);
                }
                return people;
            }
            catch (Exception ex)
            {
                _itemErrorSummary.Value?.Add(ex);
                return null;
            }
        }

        /// <summary>
        /// Loads people for the given items in batches. Guest stars count as actors;
        /// actors are capped at MaxActorsPerItem and other roles at MaxCrewPerTypePerItem.
        /// </summary>
        private void PrefetchPeople(IReadOnlyList<BaseItem> items)
        {
            // Duplicates and items that do not support people are dropped before batching.
            long[] itemIds = items.Where(i => i.SupportsPeople).Select(i => i.InternalId).Distinct().ToArray();

            for (int offset = 0; offset < itemIds.Length; offset += PeopleQueryBatchSize)
            {
                long[] batch = itemIds.Skip(offset).Take(PeopleQueryBatchSize).ToArray();
                var peopleByItem = new Dictionary<long, List<PersonData>>(batch.Length);

                List<PersonInfo> people;
                try
                {
                    // A failing batch stores null for all its items, so they count as having no
                    // people until the cache is cleared.
                    people = _libraryManager.GetItemPeople(new InternalPeopleQuery
                    {
                        ItemIds = batch,
                        PersonTypes = RecommendationPersonTypes
                    }) ?? new List<PersonInfo>();
                }
                catch (Exception ex)
                {
                    _itemErrorSummary.Value?.Add(ex);
                    people = new List<PersonInfo>();
                }

                foreach (PersonInfo person in people)
                {
                    if (string.IsNullOrEmpty(person.Name)) continue;

                    // Guest stars become actors, so they share the actor cap and feed ActorScores.
                    string type = person.Type == PersonType.GuestStar ? "Actor" : person.Type.ToString();
                    if (!peopleByItem.TryGetValue(person.ItemId, out List<PersonData>? list))
                    {
                        peopleByItem[person.ItemId] = list = new List<PersonData>();
                    }

                    int cap = type == "Actor" ? MaxActorsPerItem : MaxCrewPerTypePerItem;
                    // Caps are counted per role within one item, so the eleventh actor of a film
                    // is ignored.
                    if (list.Count(p => p.Type == type) < cap)
                    {
                        list.Add(new PersonData { Name = person.Name, Type = type });
                    }
                }

                foreach (long itemId in batch)
                {
                    // Every item in the batch gets an entry, which is null when the library
                    // returned nobody for it.
                    _peopleByItem[itemId] = peopleByItem.TryGetValue(itemId, out List<PersonData>? list) ? list : null;
                }
            }
        }

        public void ReleaseRunCaches()
        {
            // Drops the cached people of all items, so the next GetPeople call for any item
            // queries the library again.
            _peopleByItem.Clear();
        }

        /// <summary>
        /// Library views the user excluded from latest items or from their media.
        /// Returns null when there are none.
        /// </summary>
        private static HashSet<string>? GetExcludedViewIds(MediaBrowser.Controller.Entities.User user)
        {
            var configuration = user.Configuration;
            if (configuration == null)
            {
                return null;
            }

            // Both exclusion lists are merged case-insensitively. Null is returned for an empty
            // result so that callers can skip the per-item folder lookup entirely.
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (configuration.LatestItemsExcludes != null)
            {
                foreach (string id in configuration.LatestItemsExcludes)
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        excluded.Add(id);
                    }
                }
            }
            if (configuration.MyMediaExcludes != null)
            {
                foreach (string id in configuration.MyMediaExcludes)
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        excluded.Add(id);
                    }
                }
            }

            return excluded.Count > 0 ? excluded : null;
        }

        private bool IsInExcludedView(BaseItem item, HashSet<string>? excludedViewIds)
        {
            if (excludedViewIds == null || excludedViewIds.Count == 0)
            {
                return false;
            }

            try
            {
                // An item is excluded when any of its collection folders has a client ID on the
                // list. Errors leave the item included.
                Folder[] folders = _libraryManager.GetCollectionFolders(item);
                if (folders == null)
                {
                    return false;
                }

                foreach (Folder folder in folders)
                {
                    string? clientId = folder?.GetClientId();
                    if (!string.IsNullOrEmpty(clientId) && excludedViewIds.Contains(clientId))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _itemErrorSummary.Value?.Add(ex);
            }
            return false;
        }

        /// <summary>
        /// Internal IDs of started movies and series, excluded from recommendations.
        /// </summary>
        internal HashSet<long> GetStartedItemIds(MediaBrowser.Controller.Entities.User user, PlayHistory? history = null)
        {
            if (history == null)
            {
                history = BuildPlayHistory(user);
            }

            // Every series in the history counts as started, whether an episode was fully played
            // or only resumed.
            var startedIds = new HashSet<long>(history.StartedMovieIds);
            startedIds.UnionWith(history.Series.Keys);
            return startedIds;
        }

        /// <summary>
        /// Builds the user's play history: started movies, and per series the played
        /// episodes by season.
        /// </summary>
        internal PlayHistory BuildPlayHistory(MediaBrowser.Controller.Entities.User user)
        {
            var history = new PlayHistory();
            try
            {
                // Every movie with a last-played date counts as started.
                foreach ((long internalId, UserItemData _) in WalkPlayedByDate(user, "Movie"))
                {
                    history.StartedMovieIds.Add(internalId);
                }

                // Episodes are walked the same way, and their user data is kept to decide which
                // ones were fully played.
                Dictionary<long, UserItemData> episodeData = WalkPlayedByDate(user, "Episode")
                    .ToDictionary(entry => entry.InternalId, entry => entry.UserData);
                // The episodes are then loaded in batches to learn their series and parent IDs.
                foreach (BaseItem episode in FetchItemsInBatches(episodeData.Keys, ids => new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { "Episode" },
                    ItemIds = ids,
                    Recursive = true,
                    GroupByPresentationUniqueKey = false,
                    EnableTotalRecordCount = false
                }))
                {
                    if (episode.SeriesId != 0 && episodeData.TryGetValue(episode.InternalId, out UserItemData? userData))
                    {
                        SeriesPlayHistory seriesHistory = history.StartSeries(episode.SeriesId);
                        if (userData.Played)
                        {
                            // Only fully played episodes are recorded under their parent ID, which
                            // CalculateSeriesProgress matches against season internal IDs. A
                            // merely started episode still registers the series.
                            seriesHistory.RecordPlayedEpisode(episode.ParentId, userData.LastPlayedDate);
                        }
                    }
                }

                // Resumable movies and episodes, plus one played episode per series, add items
                // with progress that the date walk missed because it stops at the first item
                // without a play date.
                foreach (BaseItem movie in QueryUserItems(user, "Movie", new InternalItemsQuery { IsResumable = true }))
                {
                    history.StartedMovieIds.Add(movie.InternalId);
                }

                BaseItem[] resumableEpisodes = QueryUserItems(user, "Episode", new InternalItemsQuery { IsResumable = true });
                foreach (BaseItem episode in resumableEpisodes.Concat(QueryUserItems(user, "Episode", new InternalItemsQuery
                {
                    IsPlayed = true,
                    GroupBySeriesPresentationUniqueKey = true
                })))
                {
                    if (episode.SeriesId != 0)
                    {
                        history.StartSeries(episode.SeriesId);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure leaves the history partly filled rather than empty.
                _itemErrorSummary.Value?.Add(ex);
            }
            return history;
        }

        /// <summary>
        /// Walks the items of a type by last-played date, stopping at the first item
        /// without a play date. The page size grows when a whole page was played.
        /// </summary>
        private List<(long InternalId, UserItemData UserData)> WalkPlayedByDate(MediaBrowser.Controller.Entities.User user, string itemType)
        {
            var known = new Dictionary<long, UserItemData>();
            // Example: with 350 dated items, the first page of 200 is fully dated, so the query is
            // repeated with 800. The first 200 IDs are already known and skipped, 150 more are
            // added, and the walk stops at the first undated item, returning 350 entries.
            int pageSize = PlayDateWalkInitialLimit;

            while (true)
            {
                long[] ids = _libraryManager.GetInternalItemIds(new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { itemType },
                    Recursive = true,
                    User = user,
                    OrderBy = new[] { (ItemSortBy.DatePlayed, SortOrder.Descending) },
                    GroupByPresentationUniqueKey = false,
                    Limit = pageSize,
                    EnableTotalRecordCount = false
                }) ?? Array.Empty<long>();

                int index = 0;
                for (; index < ids.Length; index++)
                {
                    long id = ids[index];
                    // IDs already seen on an earlier, smaller page are not fetched again.
                    if (known.ContainsKey(id)) continue;

                    UserItemData? userData = _userDataManager.GetUserData(user, id);
                    if (userData == null || !userData.LastPlayedDate.HasValue)
                    {
                        // Because items are sorted by play date descending, the first item without
                        // a date marks the end of the played items.
                        break;
                    }
                    known[id] = userData;
                }

                // The walk stops when it hit an undated item or when the library returned fewer
                // IDs than requested. Only a full page of dated items goes around again, with four
                // times the page size.
                if (index < ids.Length || ids.Length < pageSize)
                {
                    // Every ID before index is in known, so the lookup cannot miss.
                    return ids.Take(index).Select(id => (id, known[id])).ToList();
                }

                pageSize *= 4;
            }
        }

        private List<BaseItem> FetchItemsInBatches(IEnumerable<long> ids, Func<long[], InternalItemsQuery> buildQuery)
        {
            var items = new List<BaseItem>();
            // Chunk splits the IDs into arrays of at most 500, and a null library result counts as
            // no items.
            foreach (long[] chunk in ids.Chunk(ItemIdBatchSize))
            {
                items.AddRange(_libraryManager.GetItemList(buildQuery(chunk)) ?? Array.Empty<BaseItem>());
            }
            return items;
        }

        /// <summary>
        /// Whether the user has started the item. For a series, any played or
        /// started episode counts.
        /// </summary>
        public bool HasUserStarted(MediaBrowser.Controller.Entities.User user, BaseItem item)
        {
            // Items other than series are judged by their own user data.
            if (!(item is MediaBrowser.Controller.Entities.TV.Series))
            {
                return HasPlaybackEvidence(_userDataManager.GetUserData(user, item));
            }

            // First checks the series' most recently played episode; if that episode shows no
            // playback, a second query looks for any played episode.
            BaseItem[] lastPlayed = _libraryManager.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = new[] { "Episode" },
                Recursive = true,
                User = user,
                AncestorIds = new[] { item.InternalId },
                OrderBy = new[] { (ItemSortBy.DatePlayed, SortOrder.Descending) },
                Limit = 1,
                EnableTotalRecordCount = false
            });
            if (lastPlayed != null && lastPlayed.Length != 0 && HasPlaybackEvidence(_userDataManager.GetUserData(user, lastPlayed[0])))
            {
                return true;
            }

            BaseItem[] played = _libraryManager.GetItemList(new InternalItemsQuery
            {
                IncludeItemTypes = new[] { "Episode" },
                Recursive = true,
                User = user,
                AncestorIds = new[] { item.InternalId },
                IsPlayed = true,
                Limit = 1,
                EnableTotalRecordCount = false
            });
            return played != null && played.Length != 0;
        }

        internal static bool HasPlaybackEvidence(UserItemData? userData)
        {
            if (userData == null)
            {
                return false;
            }
            // Any one of a played flag, a stored position, a play count or a last-played date
            // counts as playback.
            if (!userData.Played && userData.PlaybackPositionTicks <= 0 && userData.PlayCount <= 0)
            {
                return userData.LastPlayedDate.HasValue;
            }
            return true;
        }

        /// <summary>
        /// Popular unwatched titles, from the feature index when available, otherwise
        /// scored from the full catalog by global plays, rating and release recency.
        /// </summary>
        private List<RecommendedItem> GetPopularRecommendations(
            MediaBrowser.Controller.Entities.User user,
            int limit,
            string[] itemTypes,
            IReadOnlyDictionary<long, int>? globalPlayCounts,
            out int candidateCount,
            HashSet<Guid>? excludeIds = null,
            IReadOnlyDictionary<long, int>? impressionDays = null,
            IReadOnlySet<long>? inProgressExclusions = null)
        {
            candidateCount = 0;

            FeatureIndex? index = _featureIndex;
            // The index path is used when the feature index holds popular candidates.
            if (index != null && index.PopularCandidates.Count > 0)
            {
                candidateCount = index.PopularCandidates.Count;
                HashSet<string>? excludedViewIds = GetExcludedViewIds(user);
                long[] ids = index.PopularCandidates.Select(c => c.InternalId).ToArray();
                // One query narrows the popular IDs down to unplayed items of the requested types
                // that the user can see.
                BaseItem[] available = _libraryManager.GetItemList(new InternalItemsQuery
                {
                    ItemIds = ids,
                    IncludeItemTypes = itemTypes,
                    Recursive = true,
                    User = user,
                    IsPlayed = false,
                    EnableTotalRecordCount = false
                }) ?? Array.Empty<BaseItem>();

                var availableById = new Dictionary<long, BaseItem>(available.Length);
                foreach (BaseItem item in available)
                {
                    availableById[item.InternalId] = item;
                }

                int poolSize = limit * PopularRotationWindowMultiplier;
                var results = new List<RecommendedItem>();
                // Walks the candidates in popularity order, skipping excluded IDs, in-progress
                // items and excluded views, until limit × 3 are collected.
                foreach (RecommendedItem candidate in index.PopularCandidates)
                {
                    if (results.Count >= poolSize) break;
                    if (!availableById.TryGetValue(candidate.InternalId, out BaseItem? item)) continue;
                    if (excludeIds != null && excludeIds.Contains(item.Id)) continue;
                    if (inProgressExclusions != null && inProgressExclusions.Contains(candidate.InternalId)) continue;
                    if (excludedViewIds != null && IsInExcludedView(item, excludedViewIds)) continue;

                    results.Add(new RecommendedItem
                    {
                        ItemId = candidate.ItemId,
                        InternalId = candidate.InternalId,
                        Name = candidate.Name,
                        Score = candidate.Score
                    });
                }

                // If at least half of limit (minimum 1) survived, the result is impression-ranked
                // and cut to limit. With a limit of 30, 15 survivors are enough and the result may
                // be shorter than 30. Otherwise the catalog path below runs.
                if (results.Count >= Math.Max(1, limit / 2))
                {
                    ApplyImpressionRanking(results, impressionDays, limit);
                    return results.Take(limit).ToList();
                }
            }

            try
            {
                // Catalog path: every unplayed item of the requested types is scored with the same
                // popularity formula as in BuildFeatureIndex, but without the 500 cap.
                InternalItemsQuery query = new InternalItemsQuery
                {
                    IncludeItemTypes = itemTypes,
                    Recursive = true,
                    User = user,
                    IsPlayed = false,
                    EnableTotalRecordCount = false
                };
                QueryResult<BaseItem> result = _libraryManager.GetItemsResult(query);
                HashSet<string>? excludedViewIds = GetExcludedViewIds(user);

                IEnumerable<BaseItem> items = result.Items;
                if (inProgressExclusions != null && inProgressExclusions.Count > 0)
                {
                    items = items.Where(item => !inProgressExclusions.Contains(item.InternalId));
                }
                List<BaseItem> candidates = excludedViewIds == null
                    ? items.ToList()
                    : items.Where(item => !IsInExcludedView(item, excludedViewIds)).ToList();
                candidateCount = candidates.Count;

                // Missing play counts are built here across all users, which queries every user's
                // history.
                IReadOnlyDictionary<long, int> playCounts = globalPlayCounts
                    ?? BuildGlobalPlayCountCache(_userManager.GetUsers(new UserQuery()).Items.ToList());

                var options = new ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism };
                var scoredItems = new ConcurrentBag<RecommendedItem>();
                DateTime now = DateTime.UtcNow;
                Parallel.ForEach(candidates, options, item =>
                {
                    try
                    {
                        double score = 0;
                        score += Math.Min(playCounts.GetValueOrDefault(item.InternalId, 0) / 50.0, 1.0) * 40;
                        if (item.CommunityRating.HasValue)
                        {
                            score += item.CommunityRating.Value / 10.0 * 40;
                        }
                        if (item.PremiereDate.HasValue)
                        {
                            double daysSinceRelease = (now - item.PremiereDate.Value.UtcDateTime).TotalDays;
                            if (daysSinceRelease <= 180)
                            {
                                score += 20;
                            }
                            else if (daysSinceRelease <= RecencyDecayDays)
                            {
                                score += 20 * (1 - (daysSinceRelease - 180) / 550);
                            }
                        }
                        if (item.CommunityRating.HasValue && item.CommunityRating.Value < LowRatingThreshold && item.CommunityRating.Value > 0)
                        {
                            score *= LowRatingBackfillPenalty;
                        }

                        scoredItems.Add(new RecommendedItem
                        {
                            ItemId = item.Id,
                            InternalId = item.InternalId,
                            Name = item.Name,
                            Score = score
                        });
                    }
                    catch (Exception ex)
                    {
                        _itemErrorSummary.Value?.Add(ex);
                    }
                });

                List<RecommendedItem> scored = scoredItems.ToList();
                // Ranking also sorts, so the top limit items are the best after impression decay.
                ApplyImpressionRanking(scored, impressionDays, limit);
                return scored.Take(limit).ToList();
            }
            catch (Exception ex)
            {
                _itemErrorSummary.Value?.Add(ex);
                // A failure returns an empty list, leaving the caller nothing to add from this
                // path.
                return new List<RecommendedItem>();
            }
        }

        /// <summary>
        /// Selects up to <paramref name="limit"/> items while keeping each genre within
        /// its quota; multi-genre items count fractionally. Remaining slots are filled
        /// in score order.
        /// </summary>
        private List<RecommendedItem> ApplyGenreDiversity(List<RecommendedItem> recommendations, int limit, UserPreferences preferences)
        {
            // A list no longer than limit is returned as it is, without quota checks.
            if (recommendations.Count <= limit)
            {
                return recommendations;
            }

            var selected = new List<RecommendedItem>();
            var selectedIds = new HashSet<Guid>();
            var genreCounts = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> quotas = CalculateGenreQuotas(preferences, limit);

            foreach (RecommendedItem rec in recommendations)
            {
                if (selected.Count >= limit) break;

                // Genres come from the cached item, with blank genres and case-insensitive
                // duplicates removed.
                BaseItem? item = GetCachedItem(rec.ItemId);
                List<string>? genres = item?.Genres?
                    .Where(g => !string.IsNullOrWhiteSpace(g))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Items without genres are always accepted in the first pass.
                if (genres == null || genres.Count == 0)
                {
                    selected.Add(rec);
                    selectedIds.Add(rec.ItemId);
                    continue;
                }

                // Each item spreads one unit over its genres, so an Action/Comedy title adds 0.5
                // to each. The first listed genre is checked against its quota first.
                double share = 1.0 / genres.Count;
                string primaryGenre = genres[0];
                double primaryCount = genreCounts.GetValueOrDefault(primaryGenre, 0);
                int primaryQuota = quotas.GetValueOrDefault(primaryGenre, MinGenreQuota);
                // Genres missing from the quotas default to 2, and all quotas are clamped to the
                // range 2–10.
                primaryQuota = Math.Clamp(primaryQuota, MinGenreQuota, MaxGenreQuota);

                if (primaryCount + share <= primaryQuota)
                {
                    selected.Add(rec);
                    selectedIds.Add(rec.ItemId);
                    foreach (string genre in genres)
                    {
                        genreCounts[genre] = genreCounts.GetValueOrDefault(genre, 0) + share;
                    }
                    continue;
                }

                // If the primary genre is full, the quota of the second listed genre is tried. The
                // item is skipped only when both are full, or when it has just one genre.
                string? secondaryGenre = genres.Skip(1).FirstOrDefault();
                if (secondaryGenre != null)
                {
                    int secondaryQuota = quotas.GetValueOrDefault(secondaryGenre, MinGenreQuota);
                    secondaryQuota = Math.Clamp(secondaryQuota, MinGenreQuota, MaxGenreQuota);
                    if (genreCounts.GetValueOrDefault(secondaryGenre, 0) + share <= secondaryQuota)
                    {
                        selected.Add(rec);
                        selectedIds.Add(rec.ItemId);
                        foreach (string genre in genres)
                        {
                            genreCounts[genre] = genreCounts.GetValueOrDefault(genre, 0) + share;
                        }
                    }
                }
            }

            // Second pass: the remaining slots are filled in score order from the items skipped
            // above, ignoring quotas.
            if (selected.Count < limit)
            {
                foreach (RecommendedItem rec in recommendations)
                {
                    if (selected.Count >= limit) break;
                    if (!selectedIds.Contains(rec.ItemId))
                    {
                        selected.Add(rec);
                        selectedIds.Add(rec.ItemId);
                    }
                }
            }

            return selected;
        }

        /// <summary>
        /// Per-genre quotas proportional to the user's genre watch ratios, with a share
        /// of exploration slots spread across genres.
        /// </summary>
        private Dictionary<string, int> CalculateGenreQuotas(UserPreferences preferences, int limit)
        {
            var quotas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (preferences.GenreWatchRatios.Count == 0)
            {
                return quotas;
            }

            // A limit of 30 gives 4 exploration slots (30 × 0.15 = 4.5, truncated) and 26
            // exploitation slots.
            int explorationSlots = (int)(limit * ExplorationFactor);
            int exploitationSlots = limit - explorationSlots;
            foreach (KeyValuePair<string, double> genre in preferences.GenreWatchRatios)
            {
                // A genre with a share of 0.3 gets ceil(0.3 × 26) = 8 base slots.
                int baseQuota = (int)Math.Ceiling(genre.Value * exploitationSlots);
                // Exploration slots are split evenly across genres, at least 1 each. With 4 slots
                // and 2 genres each genre gets 2, which raises its quota by 2 / 2 = 1. With 3 or
                // more genres the share is 1, which adds 0 after integer division.
                int explorationShare = Math.Max(1, explorationSlots / Math.Max(1, preferences.GenreWatchRatios.Count));
                quotas[genre.Key] = baseQuota + explorationShare / 2;
            }
            return quotas;
        }

        private BaseItem? FetchItemById(Guid itemId) => _libraryManager.GetItemById(itemId);

        private BaseItem[] QueryUserItems(MediaBrowser.Controller.Entities.User user, string itemType, InternalItemsQuery query)
        {
            // Overwrites the type, recursion, user and count settings on the given query, so
            // callers supply only their filters.
            query.IncludeItemTypes = new[] { itemType };
            query.Recursive = true;
            query.User = user;
            query.EnableTotalRecordCount = false;
            return _libraryManager.GetItemList(query) ?? Array.Empty<BaseItem>();
        }

        /// <summary>
        /// Counts errors per request and keeps the first error message.
        /// </summary>
        private sealed class ErrorSummary
        {
            private int _count;
            private string? _firstReason;

            public int Count => Volatile.Read(ref _count);

            public string? FirstReason => Volatile.Read(ref _firstReason);

            public void Add(Exception ex)
            {
                // The counter is incremented atomically, and CompareExchange keeps the message of
                // whichever error arrives first, so parallel workers can report into one summary.
                Interlocked.Increment(ref _count);
                Interlocked.CompareExchange(ref _firstReason, ex.Message, null);
            }
        }

        /// <summary>
        /// Result of CalculateSeriesProgress: fractional seasons watched, fully completed seasons,
        /// whether every regular season is complete, and whether completed seasons were finished
        /// within 30 days of each other.
        /// </summary>
        private readonly record struct SeriesProgress(double SeasonsWatched, int CompletedSeasons, bool AllSeasonsCompleted, bool Binged);
    }
}
