/*
 * Keeps two process-wide in-memory caches for virtual TMDB items: per-id metadata (poster and
 * backdrop URLs, media type, TMDB id) and downloaded image bytes keyed by a caller-chosen string.
 * Metadata entries expire 24 hours after their last access. Image entries expire one hour after
 * being stored, however often they are read, and are also evicted least-recently-used first
 * whenever their total size passes 64 MB. Poster, backdrop and image writes may start a background
 * cleanup roughly once per ten minutes. Initialize only sets the logger; until it is called, every
 * log call is skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Helpers;
using MediaBrowser.Model.Logging;

namespace MidaRa.Patching;

/// <summary>
/// Public API for TMDB image caching.
/// Caches image URLs and actual image data for TMDB items to avoid timeout issues.
/// </summary>
public static class TmdbImageCache
{
    private static ILogger? _logger;
    /// <summary>
    /// Metadata per item id. Later adds and reads mutate the stored instance in place and refresh
    /// its LastAccessed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TmdbImageInfo> _cache = new();
    /// <summary>
    /// Image bytes per cache key. Every add, remove and clear goes through _imageDataLock, so
    /// _imageCacheBytes matches the sum of stored lengths.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedImageData> _imageDataCache = new();
    /// <summary>
    /// MinValue makes the first eligible write start a cleanup at once.
    /// </summary>
    private static DateTime _lastCleanup = DateTime.MinValue;
    private static readonly object _cleanupLock = new object();
    /// <summary>
    /// Volatile so the unlocked check in TryCleanup sees the flag set by the background task
    /// without taking the lock.
    /// </summary>
    private static volatile bool _isCleaning = false;
    private static readonly TimeSpan _cleanupInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan _metadataTtl = TimeSpan.FromHours(24);
    /// <summary>
    /// Measured from CachedAt, not LastAccessed, so a frequently read image still expires an hour
    /// after it was stored.
    /// </summary>
    private static readonly TimeSpan _imageTtl = TimeSpan.FromHours(1);
    private static readonly object _imageDataLock = new();

    // The byte budget is the real bound: individual TMDB posters/backdrops can
    // run to several MB.
    private const long MaxImageCacheBytes = 64L * 1024 * 1024; // 64 MB hard byte budget, LRU by entry
    /// <summary>
    /// Running total of stored image bytes. It is read and changed with Interlocked so the eviction
    /// check can read it outside the lock.
    /// </summary>
    private static long _imageCacheBytes;
    private const int MaxSingleEntryBytes = 4 * 1024 * 1024; // never cache a single image over 4 MB

    public static void Initialize(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Ignores empty or non-virtual ids. Otherwise it creates an entry, or overwrites only the
    /// poster URL of the existing one and keeps its other fields.
    /// </summary>
    public static void AddItem(string itemId, string posterUrl)
    {
        if (string.IsNullOrEmpty(itemId) || !VirtualIdHelper.IsVirtualId(itemId))
            return;

        // The update delegate mutates and returns the same instance, so earlier fields such as the
        // backdrop URL or TMDB id survive.
        _cache.AddOrUpdate(itemId, new TmdbImageInfo { PosterUrl = posterUrl, LastAccessed = DateTime.UtcNow }, (key, existing) =>
        {
            existing.PosterUrl = posterUrl;
            existing.LastAccessed = DateTime.UtcNow;
            return existing;
        });
        TryCleanup();
    }

    public static void AddBackdrop(string itemId, string backdropUrl)
    {
        if (string.IsNullOrEmpty(itemId) || !VirtualIdHelper.IsVirtualId(itemId))
            return;

        _cache.AddOrUpdate(itemId, new TmdbImageInfo { BackdropUrl = backdropUrl, LastAccessed = DateTime.UtcNow }, (key, existing) =>
        {
            existing.BackdropUrl = backdropUrl;
            existing.LastAccessed = DateTime.UtcNow;
            return existing;
        });
        TryCleanup();
    }

    /// <summary>
    /// Unlike AddItem and AddBackdrop, this does not call TryCleanup.
    /// </summary>
    public static void AddMediaType(string itemId, string mediaType)
    {
        if (string.IsNullOrEmpty(itemId) || !VirtualIdHelper.IsVirtualId(itemId))
            return;

        _cache.AddOrUpdate(itemId, new TmdbImageInfo { MediaType = mediaType, LastAccessed = DateTime.UtcNow }, (key, existing) =>
        {
            existing.MediaType = mediaType;
            existing.LastAccessed = DateTime.UtcNow;
            return existing;
        });
    }

    public static string? GetMediaType(string itemId)
    {
        // A read counts as access and postpones the 24-hour metadata expiry.
        if (_cache.TryGetValue(itemId, out var info))
        {
            info.LastAccessed = DateTime.UtcNow;
            return info.MediaType;
        }
        return null;
    }

    /// <summary>
    /// Unlike the other setters, this accepts any id, virtual or not, and never triggers cleanup.
    /// </summary>
    public static void AddTmdbId(string itemId, string tmdbId)
    {
        _cache.AddOrUpdate(itemId, new TmdbImageInfo { TmdbId = tmdbId, LastAccessed = DateTime.UtcNow }, (key, existing) =>
        {
            existing.TmdbId = tmdbId;
            existing.LastAccessed = DateTime.UtcNow;
            return existing;
        });
    }

    public static string? GetTmdbId(string itemId)
    {
        if (_cache.TryGetValue(itemId, out var info))
        {
            info.LastAccessed = DateTime.UtcNow;
            return info.TmdbId;
        }
        return null;
    }

    /// <summary>
    /// Primary returns the poster URL and Backdrop the backdrop URL, compared case-insensitively.
    /// Any other type, or an unknown id, returns null, and either URL can also be null when only
    /// the other was cached.
    /// </summary>
    public static string? GetImageUrl(string itemId, string imageType)
    {
        if (!_cache.TryGetValue(itemId, out var info))
        {
            _logger?.Debug($"Requestable item {itemId} is not in the TMDB image cache");
            return null;
        }

        info.LastAccessed = DateTime.UtcNow;

        if (imageType.Equals("Primary", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(info.PosterUrl))
                _logger?.Debug($"No TMDB poster URL is cached for requestable item {itemId}");
            return info.PosterUrl;
        }

        if (imageType.Equals("Backdrop", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(info.BackdropUrl))
                _logger?.Debug($"No TMDB backdrop URL is cached for requestable item {itemId}");
            return info.BackdropUrl;
        }

        _logger?.Debug($"TMDB image type '{imageType}' is not supported for requestable item {itemId}");
        return null;
    }

    public static byte[]? GetCachedImageData(string cacheKey)
    {
        if (_imageDataCache.TryGetValue(cacheKey, out var cached))
        {
            // An entry older than the image TTL is removed on read and reported as a miss; for
            // example, one stored 61 minutes ago returns null.
            if (DateTime.UtcNow - cached.CachedAt < _imageTtl)
            {
                cached.LastAccessed = DateTime.UtcNow;
                return cached.Data;
            }

            RemoveImageData(cacheKey);
        }
        return null;
    }

    public static void CacheImageData(string cacheKey, byte[] imageData)
    {
        if (imageData == null || imageData.Length == 0)
            return;

        // Images over the per-entry limit are declined rather than cached.
        if (imageData.Length > MaxSingleEntryBytes)
        {
            _logger?.Debug($"TMDB image was not cached because it is {imageData.Length / 1024} KB; the limit is {MaxSingleEntryBytes / 1024} KB (key={cacheKey})");
            return;
        }

        var now = DateTime.UtcNow;
        var entry = new CachedImageData { Data = imageData, CachedAt = now, LastAccessed = now };

        // The byte counter tracks the delta when a key is re-added.
        lock (_imageDataLock)
        {
            // For example, replacing a 1,000-byte image with a 1,500-byte one adds 500, while a
            // new key adds its full length.
            var delta = _imageDataCache.TryGetValue(cacheKey, out var previous)
                ? imageData.Length - previous.Data.Length
                : imageData.Length;
            Interlocked.Add(ref _imageCacheBytes, delta);
            // The replacement happens under the same lock as the delta, so a concurrent write or
            // remove cannot make the counter drift from the map.
            _imageDataCache[cacheKey] = entry;
        }

        // Runs outside the lock, so the total may briefly exceed the budget before eviction trims
        // it.
        EvictLruIfOverCap();
        TryCleanup();
    }

    /// <summary>
    /// Removes an image entry and rebalances the byte accounting; returns the
    /// freed bytes when the entry existed.
    /// </summary>
    private static int? RemoveImageData(string cacheKey)
    {
        // Stays null when the key was already gone, letting callers count only entries they
        // actually removed when cleanup and eviction overlap.
        int? removedBytes = null;
        lock (_imageDataLock)
        {
            if (_imageDataCache.TryRemove(cacheKey, out var removed))
            {
                Interlocked.Add(ref _imageCacheBytes, -(long)removed.Data.Length);
                removedBytes = removed.Data.Length;
            }
        }
        return removedBytes;
    }

    /// <summary>
    /// Metadata is cleared without the image lock, while the image map and byte counter are reset
    /// together under it so the total returns to zero with the map.
    /// </summary>
    public static void Clear()
    {
        _cache.Clear();
        lock (_imageDataLock)
        {
            _imageDataCache.Clear();
            Interlocked.Exchange(ref _imageCacheBytes, 0L);
        }
    }

    /// <summary>
    /// Evicts least-recently-used entries until the byte budget holds again.
    /// LastAccessed is refreshed on hit, so old entries are stale (not shown
    /// recently) and evicting them loses little.
    /// </summary>
    private static void EvictLruIfOverCap()
    {
        // Nothing to do while the total is at or under 64 MB.
        if (Interlocked.Read(ref _imageCacheBytes) <= MaxImageCacheBytes)
            return;

        // Takes a snapshot sorted from the oldest access first; entries added after the snapshot
        // are not considered in this pass.
        var ordered = _imageDataCache.ToArray().OrderBy(kvp => kvp.Value.LastAccessed).ToArray();

        int count = 0;
        long bytes = 0;
        foreach (var victim in ordered)
        {
            // Stops as soon as the total fits, so only as many old entries as needed go. For
            // example, at 66 MB with 1 MB entries, two are removed to reach exactly 64 MB.
            if (Interlocked.Read(ref _imageCacheBytes) <= MaxImageCacheBytes)
                break;

            // A null result means another thread removed the key first, so it is not counted.
            if (RemoveImageData(victim.Key) is int removed)
            {
                bytes += removed;
                count++;
            }
        }

        if (count > 0)
            _logger?.Debug($"TMDB image cache removed {count} entries ({bytes / 1024} KB) to stay under {MaxImageCacheBytes / 1024 / 1024} MB");
    }

    private static void TryCleanup()
    {
        // Skips when a cleanup is running or the last successful one is under ten minutes old.
        if (_isCleaning || DateTime.UtcNow - _lastCleanup < _cleanupInterval)
            return;

        // This is called from the public image-cache API synchronously, i.e.
        // from request/subscription hot paths — never reap on the request
        // thread. The cleanup itself is fully guarded so it can't leak an
        // exception onto the background thread pool.
        Task.Run(() =>
        {
            lock (_cleanupLock)
            {
                // Rechecked under the lock because several callers may queue tasks before the
                // first one updates _lastCleanup.
                if (DateTime.UtcNow - _lastCleanup < _cleanupInterval)
                    return;

                try
                {
                    _isCleaning = true;
                    var now = DateTime.UtcNow;
                    var expiredImages = 0;
                    var expiredMetadata = 0;

                    // Removing from a ConcurrentDictionary while enumerating it does not throw;
                    // entries changed during the loop may or may not be seen.
                    foreach (var kvp in _imageDataCache)
                    {
                        if (now - kvp.Value.CachedAt > _imageTtl)
                        {
                            if (RemoveImageData(kvp.Key) is not null)
                                expiredImages++;
                        }
                    }

                    foreach (var kvp in _cache)
                    {
                        // Metadata expiry uses LastAccessed, so any get or add within 24 hours
                        // keeps the entry.
                        if (now - kvp.Value.LastAccessed > _metadataTtl)
                        {
                            if (_cache.TryRemove(kvp.Key, out _))
                                expiredMetadata++;
                        }
                    }

                    if (expiredImages > 0 || expiredMetadata > 0)
                        _logger?.Debug($"TMDB image cache cleanup removed {expiredImages} images and {expiredMetadata} metadata entries");

                    // Set only after both passes finish. After an exception it keeps its old
                    // value, so the next write retries the cleanup.
                    _lastCleanup = now;
                }
                catch (Exception ex)
                {
                    _logger?.Warn($"The TMDB image cache could not be cleaned up ({ex.Message}). It will retry automatically.");
                }
                finally
                {
                    // Cleared in finally so an exception cannot leave later cleanups permanently
                    // skipped.
                    _isCleaning = false;
                }
            }
        });
    }
}

/// <summary>
/// Separate add calls fill the fields independently, so any of the four strings may be null on a
/// cached entry.
/// </summary>
public class TmdbImageInfo
{
    public string? PosterUrl { get; set; }
    public string? BackdropUrl { get; set; }
    public string? MediaType { get; set; }
    public string? TmdbId { get; set; }
    public DateTime LastAccessed { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// CachedAt drives TTL expiry, while LastAccessed drives LRU eviction order.
/// </summary>
public class CachedImageData
{
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public DateTime CachedAt { get; set; }
    public DateTime LastAccessed { get; set; }
}
