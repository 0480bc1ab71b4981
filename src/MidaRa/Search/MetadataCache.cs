using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using MidaRa.Indexing.Models;
using MediaBrowser.Model.Logging;
using MidaRa.Helpers;
using MidaRa.Services.Search.Models;
using MidaRa.Resources;

namespace MidaRa.Search;

/// <summary>
/// Item metadata keyed by item id, with a sorted path index and a normalized-name index kept in
/// step with it. Public members take _lock; the private index helpers assume the caller already
/// holds the write lock.
/// </summary>
class MetadataCache
{
    private readonly ILogger _logger;

    /// <summary>
    /// Written negated as the file header, so -4; LoadFromDisk accepts -4 and -3, and only version
    /// 4 records carry the Int64 InternalId.
    /// </summary>
    private const int MetadataFormatVersion = 4; // Version 4: includes InternalId
    private const int PreviousMetadataFormatVersion = 3; // Version 3: without InternalId
    
    private readonly Dictionary<string, SourceContentDto> _metadata = [];
    /// <summary>
    /// Maps one normalized path to one id; a second item with the same normalized path replaces the
    /// first entry.
    /// </summary>
    private readonly SortedDictionary<string, string> _pathIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys compare ordinally and case-sensitively; each set lists every id whose name or original
    /// title normalizes to that key.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _normalizedNameIndex = []; // Maps normalized name to item IDs
    /// <summary>
    /// NoRecursion: a method holding the lock must not call another public member of this class.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.NoRecursion);
    
    public MetadataCache(ILogger logger)
    {
        _logger = logger;
    }

    #region Query Operations

    /// <summary>
    /// Gets the current number of cached metadata records.
    /// </summary>
    public int Count
    {
        get
        {
            _lock.EnterReadLock();
            try
            {
                return _metadata.Count;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }
    }

    #endregion

    #region Add/Update Operations

    /// <summary>
    /// Adds or updates a metadata record in the cache.
    /// </summary>
    public void AddOrUpdate(MediaItem item)
    {
        // Normalization runs before the write lock is taken, keeping the locked section short.
        var normalizedName = TextHelper.Normalize(item.Name);
        var normalizedOriginalTitle = TextHelper.Normalize(item.OriginalTitle);
        // Type is interned because many records share the same few type strings.
        var record = new SearchableContentDto
        {
            Type = string.Intern(item.Type),
            Path = item.Path,
            InternalId = item.InternalId,
            Name = item.Name,
            OriginalTitle = item.OriginalTitle,
            NormalizedName = normalizedName,
            NormalizedOriginalTitle = normalizedOriginalTitle
        };

        _lock.EnterWriteLock();
        try
        {
            // Remove old path/name index if updating
            if (_metadata.TryGetValue(item.Id, out var oldRecord))
            {
                // The old path and name keys are removed first so a renamed or moved item no
                // longer resolves under its previous values.
                if (!string.IsNullOrEmpty(oldRecord.Path))
                {
                    var oldNormalized = TextHelper.NormalizePath(oldRecord.Path);
                    _pathIndex.Remove(oldNormalized);
                }
                // Remove from normalized name indexes
                if (oldRecord is SearchableContentDto oldMetaRecord)
                {
                    // Uses the normalized values stored on the old record; these must equal what
                    // was added for the removal to find them.
                    RemoveFromNameIndex(item.Id, oldMetaRecord.NormalizedName, oldMetaRecord.NormalizedOriginalTitle);
                }
            }

            // Add/update record
            _metadata[item.Id] = record;

            // Update path index
            if (!string.IsNullOrEmpty(item.Path))
            {
                var normalizedPath = TextHelper.NormalizePath(item.Path);
                _pathIndex[normalizedPath] = item.Id;
            }

            // Update normalized name indexes (index both name and originalTitle)
            AddToNameIndex(item.Id, normalizedName, normalizedOriginalTitle);
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    #endregion

    #region Remove Operations

    /// <summary>
    /// Removes a metadata record from the cache.
    /// </summary>
    public void RemoveMetadata(string itemId)
    {
        _lock.EnterWriteLock();
        try
        {
            // An unknown id is a no-op.
            if (_metadata.TryGetValue(itemId, out var record))
            {
                // Remove path index
                if (!string.IsNullOrEmpty(record.Path))
                {
                    var normalizedPath = TextHelper.NormalizePath(record.Path);
                    _pathIndex.Remove(normalizedPath);
                }

                // Remove from normalized name indexes
                if (record is SearchableContentDto metaRecord)
                {
                    RemoveFromNameIndex(itemId, metaRecord.NormalizedName, metaRecord.NormalizedOriginalTitle);
                }

                // Remove record
                _metadata.Remove(itemId);
            }
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    #endregion

    #region All Items

    /// <summary>
    /// Gets all metadata records as a snapshot.
    /// </summary>
    public KeyValuePair<string, SourceContentDto>[] GetAll()
    {
        _lock.EnterReadLock();
        try
        {
            // Copies the entries into a new array; the record objects themselves are shared, not
            // copied.
            return _metadata.ToArray();
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    #endregion

    #region Batch Operations

    /// <summary>
    /// Gets metadata records by batch for given item IDs.
    /// </summary>
    public Dictionary<string, SourceContentDto> GetBatch(IReadOnlyList<string> itemIds)
    {
        // Ids not in the cache are simply absent from the result.
        Dictionary<string, SourceContentDto> results = new(itemIds.Count);

        _lock.EnterReadLock();
        try
        {
            foreach (var id in itemIds)
            {
                if (_metadata.TryGetValue(id, out var record))
                {
                    results[id] = record;
                }
            }
        }
        finally
        {
            _lock.ExitReadLock();
        }

        return results;
    }

    #endregion

    /// <summary>
    /// Gets all items with matching normalized name from the index (O(1) lookup).
    /// Queries against both name and originalTitle indexes.
    /// </summary>
    public List<(string ItemId, SourceContentDto Record)>? GetByNormalizedName(string normalizedName, ICollection<string> excludeIds)
    {
        // Null means no key matched; an empty list means every match was excluded.
        List<(string ItemId, SourceContentDto Record)>? results = null;

        _lock.EnterReadLock();
        try
        {
            // Get candidate IDs from normalized name index
            if (_normalizedNameIndex.TryGetValue(normalizedName, out var itemIds))
            {
                results = [];
                foreach (var itemId in itemIds)
                {
                    // Exclude self
                    if (excludeIds.Contains(itemId))
                    {
                        continue;
                    }

                    if (_metadata.TryGetValue(itemId, out var record))
                    {
                        results.Add((itemId, record));
                    }
                }
            }
        }
        finally
        {
            _lock.ExitReadLock();
        }

        return results;
    }

    /// <summary>
    /// Gets all cached item IDs as a snapshot.
    /// </summary>
    public List<string> GetAllItemIds()
    {
        _lock.EnterReadLock();
        try
        {
            return _metadata.Keys.ToList();
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    #region Persistence

    /// <summary>
    /// Gets all item IDs whose path is within the given directory (indexed, case-insensitive).
    /// Returns lightweight string IDs without allocating metadata records.
    /// </summary>
    public List<string> GetAllItemIdsWithinDirectory(string directoryPath)
    {
        List<string> results = [];

        // Appending the separator keeps a directory from matching a sibling whose name only starts
        // with the same text; the directory's own path is matched separately.
        var normalizedPath = TextHelper.NormalizePath(directoryPath);
        var normalizedPathWithSep = normalizedPath.EndsWith(StringConstants.PathSeparator())
            ? normalizedPath
            : normalizedPath + StringConstants.PathSeparator();

        _lock.EnterReadLock();
        try
        {
            foreach (var kvp in _pathIndex)
            {
                // Keys are sorted with the same ordinal case-insensitive rule, so the scan can
                // stop at the first non-matching key that sorts past the prefix.
                if (kvp.Key.StartsWith(normalizedPathWithSep, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(kvp.Value);
                }
                else if (kvp.Key.Equals(normalizedPath, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(kvp.Value);
                }
                else if (string.Compare(kvp.Key, normalizedPathWithSep, StringComparison.OrdinalIgnoreCase) > 0)
                {
                    // Early exit: sorted dict keys are past our range
                    break;
                }
            }
        }
        finally
        {
            _lock.ExitReadLock();
        }

        return results;
    }

    /// <summary>
    /// Gets the InternalId for a given item ID. Returns 0 if not found or not set.
    /// </summary>
    public long GetInternalId(string itemId)
    {
        _lock.EnterReadLock();
        try
        {
            // 0 is returned both for an unknown id and for a record whose InternalId was never
            // set.
            return _metadata.TryGetValue(itemId, out var record) ? record.InternalId : 0;
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    /// <summary>
    /// Updates InternalId for cached records from external ID mappings.
    /// Returns the number of records that were changed.
    /// </summary>
    public int PatchInternalIds(IReadOnlyDictionary<string, long> externalIdToInternalId)
    {
        int patched = 0;
        _lock.EnterWriteLock();
        try
        {
            foreach (var (externalId, internalId) in externalIdToInternalId)
            {
                // A mapped value of 0 is skipped, so patching never clears an id; unknown ids are
                // ignored and only real changes are counted.
                if (internalId != 0 && _metadata.TryGetValue(externalId, out var record))
                {
                    if (record.InternalId != internalId)
                    {
                        // Changed in place on the cached record, so callers already holding that
                        // record see the new value.
                        record.InternalId = internalId;
                        patched++;
                    }
                }
            }
        }
        finally
        {
            _lock.ExitWriteLock();
        }
        return patched;
    }

    public void Clear()
    {
        _lock.EnterWriteLock();
        try
        {
            _metadata.Clear();
            _pathIndex.Clear();
            _normalizedNameIndex.Clear();
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Saves the in-memory cache to disk using a binary format.
    /// Version 4 format adds the InternalId field on top of Version 3.
    /// </summary>
    public void SaveToDisk(string cacheDirectory)
    {
        var cacheFilePath = Path.Combine(cacheDirectory, StringConstants.MetadataCacheFileName());

        // Create a snapshot under read lock for safe serialization
        KeyValuePair<string, SourceContentDto>[] snapshot;
        _lock.EnterReadLock();
        try
        {
            // Only the snapshot is taken under the read lock; the file is written without holding
            // it.
            snapshot = _metadata.ToArray();
        }
        finally
        {
            _lock.ExitReadLock();
        }

        // Serialize using BinaryWriter for compact format
        var tempPath = cacheFilePath + StringConstants.TempFileExtension();
        // Written to a temporary file and then moved over the target, so an interrupted write
        // leaves the previous cache file in place.
        using (var fileStream = File.Create(tempPath))
        using (var writer = new BinaryWriter(fileStream, System.Text.Encoding.UTF8))
        {
            // Write format version (stored negated)
            writer.Write(-MetadataFormatVersion);
            // Layout: negated version, record count, then per record the id, type and path
            // strings, the Int64 InternalId, a flag, and, when the flag is true, name and original
            // title.
            writer.Write(snapshot.Length);

            foreach (var kvp in snapshot)
            {
                writer.Write(kvp.Key); // ItemId
                writer.Write(kvp.Value.Type);
                // Null is written as empty and read back as null, so the two cannot be told apart
                // after a round trip.
                writer.Write(kvp.Value.Path ?? string.Empty);
                writer.Write(kvp.Value.InternalId); // V4: Write InternalId

                // Write name fields when the record carries them
                if (kvp.Value is SearchableContentDto metadataRecord)
                {
                    writer.Write(true); // hasMetadata flag
                    writer.Write(metadataRecord.Name ?? string.Empty);
                    writer.Write(metadataRecord.OriginalTitle ?? string.Empty);
                }
                else
                {
                    writer.Write(false); // hasMetadata flag
                }
            }
        }

        // Atomic swap
        File.Move(tempPath, cacheFilePath, overwrite: true);
    }

    /// <summary>
    /// Loads persisted cache from disk using a binary format.
    /// Supports both Version 3 format (without InternalId) and Version 4 format.
    /// </summary>
    public void LoadFromDisk(string cacheDirectory)
    {
        var cacheFilePath = Path.Combine(cacheDirectory, StringConstants.MetadataCacheFileName());

        // A missing file leaves the current contents untouched.
        if (!File.Exists(cacheFilePath))
        {
            return;
        }

        _lock.EnterWriteLock();
        try
        {
            // Clear existing data
            _metadata.Clear();
            _pathIndex.Clear();
            _normalizedNameIndex.Clear();

            using var fileStream = File.OpenRead(cacheFilePath);
            using var reader = new BinaryReader(fileStream, System.Text.Encoding.UTF8);

            // The cache is already cleared at this point, so an unsupported version leaves it
            // empty and the index must be rebuilt.
            var formatVersion = reader.ReadInt32();

            // Check if this is a supported format version (-3 = Version 3, -4 = Version 4)
            if (formatVersion != -MetadataFormatVersion && formatVersion != -PreviousMetadataFormatVersion)
            {
                _logger.Error(StringConstants.MetadataCacheVersionUnsupportedLog());
                return; // Incompatible format - will trigger full rebuild
            }

            var count = reader.ReadInt32();
            _logger.Debug(StringConstants.MetadataCacheLoadingLog(), count, -formatVersion);

            // Read records and build indexes
            for (var i = 0; i < count; i++)
            {
                var itemId = reader.ReadString();
                var type = string.Intern(reader.ReadString());
                var pathStr = reader.ReadString();
                var path = string.IsNullOrEmpty(pathStr) ? null : pathStr;

                // Read InternalId (only present in V4+ format)
                var internalId = formatVersion == -MetadataFormatVersion ? reader.ReadInt64() : 0L;

                // Read MetadataRecord fields
                var hasMetadata = reader.ReadBoolean();
                // Records without the flag load as plain SourceContentDto and get no name index
                // entries.
                if (hasMetadata)
                {
                    var nameStr = reader.ReadString();
                    var originalTitleStr = reader.ReadString();
                    var name = string.IsNullOrEmpty(nameStr) ? null : nameStr;
                    var originalTitle = string.IsNullOrEmpty(originalTitleStr) ? null : originalTitleStr;

                    _metadata[itemId] = new SearchableContentDto
                    {
                        Type = type,
                        Path = path,
                        InternalId = internalId,
                        Name = name,
                        OriginalTitle = originalTitle,
                        NormalizedName = TextHelper.Normalize(name),
                        NormalizedOriginalTitle = TextHelper.Normalize(originalTitle)
                    };
                }
                else
                {
                    _metadata[itemId] = new SourceContentDto { Type = type, Path = path, InternalId = internalId };
                }

                // Build path index
                if (!string.IsNullOrEmpty(path))
                {
                    var normalized = TextHelper.NormalizePath(path);
                    _pathIndex[normalized] = itemId;
                }

                // Build normalized name indexes
                if (_metadata[itemId] is SearchableContentDto metaRecord)
                {
                    AddToNameIndex(itemId, metaRecord.NormalizedName, metaRecord.NormalizedOriginalTitle);
                }
            }

            _logger.Debug(StringConstants.MetadataCacheLoadedLog(), _metadata.Count, -formatVersion, _pathIndex.Count, _normalizedNameIndex.Count);
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    #endregion

    #region Internal Helpers

    public void Dispose()
    {
        // After this, any member that takes the lock throws ObjectDisposedException.
        _lock.Dispose();
    }

    /// <summary>
    /// Adds an item ID to both name and originalTitle indexes if they differ.
    /// Avoids double indexing when both values normalize to the same string.
    /// </summary>
    private void AddToNameIndex(string itemId, string normalizedName, string normalizedOriginalTitle)
    {
        // Both keys point to the same id; when name and original title normalize alike only one
        // key is added.
        AddToSingleNameIndex(itemId, normalizedName);
        
        // Only add original title if it's different from name
        if (normalizedOriginalTitle != normalizedName)
        {
            AddToSingleNameIndex(itemId, normalizedOriginalTitle);
        }
    }

    /// <summary>
    /// Adds an item ID to the normalized name index.
    /// </summary>
    private void AddToSingleNameIndex(string itemId, string normalizedValue)
    {
        // Empty values are never indexed, so such items cannot be found by name lookup.
        if (string.IsNullOrEmpty(normalizedValue))
        {
            return;
        }

        if (!_normalizedNameIndex.TryGetValue(normalizedValue, out var ids))
        {
            ids = [];
            _normalizedNameIndex[normalizedValue] = ids;
        }
        ids.Add(itemId);
    }

    /// <summary>
    /// Removes an item ID from both name and originalTitle indexes if they differ.
    /// Avoids double removal when both values normalize to the same string.
    /// </summary>
    private void RemoveFromNameIndex(string itemId, string normalizedName, string normalizedOriginalTitle)
    {
        RemoveFromSingleNameIndex(itemId, normalizedName);
        
        // Only remove original title if it's different from name (wasn't added twice)
        if (normalizedOriginalTitle != normalizedName)
        {
            RemoveFromSingleNameIndex(itemId, normalizedOriginalTitle);
        }
    }

    /// <summary>
    /// Removes an item ID from the normalized name index.
    /// </summary>
    private void RemoveFromSingleNameIndex(string itemId, string normalizedValue)
    {
        if (string.IsNullOrEmpty(normalizedValue))
        {
            return;
        }

        if (_normalizedNameIndex.TryGetValue(normalizedValue, out var ids))
        {
            ids.Remove(itemId);
            // Empty sets are dropped so the index holds no keys without ids.
            if (ids.Count == 0)
            {
                _normalizedNameIndex.Remove(normalizedValue);
            }
        }
    }

    #endregion
}
