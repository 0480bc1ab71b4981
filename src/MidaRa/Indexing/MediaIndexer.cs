/*
 * Builds and maintains a search index from library items by converting each one with
 * EmbyItemConverter, optionally rewriting titles through the plugin's TMDB title resolver, and
 * handing the results to the injected search engine. A full run pages through the whole library in
 * batches while engine persistence is suppressed, then saves to disk and commits once at the end.
 * Single-item, by-id and pre-converted paths run the engine write inside IndexOperationGate via
 * the delegate overload of ApplyRuntimeTitlesAsync, and then commit. Removal paths delete by the
 * Guid's string form and commit afterwards, or leave the commit to the caller.
 */
using MidaRa.Indexing.Models;
using MidaRa.Search;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MidaRa.Indexing;

/// <summary>
/// Apart from LastReadFailureCount, it keeps no state between calls, and every index change goes
/// through the injected search engine.
/// </summary>
public class MediaIndexer
{
    private readonly ILibraryManager _libraryManager;
    private readonly ISearchEngine _searchEngine;
    private readonly ILogger _logger;

    /// <summary>
    /// Only IndexAllAsync writes this. It is set after the batch loop has finished, so a run that
    /// throws partway leaves it at the 0 written at its start.
    /// </summary>
    public int LastReadFailureCount { get; private set; }

    public MediaIndexer(
        ILibraryManager libraryManager,
        ISearchEngine searchEngine,
        ILogger logger)
    {
        _libraryManager = libraryManager;
        _searchEngine = searchEngine;
        _logger = logger;
    }

    /// <summary>
    /// Index the entire library
    /// </summary>
    public async Task IndexAllAsync(CancellationToken cancellationToken = default, IProgress<double>? progress = null)
    {
        LastReadFailureCount = 0;   // reset per indexing run
        try
        {
            // Count all items
            var query = new InternalItemsQuery
            {
                Recursive = true,
                Limit = 0
            };

            // The Limit 0 query is used only for TotalRecordCount. That count fixes where the
            // batch loop stops, even if the library grows during the run.
            var totalCount = _libraryManager.GetItemsResult(query).TotalRecordCount;
            _logger.Debug("LucidIndexer: Starting indexing of {0} items", totalCount);

            // --- BULK-LOAD MODE: defer persistence until the end ---
            int readFailures = 0;
            string? firstFailureMessage = null;
            int indexedCount = 0;
            // This is paired with the finally below, so suppression is lifted even when a batch
            // throws or the run is cancelled.
            _searchEngine.SetPersistenceSuppressed(true);
            try
            {
                const int batchSize = 1000;

                // Paging example: with 2500 items, StartIndex goes 0, 1000, 2000. The third batch
                // returns 500, indexedCount reaches 2500 and the loop ends.
                while (indexedCount < totalCount)
                {
                    // Cancellation is checked once per batch before fetching, so a batch already
                    // being converted and indexed runs to its end.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Get batch of items
                    var itemsQuery = new InternalItemsQuery
                    {
                        Recursive = true,
                        StartIndex = indexedCount,
                        Limit = batchSize,
                    };

                    var itemsResult = _libraryManager.GetItemsResult(itemsQuery);

                    // An empty page ends the loop early if the library shrank below the counted
                    // total, which would otherwise keep requesting past the end.
                    if (itemsResult.Items.Length == 0)
                        break;

                    // Convert to MediaItems. A single item that fails to read must not fail
                    // the whole batch, so skip it, count it, and carry on.
                    var mediaItems = new List<MediaItem>();

                    foreach (var item in itemsResult.Items)
                    {
                        try
                        {
                            var mediaItem = EmbyItemConverter.ToMediaItem(item, _logger);
                            // A null from the converter is skipped quietly and is not counted as a
                            // read failure.
                            if (mediaItem != null)
                                mediaItems.Add(mediaItem);
                        }
                        catch (Exception ex)
                        {
                            readFailures++;
                            // Only the first exception message is kept, so the summary logged
                            // after the loop stays one line however many items fail.
                            firstFailureMessage ??= ex.Message;
                        }
                    }

                    // Index batch
                    await ApplyRuntimeTitlesAsync(mediaItems, cancellationToken).ConfigureAwait(false);
                    // Titles were applied to this batch just above, through the cancellation-token
                    // overload with no gate. A batch where every item was null or failed skips the
                    // engine call but still advances the offset.
                    if (mediaItems.Any())
                    {
                        await _searchEngine.IndexItemsAsync(mediaItems);
                        _logger.Debug("LucidIndexer: [Batch] Bulk Indexed {0}-{1}/{2} items ({3} new items)",
                            indexedCount, indexedCount + itemsResult.Items.Length, totalCount, mediaItems.Count);
                    }

                    // The offset advances by the number fetched rather than converted, so failed
                    // or null items are not fetched again and paging stays aligned.
                    indexedCount += itemsResult.Items.Length;

                    // Example: 2000 of 2500 reports 80. Math.Min caps the value at 100 if a page
                    // brings indexedCount past the initial total. A total of 0 never enters the
                    // loop, so there is no division by zero here.
                    progress?.Report(Math.Min(100, (indexedCount / (double)totalCount) * 100));
                }
            }
            finally
            {
                _searchEngine.SetPersistenceSuppressed(false);
            }

            // Failures are summarised once per run instead of per item.
            LastReadFailureCount = readFailures;
            if (readFailures > 0)
            {
                _logger.Warn("LucidIndexer: {0} item(s) could not be read from Emby and were skipped", readFailures);
                _logger.Debug("LucidIndexer: First read failure: {0}", firstFailureMessage);
            }

            // Cancellation is checked before the save and again between save and commit, so a
            // cancel can land after the data is saved but before the commit.
            cancellationToken.ThrowIfCancellationRequested();
            // Persist the whole bulk load once, then commit it.
            await _searchEngine.ForceSaveToDiskAsync();
            cancellationToken.ThrowIfCancellationRequested();
            await _searchEngine.CommitAsync();

            _logger.Debug("LucidIndexer: Indexing complete - {0} items indexed successfully", indexedCount);
        }
        catch (Exception ex)
        {
            _logger.ErrorException("LucidIndexer: Error during full library index", ex);
            // The exception is logged and then rethrown, so callers still see the failure,
            // including cancellation.
            throw;
        }
    }

    /// <summary>
    /// Applies runtime titles to the items, then runs the commit while the title configuration
    /// is unchanged. If it changed in between, the original titles are restored and the pass repeats.
    /// </summary>
    private async Task ApplyRuntimeTitlesAsync(List<MediaItem> items, Func<Task> commit)
    {
        // With no resolver, the commit delegate runs directly without any generation check.
        var resolver = Plugin.Instance?.TmdbTitleResolver;
        if (resolver == null)
        {
            await commit().ConfigureAwait(false);
            return;
        }

        // Each item's Name and OriginalTitle are captured by position. A retry then starts from
        // the unresolved titles instead of resolving on top of already rewritten ones, which
        // requires the list's order and count to stay the same.
        var originalValues = items.Select(x => (x.Name, x.OriginalTitle)).ToList();
        while (true)
        {
            // The generation is read before titles are applied. TryCommitTitleAsync runs the
            // commit only for this generation, and a false result sends the loop round again with
            // restored titles, with no retry limit.
            var generation = IndexOperationGate.TitleGeneration;

            // CancellationToken.None means the resolver work on this path cannot be cancelled.
            await resolver.ApplyAsync(items, CancellationToken.None, forceRefresh: false).ConfigureAwait(false);

            bool committed = await IndexOperationGate.TryCommitTitleAsync(generation, commit).ConfigureAwait(false);

            if (committed) break;

            for (int i = 0; i < items.Count; i++)
            {
                items[i].Name = originalValues[i].Name;
                items[i].OriginalTitle = originalValues[i].OriginalTitle;
            }
            _logger.Debug("TMDB: title config changed during TMDB enrichment; reapplying to {0} items", items.Count);
        }
    }

    /// <summary>
    /// This overload only rewrites titles and leaves committing to its caller. It returns at once
    /// when there is no resolver or the list is empty.
    /// </summary>
    private static async Task ApplyRuntimeTitlesAsync(List<MediaItem> items, CancellationToken cancellationToken)
    {
        var resolver = Plugin.Instance?.TmdbTitleResolver;
        if (resolver == null || items.Count == 0)
            return;

        await resolver.ApplyAsync(items, cancellationToken, forceRefresh: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Index a single item
    /// </summary>
    public async Task IndexItemAsync(Guid itemId)
    {
        try
        {
            var item = _libraryManager.GetItemById(itemId);
            // A missing item only logs and returns; nothing is removed from the index.
            if (item == null)
            {
                _logger.Debug("LucidIndexer: Item {0} not found", itemId);
                return;
            }

            var mediaItem = EmbyItemConverter.ToMediaItem(item, _logger);
            if (mediaItem != null)
            {
                // The engine write is passed as the commit delegate so it happens under the title
                // gate. CommitAsync then runs after the gate has accepted it.
                await ApplyRuntimeTitlesAsync(new List<MediaItem> { mediaItem }, () => _searchEngine.IndexItemAsync(mediaItem));
                await _searchEngine.CommitAsync();

                _logger.Debug($"LucidIndexer: Indexed item {item.Name} ({itemId})");
            }
        }
        catch (Exception ex)
        {
            _logger.ErrorException("LucidIndexer: Error indexing item", ex);
            throw;
        }
    }

    /// <summary>
    /// Index multiple items by ID
    /// </summary>
    public async Task IndexItemsByIdsAsync(IEnumerable<Guid> itemIds)
    {
        try
        {
            var mediaItems = new List<MediaItem>();
            var readFailures = 0;
            string? firstFailureMessage = null;

            // The ids are enumerated once. A lookup or conversion that throws is counted and
            // skipped, so one bad id does not stop the rest.
            foreach (var itemId in itemIds)
            {
                try
                {
                    var item = _libraryManager.GetItemById(itemId);
                    if (item == null) continue;  // not a read failure, just nothing there

                    var mediaItem = EmbyItemConverter.ToMediaItem(item, _logger);
                    if (mediaItem != null)
                        mediaItems.Add(mediaItem);
                }
                catch (Exception ex)
                {
                    readFailures++;
                    firstFailureMessage ??= ex.Message;
                }
            }

            // This path logs failures but does not update LastReadFailureCount.
            if (readFailures > 0)
            {
                _logger.Warn("LucidIndexer: {0} item(s) could not be read from Emby and were skipped", readFailures);
                _logger.Debug("LucidIndexer: First read failure: {0}", firstFailureMessage);
            }

            // When nothing was found or converted, neither the title pass nor a commit runs.
            if (mediaItems.Count > 0)
            {
                await ApplyRuntimeTitlesAsync(mediaItems, () => _searchEngine.IndexItemsAsync(mediaItems)).ConfigureAwait(false);

                await _searchEngine.CommitAsync().ConfigureAwait(false);

                _logger.Debug("LucidIndexer: Indexed {0} items from list", mediaItems.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.ErrorException("LucidIndexer: Error indexing items by IDs", ex);
            throw;
        }
    }

    /// <summary>
    /// Index pre-converted items without touching the Emby library manager.
    /// </summary>
    public async Task IndexItemsDirectAsync(IEnumerable<MediaItem> mediaItems)
    {
        try
        {
            // ToList evaluates the incoming sequence exactly once and drops nulls. An empty result
            // returns without a commit.
            var validItems = mediaItems.Where(m => m != null).ToList();
            if (validItems.Count == 0) return;

            await ApplyRuntimeTitlesAsync(validItems, () => _searchEngine.IndexItemsAsync(validItems)).ConfigureAwait(false);
            await _searchEngine.CommitAsync().ConfigureAwait(false);

            _logger.Debug("LucidIndexer: Indexed {0} items from list", validItems.Count);
        }
        catch (Exception ex)
        {
            _logger.ErrorException("LucidIndexer: Error indexing direct media items", ex);
            throw;
        }
    }

    /// <summary>
    /// Remove an item from the index
    /// </summary>
    public async Task RemoveItemAsync(Guid itemId, bool autoCommit = true)
    {
        try
        {
            // The index key is the Guid's default string form, hyphenated.
            await _searchEngine.RemoveItemAsync(itemId.ToString());

            // Passing false lets a caller remove several items and commit once.
            if (autoCommit)
            {
                await _searchEngine.CommitAsync();
            }

            _logger.Debug($"LucidIndexer: Removed item from index: {itemId}");
        }
        catch (Exception ex)
        {
            _logger.ErrorException("LucidIndexer: Error removing item", ex);
            throw;
        }
    }

    /// <summary>
    /// Remove multiple items from the index
    /// </summary>
    public async Task RemoveItemsAsync(IEnumerable<Guid> itemIds)
    {
        // Unlike the other methods there is no outer try, so an exception from CommitAsync reaches
        // the caller without being logged here.
        int removedCount = 0;
        int failureCount = 0;
        string? firstFailureMessage = null;

        foreach (var itemId in itemIds)
        {
            try
            {
                await _searchEngine.RemoveItemAsync(itemId.ToString());
                removedCount++;
            }
            catch (Exception ex)
            {
                failureCount++;
                firstFailureMessage ??= ex.Message;
            }
        }

        if (failureCount > 0)
        {
            _logger.Warn("LucidIndexer: {0} item(s) could not be removed from the index for the current title state", failureCount);
            _logger.Debug("LucidIndexer: First remove failure: {0}", firstFailureMessage);
        }

        // Example: with three ids where one removal throws, removedCount is 2 and failureCount is
        // 1, so one warning is logged and one commit runs.
        if (removedCount > 0)
        {
            await _searchEngine.CommitAsync();
            _logger.Debug("LucidIndexer: Removed {0} items from index", removedCount);
        }
    }

    /// <summary>
    /// Get indexing statistics
    /// </summary>
    public IndexStatistics GetStatistics()
    {
        // Statistics come straight from the search engine; nothing here adds to or caches them.
        return _searchEngine.GetStatistics();
    }
}
