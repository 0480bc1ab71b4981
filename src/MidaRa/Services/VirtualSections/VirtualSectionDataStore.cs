/*
 * Keeps, for each section key, a list of item ids, an optional last-refresh time and a map of item
 * id to an int count of shown days, storing them in a LiteDB collection and in in-memory
 * concurrent dictionaries. The constructor opens the database, imports an older JSON file once,
 * then loads every record into memory and drops some grid keys. Reads use only memory and return
 * copies. Writes update memory, then upsert the record in a transaction under _dbLock.
 */
using LiteDB;
using MidaRa.Helpers;
using MidaRa.Models;
using MediaBrowser.Model.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MidaRa.Services.VirtualSections
{
    /// <summary>
    /// Disposable because it owns the open LiteDatabase, which must be released so the file is
    /// closed.
    /// </summary>
    public class VirtualSectionDataStore : IDisposable
    {
        public VirtualSectionDataStore(ILogger logger, string dataDir)
        {
            _dbLock = new object();
            _logger = logger;

            Directory.CreateDirectory(dataDir);

            var dbPath = Path.Combine(dataDir, $"{Constants.StoreFileNamePrefix}{Constants.StoreFileNameSuffix}");
            var connectionString = $"{Constants.ConnectionStringFilenamePrefix}{dbPath}{Constants.ConnectionStringConfigSuffix}";

            _db = new LiteDatabase(connectionString);

            _sections = _db.GetCollection<SectionRecord>(Constants.CollectionName);
            // Unique index on Id, so each section key maps to at most one record and Upsert
            // replaces rather than duplicates.
            _sections.EnsureIndex(x => x.Id, unique: true);

            // Case-insensitive keys, so "Abc" and "abc" share one cached entry.
            _cache = new ConcurrentDictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
            _lastRefreshUtc = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            _shownDays = new ConcurrentDictionary<string, Dictionary<long, int>>(StringComparer.OrdinalIgnoreCase);

            // Migration runs before RefreshCache so that imported sections are loaded into memory
            // in the same start-up.
            MigrateFromJsonIfExists(dataDir);
            RefreshCache();
        }

        private void MigrateFromJsonIfExists(string dataDir)
        {
            var jsonPath = Path.Combine(dataDir, Constants.LegacyFileName);

            try
            {
                if (!File.Exists(jsonPath))
                {
                    return;
                }

                var legacyStore = JsonHelper.Deserialize<LegacyStoreFormat>(File.ReadAllText(jsonPath));

                // A file that parses to null or has no Sections writes nothing, but execution
                // still reaches the delete below.
                if (legacyStore?.Sections != null)
                {
                    lock (_dbLock)
                    {
                        // All imported sections share one transaction, so a failure part-way
                        // leaves none of them stored.
                        _db.BeginTrans();

                        foreach (var section in legacyStore.Sections)
                        {
                            // Legacy sections with no entry in LastRefreshUtc are stored with a
                            // null refresh time.
                            DateTime? lastRefresh = null;
                            if (legacyStore.LastRefreshUtc != null &&
                                legacyStore.LastRefreshUtc.TryGetValue(section.Key, out var refresh))
                            {
                                lastRefresh = refresh;
                            }

                            // Legacy data has no shown-days map, so ShownDays keeps its empty
                            // default.
                            _sections.Upsert(new SectionRecord
                            {
                                Id = section.Key,
                                ItemIds = section.Value.ItemIds ?? new List<long>(),
                                LastRefreshUtc = lastRefresh
                            });
                        }

                        _db.Commit();
                    }
                }

                // Delete JSON after successful migration so it doesn't run again
                File.Delete(jsonPath);
                // Logs 0 when the file held no sections.
                _logger.Info($"{Constants.LogPrefix} Migrated {legacyStore?.Sections?.Count ?? 0} sections from JSON to LiteDB");
            }
            catch (Exception ex)
            {
                // Any failure, whether reading, parsing, writing or deleting, lands here. The JSON
                // file then stays on disk, so the import is tried again on the next construction
                // and Upsert overwrites earlier rows.
                lock (_dbLock)
                {
                    TryRollback();
                }
                _logger.Warn($"{Constants.LogPrefix} Failed to migrate from JSON: {ex.Message}. Will start fresh.");
            }
        }

        private void RefreshCache()
        {
            lock (_dbLock)
            {
                // Reads every record; the store only reads the database here, and later reads use
                // memory alone.
                foreach (var section in _sections.FindAll())
                {
                    // Null ItemIds become an empty list, so every cached key has a list.
                    _cache[section.Id] = section.ItemIds ?? new List<long>();

                    if (section.LastRefreshUtc.HasValue)
                    {
                        // Normalised to UTC because the DateTime read back may not be of UTC kind.
                        _lastRefreshUtc[section.Id] = section.LastRefreshUtc.Value.ToUniversalTime();
                    }

                    // Empty maps are not cached, so GetShownDays returns null for them, the same
                    // as for a missing key.
                    if (section.ShownDays != null && section.ShownDays.Count > 0)
                    {
                        _shownDays[section.Id] = new Dictionary<long, int>(section.ShownDays);
                    }
                }
            }

            // Cleanup on startup
            var gridIds = _cache.Keys
                .Where(k => k.StartsWith($"{Constants.GridPrefix}{Constants.GridKeySeparator}", StringComparison.OrdinalIgnoreCase) &&
                 k.IndexOf(Constants.GridKeySeparator, Constants.GridPrefix.Length + Constants.GridKeySeparator.Length) >= 0)
                .ToList();

            // The keys removed start with GridPrefix plus separator and contain the separator
            // again later; with prefix P and separator S, "PSaSb" is removed while "PSa" is kept.
            foreach (var orphan in gridIds)
            {
                _cache.TryRemove(orphan, out _);
                _lastRefreshUtc.TryRemove(orphan, out _);
                _shownDays.TryRemove(orphan, out _);
                // Each removal deletes from memory and then from the database in its own
                // transaction.
                DeleteSectionFromDb(orphan);
            }

            if (gridIds.Count > 0)
            {
                _logger.Info($"{Constants.LogPrefix} Startup cleanup: removed {gridIds.Count} orphaned grid entries");
            }

            // The count is taken after cleanup, so removed grid keys are not included.
            _logger.Debug($"{Constants.LogPrefix} Loaded {_cache.Count} sections from database");
        }

        private readonly ILogger _logger;
        private readonly LiteDatabase _db;
        private readonly ILiteCollection<SectionRecord> _sections;
        private readonly ConcurrentDictionary<string, List<long>> _cache;
        /// <summary>
        /// Holds only keys with a known refresh time; a key may be in _cache without being here.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _lastRefreshUtc;
        private readonly ConcurrentDictionary<string, Dictionary<long, int>> _shownDays;
        /// <summary>
        /// Serialises database transactions and the memory updates made by SetSectionData.
        /// </summary>
        private readonly object _dbLock;
        private bool _disposed;

        /// <summary>
        /// Maps legacy store key strings to section types, ignoring case.
        /// </summary>
        private static readonly Dictionary<string, VirtualSectionType> _keyToType = new Dictionary<string, VirtualSectionType>(StringComparer.OrdinalIgnoreCase)
        {
            [Constants.LegacyStoreKeys.TmdbTrendingWeekly] = VirtualSectionType.TmdbTrendingWeekly,
            [Constants.LegacyStoreKeys.TmdbTrendingDaily] = VirtualSectionType.TmdbTrendingDaily,
            [Constants.LegacyStoreKeys.TmdbPopular] = VirtualSectionType.TmdbPopular,
            [Constants.LegacyStoreKeys.TmdbTrendingAllWeekly] = VirtualSectionType.TmdbTrendingAllWeekly,
            [Constants.LegacyStoreKeys.TmdbTrendingAllDaily] = VirtualSectionType.TmdbTrendingAllDaily,
            [Constants.LegacyStoreKeys.TmdbTrendingTvWeekly] = VirtualSectionType.TmdbTrendingTvWeekly,
            [Constants.LegacyStoreKeys.TmdbTrendingTvDaily] = VirtualSectionType.TmdbTrendingTvDaily,
            [Constants.LegacyStoreKeys.TmdbPopularTv] = VirtualSectionType.TmdbPopularTv,
            [Constants.LegacyStoreKeys.TmdbTopRatedMovies] = VirtualSectionType.TmdbTopRatedMovies,
            [Constants.LegacyStoreKeys.TmdbTopRatedTv] = VirtualSectionType.TmdbTopRatedTv,
            [Constants.LegacyStoreKeys.RecentlyWatched] = VirtualSectionType.UsersRecentlyWatched,
        };

        // LiteDB document model
        private class SectionRecord
        {
            /// <summary>
            /// The section key; it is the unique value indexed in the constructor.
            /// </summary>
            public string Id { get; set; } = string.Empty;
            public List<long> ItemIds { get; set; } = new List<long>();
            public DateTime? LastRefreshUtc { get; set; }
            public Dictionary<long, int> ShownDays { get; set; } = new Dictionary<long, int>();
        }

        // Legacy JSON format for migration
        private sealed class LegacyStoreFormat
        {
            public Dictionary<string, VirtualSectionData> Sections { get; set; } = new Dictionary<string, VirtualSectionData>();
            public Dictionary<string, DateTime> LastRefreshUtc { get; set; } = new Dictionary<string, DateTime>();
        }

        public void SetSectionData(string key, List<long> itemIds)
        {
            // A null refresh time keeps the earlier one, but the null shownDays passed on clears
            // any stored shown days.
            SetSectionData(key, itemIds, null);
        }

        public void SetSectionData(string key, List<long> itemIds, DateTime? lastRefreshUtc)
        {
            SetSectionData(key, itemIds, lastRefreshUtc, null);
        }

        public void SetSectionData(string key, List<long> itemIds, DateTime? lastRefreshUtc, Dictionary<long, int>? shownDays)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                // Blank keys throw here, whereas the getters return null for them.
                throw new ArgumentException(Constants.ArgKeyError, nameof(key));
            }

            if (itemIds == null)
            {
                throw new ArgumentNullException(nameof(itemIds));
            }

            lock (_dbLock)
            {
                // Stores a copy, so later changes to the caller's list do not alter the cache.
                _cache[key] = new List<long>(itemIds);

                if (lastRefreshUtc.HasValue)
                {
                    // With no new value the earlier refresh time stays in memory.
                    _lastRefreshUtc[key] = lastRefreshUtc.Value;
                }

                if (shownDays != null)
                {
                    _shownDays[key] = new Dictionary<long, int>(shownDays);
                }
                else
                {
                    // A null map removes the entry, so the shorter overloads always drop shown
                    // days for the key.
                    _shownDays.TryRemove(key, out _);
                }

                // Memory has already changed; if the write fails, the error is only logged and
                // memory holds the new data while the database keeps the old until the next write.
                try
                {
                    _db.BeginTrans();

                    // LastRefreshUtc falls back to the cached value: set with T1, then set with no
                    // time, and the record still keeps T1. A null map is written as empty, which
                    // on reload is not cached.
                    _sections.Upsert(new SectionRecord
                    {
                        Id = key,
                        ItemIds = new List<long>(itemIds),
                        LastRefreshUtc = lastRefreshUtc ?? (_lastRefreshUtc.TryGetValue(key, out var refresh) ? refresh : (DateTime?)null),
                        ShownDays = shownDays != null ? new Dictionary<long, int>(shownDays) : new Dictionary<long, int>()
                    });

                    _db.Commit();
                }
                catch (Exception ex)
                {
                    TryRollback();
                    _logger.ErrorException($"{Constants.LogPrefix} Failed to save section data", ex);
                }
            }
        }

        /// <summary>
        /// Errors from Rollback are swallowed, for example when no transaction is open.
        /// </summary>
        private void TryRollback()
        {
            try
            {
                _db.Rollback();
            }
            catch (Exception rollbackEx)
            {
                // The doubled braces yield a literal {0}, which the logger fills with the rollback
                // message.
                _logger.Debug($"{Constants.LogPrefix} Rollback failed (may not have been in a transaction): {{0}}", rollbackEx.Message);
            }
        }

        public Dictionary<long, int>? GetShownDays(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            if (!_shownDays.TryGetValue(key, out var shownDays))
            {
                return null;
            }

            // Returns a copy, so callers cannot change the cached map.
            return new Dictionary<long, int>(shownDays);
        }

        public Dictionary<string, DateTime> GetLastRefreshUtc()
        {
            // A snapshot copy that keeps case-insensitive lookup.
            return new Dictionary<string, DateTime>(_lastRefreshUtc, StringComparer.OrdinalIgnoreCase);
        }

        public List<long>? GetSectionData(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            // Reads memory only; a key absent from the cache returns null even if the database has
            // it.
            if (!_cache.TryGetValue(key, out var itemIds))
            {
                return null;
            }

            return new List<long>(itemIds);
        }

        public List<long>? GetUserRecommendations(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return null;
            }

            // The key is UserRecommendationsPrefix followed by the normalised user id.
            return GetSectionData($"{Constants.UserRecommendationsPrefix}{SectionIdHelper.NormalizeUserId(userId)}");
        }

        public List<long>? GetTmdbSection(VirtualSectionType type)
        {
            if (type == VirtualSectionType.None)
            {
                // None has no store key, so it throws rather than returning null.
                throw new ArgumentException(Constants.ArgKeyError, nameof(type));
            }

            var key = SectionTypeMapping.ToDataStoreKey(type);

            return GetSectionData(key);
        }

        /// <summary>
        /// Memory is cleared before the lock and the database delete, so the cache is empty even if
        /// the delete fails.
        /// </summary>
        public void ClearAll()
        {
            _cache.Clear();
            _lastRefreshUtc.Clear();
            _shownDays.Clear();

            lock (_dbLock)
            {
                try
                {
                    _db.BeginTrans();
                    _sections.DeleteAll();
                    _db.Commit();
                    _logger.Info($"{Constants.LogPrefix} Cleared all section data");
                }
                catch (Exception ex)
                {
                    TryRollback();
                    _logger.ErrorException($"{Constants.LogPrefix} Failed to clear all data", ex);
                }
            }
        }

        /// <summary>
        /// Failures are logged at debug level only and not rethrown, so start-up cleanup continues.
        /// </summary>
        private void DeleteSectionFromDb(string id)
        {
            lock (_dbLock)
            {
                try
                {
                    _db.BeginTrans();
                    _sections.Delete(id);
                    _db.Commit();
                }
                catch (Exception ex)
                {
                    TryRollback();
                    _logger.Debug($"{Constants.LogPrefix} Failed to delete section: {ex.Message}");
                }
            }
        }

        public void Dispose()
        {
            // A second call does nothing, so Dispose may be called more than once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _db?.Dispose();
        }
    }
}
