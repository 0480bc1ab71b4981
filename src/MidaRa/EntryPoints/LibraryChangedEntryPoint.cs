using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Tasks;
using MidaRa.Indexing;
using MidaRa.Indexing.Models;
using MidaRa.Search;
using MidaRa.Services;
using MidaRa.Services.License;
using Timer = System.Timers.Timer;

namespace MidaRa.EntryPoints
{
    /// <summary>
    /// Server entry point for index synchronization
    /// </summary>
    public class LibraryChangedEntryPoint : IServerEntryPoint
    {
        private readonly ILibraryManager _libraryManager;
        private readonly ITaskManager _taskManager;
        private readonly ILogger _logger;
        private MediaIndexer _indexer;
        private readonly Timer _batchTimer;
        /// <summary>
        /// Keyed by item id, so repeated edits before a batch keep only the latest conversion.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, MediaItem> _updateDict = new ConcurrentDictionary<Guid, MediaItem>();
        /// <summary>
        /// May hold duplicate ids; the batch collapses them into a set.
        /// </summary>
        private readonly ConcurrentQueue<Guid> _removeQueue = new ConcurrentQueue<Guid>();
        private const int BatchIntervalMs = 2000;
        /// <summary>
        /// Read and written only under _batchLock.
        /// </summary>
        private bool _isProcessingBatch;
        private readonly object _batchLock = new object();
        /// <summary>
        /// Limit for each pending collection. Once it is reached, new items are dropped rather than
        /// delayed.
        /// </summary>
        private const int MaxQueueSize = 10000;
        private bool _started;
        private bool _disposed;
        private readonly object _startLock = new object();

        /// <summary>
        /// Library root paths cached at startup for filtering irrelevant change events
        /// </summary>
        private HashSet<string> _libraryRootPaths;

        /// <summary>
        /// Entry point constructor
        /// </summary>
        public LibraryChangedEntryPoint(ILibraryManager libraryManager, ITaskManager taskManager, ILogManager logManager)
        {
            _libraryManager = libraryManager;
            _taskManager = taskManager;
            _logger = logManager.GetLogger(GetType().Name);

            // The first queued change starts a 2-second window, and later changes join that batch
            // instead of extending the window.
            _batchTimer = new Timer(BatchIntervalMs);
            _batchTimer.Elapsed += OnBatchTimerElapsed;
            // The timer fires once per start and is restarted after a batch only when work
            // remains, so ticks do not overlap a running batch.
            _batchTimer.AutoReset = false;

            Plugin.Instance?.RefreshShardSchemaVersionCache();
        }

        /// <summary>
        /// Run startup
        /// </summary>
        public void Run()
        {
            var plugin = Plugin.Instance;
            if (plugin != null)
            {
                // Set library manager for resource access
                plugin.LibraryManager = _libraryManager;

                // If the license changes at runtime, re-evaluate startup.
                // TryStart is guarded, so re-invocation is safe and a no-op
                // once already started.
                if (plugin.LicenseManager != null)
                {
                    // Subscribed before the first TryStart, so a license that finishes loading
                    // during that attempt still triggers a retry.
                    plugin.LicenseManager.LicenseChanged += OnLicenseChanged;
                }
            }

            // Attempt to start. If the license hasn't finished loading yet this
            // returns early and is retried from the LicenseChanged handler.
            TryStart();
        }

        private void OnLicenseChanged(object sender, EventArgs e)
        {
            TryStart();
        }

        /// <summary>
        /// Guarded, idempotent startup. Gates index loading and live-indexing
        /// subscriptions on search being enabled and licensed.
        /// </summary>
        private void TryStart()
        {
            lock (_startLock)
            {
                // A disposed entry point never starts, even when a license change arrives late.
                if (_started || _disposed) return;

                var plugin = Plugin.Instance;
                // Both the option and the license must allow search. Otherwise _started stays
                // false and a later license change tries again.
                if (plugin?.GetGeneralOptions().EnableLucidSearch != true || !(plugin.LicenseManager?.IsSearchEnabled ?? false))
                {
                    _logger.Debug("MidaRa: Search disabled or unlicensed; skipping index load and live-index subscriptions");
                    return;
                }

                // Set under the lock before subscribing, so the handlers are attached at most
                // once.
                _started = true;

                var indexOptions = plugin.GetIndexingOptions();
                // Read only at start, so changing this option later does not attach or detach the
                // handlers.
                if (indexOptions.EnableRealtimeIndexing)
                {
                    _libraryManager.ItemUpdated += OnItemUpdated;
                    _libraryManager.ItemRemoved += OnItemRemoved;
                    _logger.Debug("MidaRa: Subscribed to library change events (realtime indexing enabled)");
                }

                Task.Run(InitializeAsync);
            }
        }

        /// <summary>
        /// Initialize index synchronization once the search engine is available
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                // Without a search engine _indexer stays null, and ProcessBatchAsync leaves the
                // queued changes in place.
                var searchEngine = Plugin.Instance?.SearchEngine;
                
                if (searchEngine != null)
                {
                    // Initialize indexer
                    _indexer = new MediaIndexer(
                        _libraryManager, 
                        searchEngine, 
                        _logger);
                    
                    // Process any events that were queued before indexer was ready
                    if (!_updateDict.IsEmpty || !_removeQueue.IsEmpty)
                    {
                        QueueBatch();
                    }

                    // Run indexing at startup if enabled
                    var indexOptions = Plugin.Instance.GetIndexingOptions();
                    if (indexOptions.EnableIndexingAtStartup)
                    {
                        // Wait a bit after startup before indexing
                        await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);

                        await PerformStartupIndexingAsync(searchEngine).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("MidaRa: Error initializing index sync: ", ex);
            }
        }

        /// <summary>
        /// Reconcile the index against the library catalog:
        /// prune index entries the server no longer knows about,
        /// and index library items the index misses.
        /// </summary>
        private async Task PerformStartupIndexingAsync(ISearchEngine searchEngine)
        {
            // Cache library root paths for filtering library change event handlers at runtime.
            try
            {
                // Cached only here, and only when startup indexing is enabled. While the cache is
                // null, IsUnderLibraryRootPath treats every path as relevant.
                var virtualFolders = _libraryManager.GetVirtualFolders();
                _libraryRootPaths = new HashSet<string>(
                    virtualFolders.SelectMany(f => f.Locations),
                    System.StringComparer.OrdinalIgnoreCase);
                _logger.Debug("MidaRa: Cached {0} library root paths for event filtering", _libraryRootPaths.Count);
            }
            catch (Exception ex)
            {
                _logger.Warn("MidaRa: Could not cache library root paths: {0}", ex.Message);
            }

            var indexedStats = searchEngine.GetStatistics();
            // An empty index skips reconciliation and queues the full scheduled sweep instead.
            if (indexedStats.DocumentCount == 0)
            {
                // Index is empty — run a full sweep so the library is indexed.
                _taskManager.QueueScheduledTask<IndexerScheduledTask>(new TaskOptions());
                _logger.Info("MidaRa: Index is empty; queued a full index sweep");
                return;
            }

            _logger.Debug("MidaRa: Startup reconciliation ({0} items currently indexed)", indexedStats.DocumentCount);

            // Held for the whole reconciliation and released in the finally below, including on
            // the early return for empty shard types.
            await IndexOperationGate.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // 1. Discover the index's actual ItemId set.
                var indexedIds = await searchEngine.GetAllIndexedIdsAsync()
                                                   .ConfigureAwait(false);
                // The index's ids are compared with library ids formatted with Fmt.Guid.
                var indexedIdSet = new HashSet<string>(indexedIds);

                // Only query types owned by an index shard.
                string[] queriedTypes = MidaRa.Search.SearchEngineManager.ShardTypes
                    .Where(MidaRa.Indexing.EmbyItemConverter.IsShardMediaType)
                    .ToArray();
                // With no shard-owned types there is nothing to compare, so nothing is removed or
                // added.
                if (queriedTypes.Length == 0)
                {
                    _logger.Debug("MidaRa: No index shards yet; skipping library catalog reconciliation");
                    return;
                }

                // Query only the types we index from the library catalog
                var query = new MediaBrowser.Controller.Entities.InternalItemsQuery
                {
                    Recursive = true,
                    IsVirtualItem = false,
                    IncludeItemTypes = queriedTypes
                };

                var queryResult = _libraryManager.GetItemsResult(query);

                var libraryIdSet = new HashSet<string>();
                var libraryInternalIdMap = new Dictionary<string, long>(queryResult.Items.Length);

                // Per-type library counts.
                var libraryCountByType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in queryResult.Items)
                {
                    var guid = item.Id.ToString(MidaRa.Compat.Fmt.Guid);
                    libraryIdSet.Add(guid);
                    libraryInternalIdMap[guid] = item.InternalId;
                    var typeName = item.GetType().Name;
                    // Keyed by runtime class name, for example "Series", and compared
                    // case-insensitively with shard names.
                    libraryCountByType[typeName] = libraryCountByType.TryGetValue(typeName, out var prev) ? prev + 1 : 1;
                }

                // Shards that hold documents for a queried type the library catalog has none of.
                var typesMissingFromCatalog = (searchEngine as MidaRa.Search.SearchEngineManager)?
                    .GetShardStatistics()
                    .Where(kv => queriedTypes.Contains(kv.Key, StringComparer.OrdinalIgnoreCase) &&
                                 kv.Value.DocumentCount > 0 &&
                                 !libraryCountByType.ContainsKey(kv.Key))
                    .Select(kv => kv.Key)
                    .ToList() ?? new List<string>();
                // Only SearchEngineManager reports per-shard statistics. Any other engine yields
                // an empty list here, which allows orphan removal.
                if (typesMissingFromCatalog.Count > 0)
                    _logger.Debug("MidaRa: Empty per-type index shards vs catalog: {0}", string.Join(", ", typesMissingFromCatalog));

                // Suppression is lifted in the finally even if adding throws. Changes are then
                // written once by ForceSaveToDiskAsync below.
                searchEngine.SetPersistenceSuppressed(true);
                bool indexChanged = false;
                int orphanRemoved = 0, addedCount = 0, orphanErrors = 0;
                string orphanFirstError = null;
                try
                {
                    // 2. Remove index entries the library no longer knows about. Skipped
                    //    when shards hold documents for types missing from the catalog.
                    var idsToRemove = typesMissingFromCatalog.Count > 0
                        ? new List<string>()
                        : indexedIdSet.Except(libraryIdSet).ToList();

                    // When any shard holds documents for a type the catalog returned none of, the
                    // removal list is empty, so a catalog that returns no items of that type
                    // cannot empty the shard.
                    if (idsToRemove.Count > 0)
                    {
                        _logger.Debug("MidaRa: Removing {0} orphan items from index", idsToRemove.Count);
                        foreach (var id in idsToRemove)
                        {
                            // One failing removal does not stop the loop. Failures are counted,
                            // and only the first message is kept.
                            try
                            {
                                await searchEngine.RemoveItemAsync(id).ConfigureAwait(false);
                                orphanRemoved++;
                            }
                            catch (Exception ex)
                            {
                                orphanErrors++;
                                if (orphanFirstError == null) orphanFirstError = ex.Message;
                            }
                        }
                        // Set even when every removal failed, so the index is still saved.
                        indexChanged = true;
                        if (orphanErrors > 0)
                        {
                            _logger.Warn("MidaRa: Orphan removal skipped {0} items", orphanErrors);
                            _logger.Debug("MidaRa: First orphan removal error: {0}", orphanFirstError);
                        }
                    }

                    // 3. Add library items missing from the index.
                    var itemsToAdd = new List<BaseItem>();
                    foreach (var item in queryResult.Items)
                    {
                        if (!indexedIdSet.Contains(item.Id.ToString(MidaRa.Compat.Fmt.Guid)))
                        {
                            itemsToAdd.Add(item);
                        }
                    }

                    if (itemsToAdd.Count > 0)
                    {
                        _logger.Debug("MidaRa: Adding {0} library items to index", itemsToAdd.Count);
                        
                        // Items are mapped and indexed 100 at a time; for example, 250 missing
                        // items go in batches of 100, 100 and 50. Items the converter returns null
                        // for are skipped and not counted.
                        int batchSize = 100;
                        
                        for (int i = 0; i < itemsToAdd.Count; i += batchSize)
                        {
                            // Map library items to MediaItem, filtering out nulls
                            var batch = itemsToAdd.Skip(i).Take(batchSize)
                                .Select(MapToMediaItem)
                                .Where(m => m != null)
                                .ToList();

                            if (batch.Any())
                            {
                                // Titles are resolved before the batch is indexed; this step is
                                // skipped when no resolver is available.
                                var tmdb = Plugin.Instance?.TmdbTitleResolver;
                                if (tmdb != null)
                                    await tmdb.ApplyAsync(batch, CancellationToken.None, false).ConfigureAwait(false);

                                await searchEngine.IndexItemsAsync(batch).ConfigureAwait(false);
                                addedCount += batch.Count;
                            }
                        }

                        if (addedCount > 0)
                        {
                            indexChanged = true;
                        }
                    }
                }
                finally
                {
                    searchEngine.SetPersistenceSuppressed(false);
                }

                // Populate any missing internal IDs
                int idsPopulated = searchEngine.SetInternalIds(libraryInternalIdMap);
                // Runs after suppression is lifted and covers every library item, not only the
                // ones just added.
                if (idsPopulated > 0)
                {
                    _logger.Debug("MidaRa: Populated {0} missing internal IDs", idsPopulated);
                }
                
                // Force save to disk if we made changes
                if (indexChanged)
                {
                    await searchEngine.ForceSaveToDiskAsync().ConfigureAwait(false);
                    _logger.Info("MidaRa: Finished reconciliation and persisted index to disk. Added: {0}, Removed: {1}",
                        addedCount, orphanRemoved);
                }
                else
                {
                    // Only internal ids changed, so only metadata is saved instead of the full
                    // index.
                    if (idsPopulated > 0)
                    {
                        await searchEngine.SaveMetadataAsync().ConfigureAwait(false);
                    }

                    // Reports the document count taken before reconciliation.
                    _logger.Info("MidaRa: Startup reconciliation complete. Index: {0}", indexedStats.DocumentCount);
                }
            }
            finally
            {
                IndexOperationGate.Gate.Release();
            }
        }

        /// <summary>
        /// Handle ItemUpdated event
        /// </summary>
        private void OnItemUpdated(object sender, ItemChangeEventArgs e)
        {
            if (e.Item == null) 
            {
                _logger.Debug("MidaRa: OnItemUpdated - received null item");
                return;
            }

            // The reasons are tested as a bit mask, so an update carrying several reasons passes
            // if any one of the three is set.
            if ((e.UpdateReason & (ItemUpdateType.MetadataEdit | ItemUpdateType.ImageUpdate | ItemUpdateType.MetadataImport)) == 0)
            {
                // Only metadata edits, image updates and metadata imports are indexed.
                return;
            }

            _logger.Debug($"MidaRa: OnItemUpdated - '{e.Item.Name}' (Id: {e.Item.Id})");

            var mediaItem = EmbyItemConverter.ToMediaItem(e.Item, _logger);
            if (mediaItem != null)
            {
                // Cap the pending queue so memory stays bounded during bulk
                // metadata operations.
                if (_updateDict.Count < MaxQueueSize || _updateDict.ContainsKey(e.Item.Id))
                {
                    // An item that is already pending is replaced even at the cap, so its newest
                    // state is kept.
                    _updateDict[e.Item.Id] = mediaItem;
                    QueueBatch();
                }
            }
        }

        /// <summary>
        /// Handle ItemRemoved event
        /// </summary>
        private void OnItemRemoved(object sender, ItemChangeEventArgs e)
        {
            if (e.Item == null)
            {
                _logger.Debug("MidaRa: OnItemRemoved - received null item");
                return;
            }

            var itemType = e.Item.GetType().Name;
            // Type and path are captured now so the background lookup does not read e.Item later.
            var capturedPath = e.Item.Path;
            _logger.Debug("MidaRa: OnItemRemoved - '{0}' ({1})", e.Item.Name, itemType);

            // The item itself is queued first. Its indexed children follow from the background
            // lookup, possibly in a later batch.
            QueueRemove(e.Item.Id);

            // Look up indexed child items by path prefix and queue their removal.
            var searchEngine = Plugin.Instance?.LoadedSearchEngine;
            // BoxSets and Seasons always cascade. A Series cascades only under a cached library
            // root, or always while no roots are cached.
            if (!string.IsNullOrEmpty(capturedPath) && searchEngine != null &&
                (itemType == "BoxSet" || itemType == "Season" ||
                 (itemType == "Series" && IsUnderLibraryRootPath(capturedPath))))
            {
                // Fire-and-forget: resolve indexed ids under the removed path, then
                // queue their removal through the batched remove path.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Child ids come back as strings, and values that are not GUIDs are
                        // skipped.
                        var childIds = await searchEngine.GetItemIdsByPathPrefixAsync(capturedPath);
                        foreach (var idStr in childIds)
                        {
                            if (Guid.TryParse(idStr, out var id))
                            {
                                QueueRemove(id);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (MidaRa.Helpers.LogThrottle.ShouldLog("LibraryChangedEntryPoint.CascadeChildRemove", TimeSpan.FromMinutes(10)))
                        {
                            _logger.ErrorException("MidaRa: Error removing child documents: ", ex);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Check whether a path lives under one of the cached library roots.
        /// </summary>
        private bool IsUnderLibraryRootPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var roots = _libraryRootPaths;
            if (roots == null || roots.Count == 0) return true; // no cache yet → assume relevant
            foreach (var root in roots)
            {
                // Case-insensitive prefix comparison on the raw path string.
                if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Queue item for removal (capped to bound memory during bulk deletes)
        /// </summary>
        private void QueueRemove(Guid itemId)
        {
            // Once 10000 removals are pending, further ones are dropped; those entries stay in the
            // index until a later reconciliation removes them as orphans.
            if (_removeQueue.Count < MaxQueueSize)
            {
                _removeQueue.Enqueue(itemId);
                QueueBatch();
            }
        }

        /// <summary>
        /// Queue batch update with delay
        /// </summary>
        private void QueueBatch()
        {
            lock (_batchLock)
            {
                // Does nothing while the timer is running or a batch is in progress; the batch's
                // finally restarts the timer if items arrived in the meantime.
                if (!_batchTimer.Enabled && !_isProcessingBatch)
                {
                    _batchTimer.Start();
                }
            }
        }

        /// <summary>
        /// Handle batch timer elapsed
        /// </summary>
        private void OnBatchTimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (_batchLock)
            {
                // Stops a second tick from starting a batch while one is still running.
                if (_isProcessingBatch) 
                    return;
                _isProcessingBatch = true;
            }

            Task.Run(async () =>
            {
                try
                {
                    await ProcessBatchAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("MidaRa: Error processing batch: ", ex);
                }
                finally
                {
                    lock (_batchLock)
                    {
                        _isProcessingBatch = false;
                        // After Dispose the timer is not restarted.
                        if (!_disposed)
                        {
                            if (!_updateDict.IsEmpty || !_removeQueue.IsEmpty)
                            {
                                _batchTimer.Start();
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Process batch of updates and removals
        /// </summary>
        private async Task ProcessBatchAsync()
        {
            // Without an indexer the queues are left intact for a later batch.
            if (_indexer == null) return;

            // Drain queue safely
            var itemsToUpdateSnapshot = _updateDict.ToArray();
            var itemsToUpdate = new Dictionary<Guid, MediaItem>(itemsToUpdateSnapshot.Length);
            
            foreach (var kvp in itemsToUpdateSnapshot)
            {
                // Removing by pair succeeds only if the entry still holds the snapshotted value.
                // An item updated after the snapshot therefore stays queued for the next batch
                // instead of being lost.
                if (_updateDict.TryRemove(kvp))
                {
                    itemsToUpdate[kvp.Key] = kvp.Value;
                }
            }
            
            var itemsToRemove = new HashSet<Guid>();
            // Duplicate removals collapse into one.
            while (_removeQueue.TryDequeue(out Guid id))
            {
                itemsToRemove.Add(id);
            }

            // Remove deleted items
            if (itemsToRemove.Count > 0)
            {
                _logger.Debug("MidaRa: Processing {0} deletes", itemsToRemove.Count);
                // Deletes run before updates. A failure is logged, the removed ids are not
                // requeued, and updates still run.
                try
                {
                    await _indexer.RemoveItemsAsync(itemsToRemove).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("MidaRa: Error processing deletes: ", ex);
                }
            }

            // Update changed items
            if (itemsToUpdate.Count > 0)
            {
                // Remove any deleted items from the update queue
                foreach (var id in itemsToRemove)
                {
                    // A removal in the same batch takes precedence over a pending update for that
                    // id.
                    itemsToUpdate.Remove(id);
                }

                if (itemsToUpdate.Count > 0)
                {
                    _logger.Debug("MidaRa: Processing {0} updates", itemsToUpdate.Count);
                    try
                    {
                        await _indexer.IndexItemsDirectAsync(itemsToUpdate.Values).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException("MidaRa: Error processing batch: ", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            lock (_startLock)
            {
                // Setting _disposed under _startLock stops a concurrent TryStart from subscribing
                // after the handlers below are detached; later calls return here.
                if (_disposed) return;
                _disposed = true;
            }

            _batchTimer?.Stop();
            _batchTimer?.Dispose();

            if (_libraryManager != null)
            {
                _libraryManager.ItemUpdated -= OnItemUpdated;
                _libraryManager.ItemRemoved -= OnItemRemoved;
            }

            // Detach from the license manager so we don't keep this object
            // alive past plugin disposal.
            var licenseManager = Plugin.Instance?.LicenseManager;
            if (licenseManager != null)
            {
                licenseManager.LicenseChanged -= OnLicenseChanged;
            }

            _indexer = null;
            Plugin.Instance?.OnLibraryChangedEntryPointDisposed();
        }

        /// <summary>
        /// Convert Emby item to MediaItem. Delegates to the shared converter
        /// so live-index syncs and startup reconcile produce identical metadata.
        /// </summary>
        private MediaItem MapToMediaItem(BaseItem item)
        {
            return MidaRa.Indexing.EmbyItemConverter.ToMediaItem(item, _logger);
        }
    }
}
