/*
 * Looks up TMDB translations for indexed movies and series and overwrites their OriginalTitle with
 * the translation in the first configured language that has one. ApplyAsync walks the items, finds
 * each one's TMDB id through the library manager, and asks GetTitlesAsync for a map from language
 * to title. Maps are cached per instance for seven days, keyed by kind and id. A failed lookup is
 * not cached; it returns null, and ApplyAsync reports that item's id as unresolved. All instances
 * share one static HttpClient.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;
using MidaRa.Helpers;
using MidaRa.Indexing.Models;
using MidaRa.Services.Tmdb;

namespace MidaRa.Indexing
{
    /// <summary>
    /// Replaces the indexed original title of movies and series with their TMDB translation
    /// in the first configured language that has one.
    /// </summary>
    public class TmdbTitleResolver
    {
        /// <summary>
        /// How long a fetched title map is reused before TMDB is asked again. forceRefresh skips
        /// this check.
        /// </summary>
        private static readonly TimeSpan Cooldown = TimeSpan.FromDays(7);
        /// <summary>
        /// Static, so every resolver shares one client and its connections. A request that runs
        /// past 15 seconds throws, and GetTitlesAsync catches that as a failed lookup.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// ExtraTranslationLanguages may separate codes with commas, semicolons or any whitespace.
        /// Because empty pieces are dropped, "de, fr-CA" splits to de and fr-CA.
        /// </summary>
        private static readonly char[] LanguageSeparators = { ',', ';', ' ', '\t', '\r', '\n' };

        private readonly ILogger _logger;
        /// <summary>
        /// Keys look like "movie/123" or "tv/123". Each entry holds the title map and the UTC time
        /// it was fetched, and concurrent calls can read and replace entries without outside
        /// locking.
        /// </summary>
        private readonly ConcurrentDictionary<string, (Dictionary<string, string> Titles, DateTime FetchedUtc)> _titles = new();

        public TmdbTitleResolver(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Applies TMDB titles in place and returns the ids of the items that could not be resolved.
        /// </summary>
        public async Task<HashSet<string>> ApplyAsync(List<MediaItem> items, CancellationToken cancellationToken, bool forceRefresh)
        {
            var unresolved = new HashSet<string>();
            var plugin = Plugin.Instance;
            var options = plugin?.GetSearchTmdbOptions();
            // With the feature off or no API key, nothing is looked up and no item counts as
            // unresolved.
            if (options == null || !options.EnableTmdbTitles || string.IsNullOrWhiteSpace(options.TmdbApiKey))
            {
                return unresolved;
            }

            var languages = options.ExtraTranslationLanguages?
                .Split(LanguageSeparators, StringSplitOptions.RemoveEmptyEntries)
                .ToList() ?? new List<string>();
            // When no language is configured, English ("en") is used.
            if (languages.Count == 0)
            {
                languages.Add("en");
            }

            foreach (var item in items)
            {
                // Only items of type Movie or Series are looked up. All others are neither changed
                // nor reported as unresolved.
                if (item.Type != "Movie" && item.Type != "Series")
                {
                    continue;
                }

                // The TMDB id comes from the library item found by this record's Id. An item with
                // no TMDB id is reported as unresolved without any network call.
                var tmdbId = TmdbIdHelper.GetTmdbId(plugin!.LibraryManager?.GetItemById(Guid.Parse(item.Id)));
                var titles = string.IsNullOrWhiteSpace(tmdbId)
                    ? null
                    : await GetTitlesAsync(item.Type == "Movie" ? "movie" : "tv", tmdbId, options.TmdbApiKey, forceRefresh, cancellationToken).ConfigureAwait(false);
                // Null means the lookup failed through an HTTP error or an exception. A successful
                // lookup with no translations gives an empty map, not null, so that item is
                // neither changed nor reported.
                if (titles == null)
                {
                    unresolved.Add(item.Id);
                    continue;
                }

                // Languages are tried in configured order, and the first non-blank title wins.
                // With languages fr-CA and fr and a map holding only fr, the fr title is used. If
                // nothing matches, OriginalTitle keeps its indexed value.
                var title = languages
                    .Select(language => titles.TryGetValue(language, out var t) ? t : null)
                    .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
                if (title != null)
                {
                    item.OriginalTitle = title;
                }
            }

            return unresolved;
        }

        /// <summary>
        /// Titles keyed by "xx" and "xx-YY"; null when TMDB gives no answer.
        /// </summary>
        private async Task<Dictionary<string, string>?> GetTitlesAsync(string kind, string tmdbId, string apiKey, bool forceRefresh, CancellationToken cancellationToken)
        {
            var key = kind + "/" + tmdbId;
            // A cached map younger than seven days is returned without a request, unless
            // forceRefresh is set.
            if (!forceRefresh && _titles.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.FetchedUtc < Cooldown)
            {
                return cached.Titles;
            }

            try
            {
                // The translations endpoint for the kind ("movie" or "tv") and the id, with both
                // the id and the API key URL-escaped.
                var url = $"{TmdbEndpoints.ApiBase}/{kind}/{Uri.EscapeDataString(tmdbId)}/translations?api_key={Uri.EscapeDataString(apiKey)}";
                using var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // The throttle key includes the status code, so each code has its own
                    // ten-minute log window.
                    if (LogThrottle.ShouldLog("TmdbTitleResolver.Status." + (int)response.StatusCode, TimeSpan.FromMinutes(10)))
                    {
                        _logger.Warn("TMDB titles: {0} {1} not resolved (HTTP {2})", kind, tmdbId, (int)response.StatusCode);
                    }
                    // Failed responses are not cached, so the next call retries.
                    return null;
                }

                var body = JsonHelper.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                // Keys ignore case, so a configured "pt-br" matches TMDB's "pt-BR".
                var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (body.TryGetProperty("translations", out var translations) && translations.ValueKind == JsonValueKind.Array)
                {
                    foreach (var translation in translations.EnumerateArray())
                    {
                        // Each entry gives a language (iso_639_1), an optional region (iso_3166_1)
                        // and a data object. Its title field is "title" for movies and "name" for
                        // series.
                        var language = translation.TryGetProperty("iso_639_1", out var l) ? l.GetString() : null;
                        var region = translation.TryGetProperty("iso_3166_1", out var r) ? r.GetString() : null;
                        var title = translation.TryGetProperty("data", out var data) && data.TryGetProperty(kind == "movie" ? "title" : "name", out var t)
                            ? t.GetString()
                            : null;
                        // Entries with no language or a blank title are skipped, so a translation
                        // that covers only other fields adds nothing.
                        if (string.IsNullOrWhiteSpace(language) || string.IsNullOrWhiteSpace(title))
                        {
                            continue;
                        }

                        // TryAdd keeps the first entry for each key. If a pt/BR entry comes before
                        // a pt/PT entry, bare "pt" gets the BR title, while "pt-BR" and "pt-PT"
                        // each get their own.
                        titles.TryAdd(language, title);
                        if (!string.IsNullOrWhiteSpace(region))
                        {
                            titles.TryAdd(language + "-" + region, title);
                        }
                    }
                }

                // Successful lookups are cached even when the map is empty, so items without
                // translations are not requested again for seven days unless forced.
                _titles[key] = (titles, DateTime.UtcNow);
                return titles;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter leaves out cancellation through the caller's token, which propagates.
                // Every other failure, the client timeout included, is logged under one throttled
                // key and returns null.
                if (LogThrottle.ShouldLog("TmdbTitleResolver.Error", TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn("TMDB titles: {0} {1} not resolved ({2})", kind, tmdbId, ex.Message);
                }
                return null;
            }
        }
    }
}
