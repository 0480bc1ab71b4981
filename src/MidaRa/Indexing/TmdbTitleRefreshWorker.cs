/*
 * Performs the paged title refresh shared by the recent-only and full-library tasks, holding
 * IndexOperationGate.Gate for the whole run. Each page of movies and series is converted to
 * MediaItem and passed to the TMDB resolver, and every item not reported as unresolved is indexed
 * into the search engine. A full run first increments the title generation and goes ahead even
 * when TMDB is off, while a recent-only run exits early in that case. Progress climbs to at most
 * 95 percent while paging and reaches 100 only after the final save.
 */
using MidaRa.Configuration.Options;
using MidaRa.Indexing.Models;
using MidaRa.Search;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MidaRa.Indexing
{
    /// <summary>
    /// Shared worker invoked by both the recent-only task and the
    /// full-library force-refresh task. Pages through the library, routes each
    /// page through TmdbTitleResolver, and persists any titles that came back
    /// resolved. Persistence is suppressed during the run and flushed once at
    /// the end to spare the disk during full-library runs.
    /// </summary>
    internal static class TmdbTitleRefreshWorker
    {
        private const int RecentReleaseDays = 30;
        private const int PageSize = 1000;

        public static async Task Run(bool recentOnly, ILogger logger, IProgress<double> progress, CancellationToken cancellationToken)
        {
            DateTime startedUtc = DateTime.UtcNow;
            var plugin = Plugin.Instance;
            ILibraryManager libraryManager = plugin?.LibraryManager;
            ISearchEngine engine = plugin?.SearchEngine;
            TmdbTitleResolver resolver = plugin?.TmdbTitleResolver;

            // If any of these services is missing, the run ends with a warning and full progress
            // instead of failing on a null reference later.
            if (plugin == null || libraryManager == null || engine == null || resolver == null)
            {
                logger.Warn("Plugin services not available");
                progress.Report(100);
                return;
            }

            var titleOpt = plugin.GetSearchTmdbOptions();
            bool tmdbEnabled = titleOpt.EnableTmdbTitles &&
                               !string.IsNullOrWhiteSpace(titleOpt.TmdbApiKey);

            // Full runs continue past this check, so they still page through the library when TMDB
            // is disabled.
            if (recentOnly && !tmdbEnabled)
            {
                logger.Info("Recent-only refresh: TMDB not enabled");
                progress.Report(100);
                return;
            }

            // Tracks whether WaitAsync actually acquired the gate, so that cancellation during the
            // wait does not release a slot that was never held.
            bool gated = false;
            try
            {
                await IndexOperationGate.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                gated = true;

                if (!recentOnly)
                {
                    await IndexOperationGate.IncrementTitleGenerationAsync(cancellationToken).ConfigureAwait(false);
                }

                // A limit of 0 fetches no items; this query is used only for TotalRecordCount,
                // which drives the progress value.
                int total = libraryManager.GetItemsResult(BuildQuery(null, 0, recentOnly)).TotalRecordCount;
                if (total == 0)
                {
                    logger.Info("No items match criteria");
                    progress.Report(100);
                    return;
                }

                int indexed = 0;
                int skipped = 0;
                int processed = 0;
                int pageStart = 0;

                // Persistence is re-enabled in the finally block below even if a page throws or
                // the run is cancelled.
                engine.SetPersistenceSuppressed(true);
                try
                {
                    while (true)
                    {
                        var page = libraryManager.GetItemsResult(BuildQuery(pageStart, PageSize, recentOnly));
                        // Paging ends at the first empty page, not when processed reaches total.
                        if (page.Items.Length == 0) break;

                        var pageMedia = new List<MediaItem>();
                        foreach (var item in page.Items)
                        {
                            var media = EmbyItemConverter.ToMediaItem(item, logger);
                            if (media != null) pageMedia.Add(media);
                        }

                        // The returned collection holds the Ids that stayed unresolved, and those
                        // items are left out of indexing.
                        var unresolved = await resolver.ApplyAsync(pageMedia, cancellationToken, true).ConfigureAwait(false);

                        var toIndex = pageMedia.Where(m => !unresolved.Contains(m.Id)).ToList();
                        if (toIndex.Count > 0)
                        {
                            await engine.IndexItemsAsync(toIndex).ConfigureAwait(false);
                        }

                        indexed += toIndex.Count;
                        // Items that failed conversion count toward processed but toward neither
                        // indexed nor skipped.
                        skipped += pageMedia.Count - toIndex.Count;
                        processed += page.Items.Length;

                        // For example, with a total of 2500, the first 1000-item page reports
                        // 1000*95/2500 = 38; Math.Min caps the value at 95 if the library grew
                        // after the count was taken.
                        progress.Report(Math.Min(95, (processed * 95.0) / total));
                        pageStart += page.Items.Length;
                        // Checked after each page, so cancellation keeps the pages already indexed
                        // but skips the final save to disk.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                finally
                {
                    engine.SetPersistenceSuppressed(false);
                }

                cancellationToken.ThrowIfCancellationRequested();

                await engine.ForceSaveToDiskAsync().ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
                var elapsed = (DateTime.UtcNow - startedUtc).TotalSeconds;
                logger.Info("Complete: {0} resolved, {1} skipped, {2:F1}s", indexed, skipped, elapsed);
                progress.Report(100);
            }
            finally
            {
                // Released on every exit path after the gate is acquired, including the early
                // return for an empty result and cancellation.
                if (gated) IndexOperationGate.Gate.Release();
            }
        }

        /// <summary>
        /// Used by both the count query and each page query; a recent-only run adds a premiere-date
        /// floor of 30 days before the current time, recomputed on each call.
        /// </summary>
        private static InternalItemsQuery BuildQuery(int? startIndex, int? limit, bool recentOnly)
        {
            return new InternalItemsQuery
            {
                IncludeItemTypes = new[] { nameof(Movie), nameof(Series) },
                Recursive = true,
                IsVirtualItem = false,
                MinPremiereDate = recentOnly
                    ? DateTimeOffset.UtcNow.AddDays(-RecentReleaseDays)
                    : null,
                StartIndex = startIndex,
                Limit = limit
            };
        }
    }
}
