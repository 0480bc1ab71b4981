using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;
using MidaRa.Helpers;
using MidaRa.Models;

namespace MidaRa.Services.Tmdb
{
    /// <summary>
    /// TMDB v3 list, recommendation and key-check calls for LucidTop.
    /// </summary>
    public class TmdbApiService
    {
        /// <summary>
        /// One client is shared by every instance. The 15 second timeout applies to each single
        /// request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly ILogger _logger;

        public TmdbApiService(ILogger logger)
        {
            _logger = logger;
        }

        private static string PathFor(TmdbPlaylistType type) => type switch
        {
            TmdbPlaylistType.TrendingWeek => "/trending/movie/week",
            TmdbPlaylistType.TrendingDay => "/trending/movie/day",
            TmdbPlaylistType.Popular => "/movie/popular",
            TmdbPlaylistType.TopRated => "/movie/top_rated",
            TmdbPlaylistType.TrendingAllWeek => "/trending/all/week",
            TmdbPlaylistType.TrendingAllDay => "/trending/all/day",
            TmdbPlaylistType.TrendingTvWeek => "/trending/tv/week",
            TmdbPlaylistType.TrendingTvDay => "/trending/tv/day",
            TmdbPlaylistType.PopularTv => "/tv/popular",
            TmdbPlaylistType.TopRatedTv => "/tv/top_rated",
            _ => throw new ArgumentException($"Unknown playlist type: {type}")
        };

        public async Task<List<int>> FetchTmdbIdsAsync(string apiKey, TmdbPlaylistType type, int maxItems, string language, int maxPages, CancellationToken cancellationToken)
        {
            var items = await FetchTmdbItemsAsync(apiKey, type, maxItems, language, maxPages, cancellationToken).ConfigureAwait(false);
            return items.ConvertAll(i => i.Id);
        }

        // maxItems is not applied here: the caller cuts the list after matching it to the library.
        public async Task<List<TmdbMovie>> FetchTmdbItemsAsync(string apiKey, TmdbPlaylistType type, int maxItems, string language, int maxPages, CancellationToken cancellationToken)
        {
            var path = PathFor(type);
            // Only tv list and tv trending paths default to "tv". Movie and mixed /trending/all/
            // paths default to "movie". The default applies only to items that carry no media
            // type.
            var defaultType = path.StartsWith("/tv/", StringComparison.Ordinal) || path.StartsWith("/trending/tv/", StringComparison.Ordinal) ? "tv" : "movie";
            var items = new List<TmdbMovie>();
            // Entries are keyed by media type and id because a movie and a show can share a TMDB
            // id. A title repeated across pages is kept once.
            var seen = new HashSet<(string?, int)>();
            // A maxPages of zero or less still reads the first page.
            var lastPage = Math.Max(1, maxPages);

            for (var page = 1; page <= lastPage; page++)
            {
                var response = await GetListAsync(path, apiKey, language, page, cancellationToken).ConfigureAwait(false);
                // A 404 arrives here as null. A missing or empty page ends paging early.
                if (response == null || response.Results == null || response.Results.Count == 0)
                {
                    break;
                }

                foreach (var item in response.Results)
                {
                    item.MediaType = string.IsNullOrEmpty(item.MediaType) ? defaultType : item.MediaType;
                    if (seen.Add((item.MediaType, item.Id)))
                    {
                        items.Add(item);
                    }
                }

                // This narrows the bound to TMDB's page count. For example, maxPages 5 with
                // TotalPages 2 stops after page 2, and TotalPages 0 stops after page 1.
                lastPage = Math.Min(lastPage, response.TotalPages);
            }

            _logger.Debug("TMDB {0}: {1} titles read", path, items.Count);
            return items;
        }

        public async Task<List<TmdbMovie>> FetchRecommendationsAsync(string apiKey, int tmdbId, string mediaType, string language, int page, CancellationToken cancellationToken)
        {
            // mediaType becomes a path segment, so "tv" and 123 give /tv/123/recommendations. A
            // 404 yields an empty list.
            var response = await GetListAsync($"/{mediaType}/{tmdbId}/recommendations", apiKey, language, page, cancellationToken).ConfigureAwait(false);
            return response?.Results ?? new List<TmdbMovie>();
        }

        public async Task<bool> TestApiKeyAsync(string apiKey)
        {
            using var response = await Http.GetAsync($"{TmdbEndpoints.ApiBase}/authentication?api_key={Uri.EscapeDataString(apiKey)}").ConfigureAwait(false);
            // Only a 401 counts as a rejected key. Other error statuses throw, so an outage is not
            // reported as a bad key.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return false;
            }

            response.EnsureSuccessStatusCode();
            return true;
        }

        // A 404 gives null; any other failure throws.
        private async Task<TmdbMovieListResponse?> GetListAsync(string path, string apiKey, string language, int page, CancellationToken cancellationToken)
        {
            // A null language is sent as an empty language parameter.
            var url = $"{TmdbEndpoints.ApiBase}{path}?api_key={Uri.EscapeDataString(apiKey)}&language={Uri.EscapeDataString(language ?? string.Empty)}&page={page}";
            using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return JsonHelper.Deserialize<TmdbMovieListResponse>(json);
        }
    }
}
