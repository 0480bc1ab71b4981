using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Helpers;
using MidaRa.Patching;
using MidaRa.Search;
using MidaRa.Search.Models;
using MidaRa.Services.Seerr.Models;
using MediaBrowser.Model.Logging;

namespace MidaRa.Services.Seerr
{
    /// <summary>
    /// Service for searching the TMDB catalog via the Seerr API.
    /// </summary>
    public sealed class SeerrSearchService : IDisposable
    {
        private readonly SeerrClient _seerrClient;
        private readonly ILogger _logger;
        private readonly int _maxResults;
        private readonly bool _hideItemsWithoutPoster;
        /// <summary>
        /// True only when this instance built the client itself; Dispose releases the client only
        /// then.
        /// </summary>
        private readonly bool _ownsClient;

        /// <summary>
        /// Maximum number of paginated pages to fetch from the Seerr search endpoint.
        /// </summary>
        private const int MaxFetchPages = 3;

        /// <summary>
        /// Relevance boost added when the name starts with the query.
        /// </summary>
        private const float BoostPrefix = 3.0f;

        /// <summary>
        /// Creates a new instance of <see cref="SeerrSearchService"/>.
        /// </summary>
        /// <param name="seerrClient">The Seerr client.</param>
        /// <param name="logger">Logger instance.</param>
        /// <param name="maxResults">Maximum number of results to fetch.</param>
        /// <param name="hideItemsWithoutPoster">Whether to hide items without poster images.</param>
        public SeerrSearchService(SeerrClient seerrClient, ILogger logger, int maxResults = 10, bool hideItemsWithoutPoster = false)
        {
            // A client passed in here stays owned by the caller and is not disposed by this
            // service.
            _seerrClient = seerrClient ?? throw new ArgumentNullException(nameof(seerrClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _maxResults = maxResults;
            _hideItemsWithoutPoster = hideItemsWithoutPoster;
            _ownsClient = false;
        }

        /// <summary>
        /// Alternative constructor that creates and manages its own SeerrClient.
        /// </summary>
        /// <param name="baseUrl">The base URL of the Seerr instance.</param>
        /// <param name="email">The email for authentication.</param>
        /// <param name="password">The password for authentication.</param>
        /// <param name="apiKey">The API key.</param>
        /// <param name="logger">Logger instance.</param>
        /// <param name="maxResults">Maximum number of results to fetch.</param>
        /// <param name="hideItemsWithoutPoster">Whether to hide items without poster images.</param>
        public SeerrSearchService(
            string baseUrl,
            string email,
            string password,
            string apiKey,
            ILogger logger,
            int maxResults = 10,
            bool hideItemsWithoutPoster = false)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentException("Base URL cannot be null or empty.", nameof(baseUrl));
            }
            if (string.IsNullOrWhiteSpace(email))
            {
                throw new ArgumentException("Email cannot be null or empty.", nameof(email));
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Password cannot be null or empty.", nameof(password));
            }
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentException("API key cannot be null or empty.", nameof(apiKey));
            }

            _seerrClient = new SeerrClient(baseUrl, email, password, apiKey, logger);
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _maxResults = maxResults;
            _hideItemsWithoutPoster = hideItemsWithoutPoster;
            _ownsClient = true;
        }

        /// <summary>
        /// Searches the TMDB catalog via the Seerr API and records the hits in the cross-server index.
        /// Returns paginated results from multiple pages for richer catalog coverage.
        /// </summary>
        /// <param name="query">The search query.</param>
        /// <param name="serverId">The server ID.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>List of search results from TMDB catalog.</returns>
        public async Task<List<SearchResult>> SearchAsync(string query, string serverId, CancellationToken cancellationToken = default)
        {
            // A blank query returns an empty list without contacting Seerr.
            if (string.IsNullOrWhiteSpace(query))
            {
                return new List<SearchResult>();
            }

            _logger.Debug("[Lucid] Seerr search for: '" + query + "'");

            try
            {
                var allResults = new List<SearchResult>();
                var currentPage = 1;

                while (true)
                {
                    var response = await _seerrClient.SearchAsync(query, currentPage, cancellationToken);
                    var totalPages = response.TotalPages;

                    // An empty page ends the loop, even if TotalPages says there are more.
                    if (response.Results.Count == 0)
                    {
                        break;
                    }

                    // Person hits are dropped, and so are hits without a poster when hiding is on,
                    // so a page may add fewer items than Seerr returned.
                    var pageResults = response.Results
                        .Where(hit => hit.MediaType == "movie" || hit.MediaType == "tv")
                        .Where(hit => !_hideItemsWithoutPoster || !string.IsNullOrEmpty(hit.PosterPath))
                        .Select(hit => Normalize(hit, serverId, query));

                    // AddRange runs the lazy query, so Normalize and its cache writes happen here
                    // for every kept hit, including hits later cut by Take.
                    allResults.AddRange(pageResults);

                    // Pre-increment: after page 1 the counter is 2. With TotalPages 2, page 2 is
                    // the last one fetched, and no more than MaxFetchPages (3) requests are ever
                    // made.
                    if (++currentPage > MaxFetchPages || currentPage > totalPages)
                    {
                        break;
                    }
                }

                if (allResults.Count == 0)
                {
                    _logger.Debug("[Lucid] Seerr search returned no results.");
                    return new List<SearchResult>();
                }

                // The index receives every hit from all pages, before the list is trimmed to the
                // maximum.
                CrossServerIndex.AddOrUpdate(allResults);

                // Take keeps Seerr's order; Score does not reorder the results here.
                var results = allResults
                    .Take(_maxResults)
                    .ToList();

                _logger.Debug($"[Lucid] Returning {results.Count}/{allResults.Count} Seerr results (max {MaxFetchPages} pages)");

                ItemImagesPatcher.PrefetchPosters(results.Select(r => r.Id));

                return results;
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, yields an empty list. The warning is logged
                // at most once per 10 minutes.
                if (LogThrottle.ShouldLog("seerr_search_error", TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn("[Lucid] Seerr search failed: " + ex.Message);
                }
                return new List<SearchResult>();
            }
        }

        /// <summary>
        /// Besides building the result, this stores the poster, backdrop, media type and TMDB id in
        /// TmdbImageCache and passes the Seerr status to the tracker.
        /// </summary>
        private SearchResult Normalize(SeerrMediaResult item, string serverId, string query)
        {
            var displayName = item.GetDisplayName();
            var year = item.GetYear();

            // The TMDB id prefers mediaInfo's tmdbId and falls back to the hit id; the virtual id
            // is always built from the hit id.
            var tmdbId = (item.MediaInfo?.TmdbId ?? item.Id).ToString();
            var virtualId = VirtualIdHelper.CreateVirtualId(item.Id.ToString());

            var posterUrl = TmdbHelper.GetImageUrl(item.PosterPath);
            var backdropUrl = TmdbHelper.GetBackdropUrl(item.BackdropPath);
            TmdbImageCache.AddItem(virtualId, posterUrl);
            TmdbImageCache.AddBackdrop(virtualId, backdropUrl);
            TmdbImageCache.AddMediaType(virtualId, item.MediaType);
            TmdbImageCache.AddTmdbId(virtualId, tmdbId);

            // Runs before BuildImageTagsJson, so the tag built there can read this status back
            // from the tracker.
            if (item.MediaInfo != null)
            {
                var statusTracker = Plugin.Instance?.GetSeerrStatusTracker();
                statusTracker?.UpdateStatus(virtualId, item.MediaInfo.Status);
            }

            // Name gets the year appended, e.g. "Inception [2010]". Score ranges from 1.25 to 100:
            // exact match 100, prefix 50, substring 21.25, no match 1.25. An aspect ratio of 2/3
            // is a portrait poster.
            return new SearchResult
            {
                Id = virtualId,
                Name = year.HasValue
                    ? string.Format("{0} [{1}]", displayName, year)
                    : displayName,
                Type = MidaRa.Services.Core.SeerrStyleConstants.RequestableItemType,
                Score = RelevanceScore(query, displayName) * 100,
                ProductionYear = year,
                ServerId = serverId,
                MediaType = item.MediaType,
                PrimaryImageAspectRatio = 0.6666666666666666,
                ImageTagsJson = BuildImageTagsJson(virtualId, tmdbId),
                BackdropImageTagsJson = BuildBackdropImagesJson(tmdbId, backdropUrl),
            };
        }

        /// <summary>
        /// Calculates relevance score based on match position (prefix/substring).
        /// </summary>
        private float RelevanceScore(string query, string name)
        {
            // A blank query or name scores 0, lower even than a non-match (0.0125).
            if (string.IsNullOrWhiteSpace(query) || string.IsNullOrWhiteSpace(name))
            {
                return 0f;
            }

            var normalizedQuery = query.Trim();
            var normalizedName = name.Trim();
            var boost = 1.0f;

            if (string.Equals(normalizedName, normalizedQuery, StringComparison.OrdinalIgnoreCase))
            {
                boost += 7;
            }
            else if (normalizedName.StartsWith(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            {
                boost += BoostPrefix;
            }
            else if (normalizedName.IndexOf(normalizedQuery, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                boost += 0.7f;
            }
            else
            {
                // Assigned, not added, so a non-match scores below any kind of match.
                boost = 0.1f;
            }

            // Divides by 8 so an exact match (1 + 7) scores exactly 1.0.
            return boost / 8;
        }

        private string BuildImageTagsJson(string virtualId, string tmdbId)
        {
            var statusTracker = Plugin.Instance?.GetSeerrStatusTracker();
            // With no tracker or no record, the status falls back to Unknown.
            var status = statusTracker?.GetStatus(virtualId) ?? (int)SeerrMediaStatus.Unknown;

            // A status above Unknown is folded into the tag, e.g. "tmdb:27205_status5", so each
            // status has its own tag. Unknown gives the plain "tmdb:27205".
            var tmdbUrl = status <= (int)SeerrMediaStatus.Unknown
                ? "tmdb:" + tmdbId
                : string.Format("tmdb:{0}_status{1}", tmdbId, status);

            return JsonHelper.Serialize(new Dictionary<string, string>
            {
                { "Primary", tmdbUrl },
            });
        }

        private string? BuildBackdropImagesJson(string tmdbId, string? backdropUrl)
        {
            // Without a backdrop URL, no backdrop tag list is produced.
            if (string.IsNullOrEmpty(backdropUrl))
            {
                return null;
            }

            var tmdbUrl = "tmdb:" + tmdbId;
            return JsonHelper.Serialize(new List<string> { tmdbUrl });
        }

        /// <summary>
        /// Disposes the service and releases resources.
        /// If the service owns the SeerrClient, it will be disposed as well.
        /// </summary>
        public void Dispose()
        {
            if (_ownsClient)
            {
                _seerrClient?.Dispose();
            }
        }
    }
}
