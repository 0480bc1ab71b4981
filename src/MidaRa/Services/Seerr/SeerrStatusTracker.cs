using MidaRa.Helpers;
using MidaRa.Services.Seerr.Models;
using LiteDB;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace MidaRa.Services.Seerr
{
    /// <summary>
    /// Tracks TMDB IDs that have been sent to Seerr for tracking.
    /// Status records are kept in memory and persisted to a local database.
    /// 
    /// IMPORTANT: We use actual Seerr request status values:
    ///   1 = Unknown (not tracked)
    ///   2 = Pending Approval (requested but not approved yet)
    ///   3 = Declined (request was declined)
    ///   4 = Processing (approved, being processed)
    ///   5 = Available (fully downloaded and available)
    ///   6 = Deleted (was downloaded but deleted from Radarr/Sonarr)
    /// </summary>
    public class SeerrStatusTracker : IDisposable
    {
        private readonly ILogger _logger;
        private readonly LiteDatabase _db;
        private readonly ILiteCollection<StatusRecord> _statusRecords;
        /// <summary>
        /// The cache is read without taking the lock; _dbLock guards only the LiteDB calls.
        /// </summary>
        private readonly ConcurrentDictionary<string, SeerrItemInfo> _statusCache;
        private readonly object _dbLock = new object(); // Sync lock for LiteDB (not thread-safe)
        private bool _disposed = false;

        public SeerrStatusTracker(ILogger logger, string dataDir)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _statusCache = new ConcurrentDictionary<string, SeerrItemInfo>();

            // Ensure directory exists
            Directory.CreateDirectory(dataDir);

            // Initialize LiteDB database
            var dbPath = Path.Combine(dataDir, "seerr_status.db");
            // Shared mode lets other LiteDatabase instances, in this process or another, open the
            // same file.
            var connectionString = $"Filename={dbPath};Connection=shared";
            
            _db = new LiteDatabase(connectionString);
            _statusRecords = _db.GetCollection<StatusRecord>("statusItems");
            // Id is the record key, so Upsert replaces an existing record instead of adding a
            // second one.
            _statusRecords.EnsureIndex(x => x.Id, true);

            // Migrate from JSON if exists
            MigrateFromJson(dataDir);

            // Load into cache
            LoadCache();
        }

        /// <summary>
        /// Migrates data from old seerr_requested.json file if it exists.
        /// </summary>
        private void MigrateFromJson(string dataDir)
        {
            // This runs from the constructor before LoadCache, so records imported here are in the
            // cache from the same start.
            var filePath = Path.Combine(dataDir, "seerr_requested.json");
            try
            {
                if (!File.Exists(filePath))
                    return;

                var json = File.ReadAllText(filePath);
                // Keys become record Ids; the values supply the timestamps and status.
                var migratedItems = JsonHelper.Deserialize<Dictionary<string, SeerrItemInfo>>(json);
                
                // A null or empty result skips the import but still reaches File.Delete below, so
                // such a file is removed with nothing imported.
                if (migratedItems != null && migratedItems.Count > 0)
                {
                    lock (_dbLock)
                    {
                        // All records go in one transaction, so a failure imports none of them.
                        _db.BeginTrans();
                        foreach (var kvp in migratedItems)
                        {
                            _statusRecords.Upsert(new StatusRecord
                            {
                                Id = kvp.Key,
                                RequestedAt = kvp.Value.RequestedAt,
                                LastUpdated = kvp.Value.LastUpdated,
                                Status = kvp.Value.Status
                            });
                        }
                        _db.Commit();
                    }
                }
                
                // Delete old file (only after successful migration)
                File.Delete(filePath);
                _logger.Info($"Migrated {migratedItems?.Count ?? 0} items from legacy JSON");
            }
            catch (Exception ex)
            {
                // Ensure transaction is rolled back on any error
                lock (_dbLock)
                {
                    // On failure the file is kept, so the migration is retried on the next start;
                    // re-imported records are upserted, not duplicated.
                    SafeRollback();
                }
                _logger.Warn($"Migration from JSON failed (safe to ignore if first run): {ex.Message}");
            }
        }

        private void LoadCache()
        {
            lock (_dbLock)
            {
                foreach (var record in _statusRecords.FindAll())
                {
                    // LiteDB can return stored dates as local time. Converting them keeps the ages
                    // in Cleanup, measured against DateTime.UtcNow, consistent.
                    _statusCache[record.Id] = new SeerrItemInfo
                    {
                        ItemId = record.Id,
                        RequestedAt = record.RequestedAt.ToUniversalTime(),
                        LastUpdated = record.LastUpdated.ToUniversalTime(),
                        Status = record.Status
                    };
                }
            }
            _logger.Debug($"Loaded {_statusCache.Count} status records into cache");
        }

        /// <summary>
        /// Safe rollback that ignores errors if no transaction is active.
        /// </summary>
        private void SafeRollback()
        {
            try
            {
                // Rollback may throw when no transaction is open; that exception is only logged.
                _db.Rollback();
            }
            catch (Exception ex)
            {
                // Ignore if no transaction active
                _logger.Debug("Safe rollback exception (ignored):", new[] { ex.Message });
            }
        }

        private void Save(StatusRecord item)
        {
            // If the write fails, the cache keeps the new value while the database keeps the old
            // one, until the next load rebuilds the cache. Errors are logged at most once per 10
            // minutes.
            lock (_dbLock)
            {
                try
                {
                    _db.BeginTrans();
                    _statusRecords.Upsert(item);
                    _db.Commit();
                }
                catch (Exception ex)
                {
                    SafeRollback();
                    if (LogThrottle.ShouldLog("seerr.save_status_item", TimeSpan.FromMinutes(10)))
                    {
                        _logger.ErrorException("Error saving status to DB", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Marks a TMDB ID as requested (sent to Seerr for tracking).
        /// </summary>
        public void MarkAsRequested(string itemId, DateTime requestedAt, int status = 2)
        {
            // Overwrites any existing entry, including its RequestedAt. The default status 2 is
            // Pending Approval.
            if (string.IsNullOrEmpty(itemId))
                return;

            var item = new SeerrItemInfo
            {
                ItemId = itemId,
                RequestedAt = requestedAt,
                LastUpdated = DateTime.UtcNow,
                Status = status
            };

            // The cache is set before the database write; Save describes what a failed write
            // leaves behind.
            _statusCache[itemId] = item;
            _logger.Debug($"Marked item {itemId} as requested with status {status}");
            Save(new StatusRecord
            {
                Id = itemId,
                RequestedAt = requestedAt,
                LastUpdated = item.LastUpdated,
                Status = status
            });
        }

        /// <summary>
        /// Updates an item's status based on Seerr poller observations.
        /// Only updates if the item is already tracked (we sent it to Seerr).
        /// </summary>
        public void UpdateStatus(string itemId, int status)
        {
            if (string.IsNullOrEmpty(itemId))
                return;

            SeerrItemInfo info;
            // info is the cached instance itself, so the change is visible at once to callers that
            // got it from GetInfo.
            if (_statusCache.TryGetValue(itemId, out info))
            {
                // An unchanged status writes nothing and leaves LastUpdated alone, so Cleanup
                // measures age from the last status change.
                if (info.Status != status)
                {
                    info.Status = status;
                    info.LastUpdated = DateTime.UtcNow;
                    _statusCache[itemId] = info;
                    _logger.Debug($"Updated item {itemId} status to {status}");
                    Save(new StatusRecord
                    {
                        Id = itemId,
                        RequestedAt = info.RequestedAt,
                        LastUpdated = info.LastUpdated,
                        Status = status
                    });
                }
            }
            // Only add new items if we're explicitly marking as known (status > 1)
            else if (status > 1)
            {
                // Status 1 or lower for an untracked id never reaches this call, so a hit reported
                // as Unknown creates no record. A new record gets the current time as RequestedAt.
                MarkAsRequested(itemId, DateTime.UtcNow, status);
            }
        }

        /// <summary>
        /// Gets the tracking status of an item.
        /// </summary>
        public int GetStatus(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
                return (int)SeerrMediaStatus.Unknown;

            // An empty or untracked id reports Unknown (1), which BuildImageTagsJson turns into a
            // plain tag.
            return _statusCache.TryGetValue(itemId, out var info) ? info.Status : (int)SeerrMediaStatus.Unknown;
        }

        /// <summary>
        /// Checks if an item has been requested by users (tracked).
        /// </summary>
        public bool IsRequested(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
                return false;
            
            return _statusCache.ContainsKey(itemId);
        }

        /// <summary>
        /// Gets info about a tracked item.
        /// </summary>
        public SeerrItemInfo GetInfo(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
                return null;
            
            return _statusCache.TryGetValue(itemId, out var info) ? info : null;
        }

        /// <summary>
        /// Removes an item from tracking (e.g., if it was removed in Radarr/Sonarr).
        /// </summary>
        public void Remove(string itemId)
        {
            // The database delete runs only for ids that were in the cache.
            if (_statusCache.TryRemove(itemId, out _))
            {
                _logger.Debug($"Removed item {itemId} from tracking");
                lock (_dbLock)
                {
                    try
                    {
                        _db.BeginTrans();
                        _statusRecords.Delete(itemId);
                        _db.Commit();
                    }
                    catch (Exception ex)
                    {
                        SafeRollback();
                        _logger.ErrorException($"Error deleting status for {itemId}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Clears all tracked items (for testing/reset purposes).
        /// </summary>
        public void Clear()
        {
            // The cache is emptied first; if the database delete fails, the records come back on
            // the next load.
            _statusCache.Clear();
            lock (_dbLock)
            {
                try
                {
                    _db.BeginTrans();
                    _statusRecords.DeleteAll();
                    _db.Commit();
                }
                catch (Exception ex)
                {
                    SafeRollback();
                    _logger.ErrorException("Error clearing status collection", ex);
                }
            }
            _logger.Info("Cleared all tracked status records");
        }

        /// <summary>
        /// Gets the count of tracked items.
        /// </summary>
        public int Count => _statusCache.Count;

        /// <summary>
        /// Cleans up stale tracked items to prevent memory and storage growth.
        /// </summary>
        /// <param name="availableMaxAge">Maximum age for available items (default: 30 days)</param>
        /// <param name="deletedMaxAge">Maximum age for deleted items (default: 7 days)</param>
        /// <param name="absoluteMaxAge">Absolute maximum age for any item (default: 90 days)</param>
        /// <returns>Number of items removed</returns>
        public int Cleanup(
            TimeSpan? availableMaxAge = null,
            TimeSpan? deletedMaxAge = null,
            TimeSpan? absoluteMaxAge = null)
        {
            var availMaxAge = availableMaxAge ?? TimeSpan.FromDays(30);
            var delMaxAge = deletedMaxAge ?? TimeSpan.FromDays(7);
            var absMaxAge = absoluteMaxAge ?? TimeSpan.FromDays(90);
            var now = DateTime.UtcNow;
            var toRemove = new List<string>();

            foreach (var kvp in _statusCache)
            {
                var info = kvp.Value;
                // Age counts from LastUpdated, which is the last status change, not the request
                // time.
                var age = now - info.LastUpdated;
                // Available (5) items expire after availableMaxAge and Deleted (6) items after
                // deletedMaxAge. Every item, whatever its status, expires after absoluteMaxAge, so
                // with the defaults a Pending item lasts 90 days.
                bool shouldRemove = false;

                // Check status-specific expiration
                if (info.Status == 5 && age > availMaxAge)
                {
                    shouldRemove = true;
                }
                else if (info.Status == 6 && age > delMaxAge)
                {
                    shouldRemove = true;
                }
                // Check absolute expiration (prevents very old items from living forever)
                else if (age > absMaxAge)
                {
                    shouldRemove = true;
                }

                if (shouldRemove)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            // Remove from cache and database
            if (toRemove.Count == 0)
            {
                _logger.Debug("No stale items to remove");
                return 0;
            }

            foreach (var id in toRemove)
            {
                // Cache entries are removed first; if the database transaction fails, these
                // records return on the next load.
                _statusCache.TryRemove(id, out _);
            }

            lock (_dbLock)
            {
                try
                {
                    // All deletions share one transaction, so a failure keeps every record on
                    // disk.
                    _db.BeginTrans();
                    foreach (var id in toRemove)
                    {
                        _statusRecords.Delete(id);
                    }
                    _db.Commit();
                }
                catch (Exception ex)
                {
                    SafeRollback();
                    _logger.ErrorException("Error deleting store in cleanup", ex);
                }
            }

            _logger.Debug($"Cleanup complete: removed {toRemove.Count} stale items, {_statusCache.Count} remaining");
            return toRemove.Count;
        }


        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed)
                return;

            _disposed = true;
            _db?.Dispose();
        }

        private class StatusRecord
        {
            public string Id { get; set; } = string.Empty;
            /// <summary>
            /// The default of 2 matches MarkAsRequested's default, Pending Approval.
            /// </summary>
            public int Status { get; set; } = 2;
            public DateTime RequestedAt { get; set; }
            public DateTime LastUpdated { get; set; }
        }
    }

    /// <summary>
    /// Basic tracking info for an item.
    /// </summary>
    public class SeerrItemInfo
    {
        public string ItemId { get; set; } = string.Empty;
        public int Status { get; set; } = 2;
        public DateTime RequestedAt { get; set; }
        public DateTime LastUpdated { get; set; }
        
    }
}
