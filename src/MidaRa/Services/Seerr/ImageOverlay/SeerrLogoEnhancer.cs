/*
 * Draws a status icon onto the Primary poster of virtual items that the status tracker marks as
 * requested, as the image is served. Supports and GetConfigurationCacheKey decide whether the
 * enhancer runs and when cached output must be rebuilt. EnhanceImageAsync decodes the poster and
 * maps the tracker status to an icon name. It loads that icon from the configured folder, or else
 * from an embedded resource, then composites it and writes a PNG through a temporary file. Any
 * failure along the way falls back to copying the input unchanged. Decoded icons live in a
 * 64-entry LRU cache guarded by one lock, and callers only ever receive copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Configuration;
using MidaRa.Configuration.Enums;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Drawing;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using SkiaSharp;

namespace MidaRa.Services.Seerr.ImageOverlay
{
    /// <summary>
    /// Optional image enhancer that draws a Seerr status icon onto requested
    /// items' poster images at serve time. Supports() only matches the Primary
    /// (poster) image of virtual items that the status tracker marks as requested.
    /// </summary>
    public class SeerrLogoEnhancer : IImageEnhancer
    {
        private readonly ILogger _logger;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Keys are either a full icon file path or an embedded resource name, compared ordinally;
        /// each value holds the decoded original bitmap, which only the cache disposes.
        /// </summary>
        private readonly Dictionary<string, CachedIcon> _iconCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Recency order for the cache: a hit or insert moves the key to the front, and eviction
        /// takes from the back.
        /// </summary>
        private readonly LinkedList<string> _iconCacheLru = new();
        private const int IconCacheCapacity = 64;
        /// <summary>
        /// Guards both cache collections and the whole file or resource load, so concurrent
        /// requests for the same icon decode it only once.
        /// </summary>
        private readonly object _logoLock = new object();

        public SeerrLogoEnhancer(ILogger logger, IFileSystem fileSystem)
        {
            _logger = logger
                ?? throw new ArgumentNullException(nameof(logger));
            _fileSystem = fileSystem
                ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public string Name => "MidaRa Seerr Overlay";

        public MetadataProviderPriority Priority => (MetadataProviderPriority)999;


        public string GetConfigurationCacheKey(BaseItem item, ImageType imageType)
        {
            // A null item gives an empty key, so every setting below still contributes, and the
            // tracker is asked about the empty id.
            var itemKey = item?.Id.ToString() ?? string.Empty;
            // Include requested-state in the cache key so cached artwork busts when
            // an item transitions into or out of the Requested state. Without this,
            // the cached thumbnail would persist forever after the first serve.
            int requestedState = Plugin.Instance?.GetSeerrStatusTracker()?.GetStatus(itemKey) ?? 0;
            var opts = Plugin.Instance?.GetSeerrStyleOptions();
            // Example: "abc:r=2:c=TopRight:e=3:l=10:o=80:p=/icons". A change to the status or to
            // any of these style options yields a new key and so a rebuilt image. If the plugin is
            // not loaded, the option parts are empty.
            return $"{itemKey}:r={requestedState}:c={opts?.OverlayAlignment}:e={opts?.EdgePadding}:l={opts?.LogoSize}:o={opts?.LogoOpacity}:p={opts?.StatusIconsPath}";
        }

        /// <summary>
        /// Rejects in order from cheapest to costliest: null item, non-Primary image, plugin or
        /// options missing or overlay disabled, non-virtual id, then the tracker's requested flag.
        /// </summary>
        public bool Supports(BaseItem item, ImageType imageType)
        {
            if (item == null)
            {
                return false;
            }

            // Overlay only the Primary (poster) image
            if (imageType != ImageType.Primary)
            {
                return false;
            }

            var plugin = Plugin.Instance;
            if (plugin == null)
            {
                return false;
            }

            var options = plugin.GetSeerrStyleOptions();
            if (options == null || !options.EnableLogoOverlay)
            {
                return false;
            }

            var id = item.Id.ToString();
            if (!VirtualIdHelper.IsVirtualId(id))
            {
                return false;
            }

            // Only Requested items get the logo
            var tracker = Plugin.Instance?.GetSeerrStatusTracker();
            if (tracker == null)
            {
                return false;
            }

            return tracker.IsRequested(id);
        }

        /// <summary>
        /// Repeats the plugin, option and requested checks from Supports, though not the virtual-id
        /// or image-type checks. If that state changed after Supports ran, the poster is copied
        /// through unchanged.
        /// </summary>
        public async Task EnhanceImageAsync(BaseItem item, string inputFile, string outputFile, ImageType imageType, int imageIndex, CancellationToken cancellationToken)
        {
            // On any error - file I/O, decode failure, encoder failure - copy the
            // input through (so the request still returns the original poster image)
            // and log, throttled.
            try
            {
                var plugin = Plugin.Instance;
                if (plugin == null)
                {
                    await CopyThroughAsync(inputFile, outputFile, cancellationToken);
                    return;
                }

                var options = plugin.GetSeerrStyleOptions();
                if (options == null || !options.EnableLogoOverlay)
                {
                    await CopyThroughAsync(inputFile, outputFile, cancellationToken);
                    return;
                }

                var itemId = item.Id.ToString();
                var tracker = Plugin.Instance?.GetSeerrStatusTracker();
                if (tracker == null || !tracker.IsRequested(itemId))
                {
                    await CopyThroughAsync(inputFile, outputFile, cancellationToken);
                    return;
                }

                // The poster stream and decoded bitmap stay open through compositing and are
                // disposed once the output is written or a fallback copy is made.
                await using (Stream sourceStream = _fileSystem.GetFileStream(
                    inputFile, FileOpenMode.Open, FileAccessMode.Read, FileShareMode.Read, true))
                using (var decoded = SKBitmap.Decode(sourceStream))
                {
                    if (decoded == null)
                    {
                        _logger.Debug("SeerrLogoEnhancer [1.7]: could not decode poster for " + item.Name);
                        await CopyThroughAsync(inputFile, outputFile, cancellationToken);
                        return;
                    }

                    // A requested item can still carry a status with no icon. For example, status
                    // 1 maps to null and the poster is copied through.
                    int status = tracker.GetStatus(itemId);
                    string iconFile = GetIconFilename(status);
                    if (string.IsNullOrEmpty(iconFile))
                    {
                        _logger.Debug($"SeerrLogoEnhancer [1.7]: no overlay icon for status {status}");
                        await CopyThroughAsync(inputFile, outputFile, cancellationToken);
                        return;
                    }

                    SKBitmap iconBitmap = null;

                    // The configured folder is tried first. A missing, undecodable or blank-path
                    // icon there falls back to the embedded resource of the same file name.
                    if (!string.IsNullOrEmpty(options.StatusIconsPath))
                    {
                        var iconPath = Path.Combine(options.StatusIconsPath, iconFile);
                        iconBitmap = LoadIconFile(iconPath);
                    }
                    if (iconBitmap == null)
                    {
                        iconBitmap = LoadIconResource(iconFile);
                    }
                    if (iconBitmap == null)
                    {
                        var pathText = options.StatusIconsPath ?? string.Empty;
                        var msg = string.IsNullOrWhiteSpace(pathText) ? "(default plugin data)" : pathText;
                        // The throttle key includes the configured path, so each distinct path
                        // warns at most once per hour.
                        if (LogThrottle.ShouldLog("SeerrLogoEnhancer.IconMissing:" + pathText, TimeSpan.FromHours(1)))
                        {
                            _logger.Warn($"SeerrLogoEnhancer [1.7]: icon file resolved nothing for {iconFile} under {msg}");
                        }
                        await CopyThroughAsync(inputFile, outputFile, cancellationToken);
                        return;
                    }

                    // Disposes only the copy handed out by the cache helpers; the cached original
                    // stays alive for later requests.
                    using (iconBitmap)
                    {
                        using var composited = OverlayIcon(decoded, iconBitmap, options);
                        await EncodeAndWriteAsync(composited, outputFile, options);
                        _logger.Debug("SeerrLogoEnhancer [1.7]: applied overlay for " + item.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch also receives cancellation exceptions, so a cancelled request still
                // produces a copy-through. That copy uses CancellationToken.None so it is not
                // cancelled in turn.
                if (LogThrottle.ShouldLog("SeerrLogoEnhancer.OverlayFailed", TimeSpan.FromMinutes(10)))
                {
                    _logger.ErrorException("SeerrLogoEnhancer [1.7]: overlay attempt failed, copying original image", ex);
                }
                await CopyThroughAsync(inputFile, outputFile, CancellationToken.None);
            }
        }

        /// <summary>
        /// Statuses 2 to 5 map to the four icon names; every other value returns null, which the
        /// caller treats as no overlay.
        /// </summary>
        private string GetIconFilename(int status)
        {
            return status switch
            {
                2 => "Pending.png",
                3 => "Processing.png",
                4 => "PartiallyAvailable.png",
                5 => "Available.png",
                _ => null
            };
        }

        /// <summary>
        /// Returns a new bitmap the caller must dispose. The poster is drawn first on a surface of
        /// its own size, and the icon is drawn over it.
        /// </summary>
        private SKBitmap OverlayIcon(SKBitmap poster, SKBitmap icon, SeerrStyleOptions options)
        {
            using var surface = SKSurface.Create(new SKImageInfo(poster.Width, poster.Height));
            var canvas = surface.Canvas;
            canvas.DrawBitmap(poster, 0f, 0f);

            int shortSide = Math.Min(poster.Width, poster.Height);
            // Size and padding are percentages of the poster's shorter side, using integer
            // division after multiplying. Example: a 1000x1500 poster with LogoSize 10 gives a 100
            // px icon height, never below 8 px.
            int iconHeight = Math.Max(shortSide * options.LogoSize / 100, 8);
            // Width keeps the icon's aspect ratio; a 200x100 icon at height 100 becomes 200 wide.
            // A zero-height icon falls back to a square.
            int iconWidth = icon.Height > 0
                ? (int)Math.Round(iconHeight * ((float)icon.Width / icon.Height))
                : iconHeight;
            int padding = shortSide * options.EdgePadding / 100;

            // Example with the numbers above and EdgePadding 3 (padding 30): TopRight puts the
            // icon at left 770, top 30. BottomLeft puts it at left 30, top 1370. TopCenter gives
            // left 400, top 30. Any alignment other than these cases lands top-left.
            float left;
            float top;
            if (options.OverlayAlignment == IconAlignment.TopCenter)
            {
                left = (poster.Width - iconWidth) / 2f;
                top = padding;
            }
            else
            {
                bool alignRight = options.OverlayAlignment == IconAlignment.TopRight || options.OverlayAlignment == IconAlignment.BottomRight;
                bool alignBottom = options.OverlayAlignment == IconAlignment.BottomLeft || options.OverlayAlignment == IconAlignment.BottomRight;
                left = alignRight ? poster.Width - padding - iconWidth : padding;
                top = alignBottom ? poster.Height - padding - iconHeight : padding;
            }

            var destination = new SKRect(left, top, left + iconWidth, top + iconHeight);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                FilterQuality = SKFilterQuality.Medium
            };
            // Paint alpha scales the icon's alpha when drawn; opacity 80 gives 255*80/100 = 204.
            // At 100 or more, the default opaque paint is kept.
            if (options.LogoOpacity < 100)
            {
                paint.Color = paint.Color.WithAlpha((byte)(255 * options.LogoOpacity / 100));
            }
            canvas.DrawBitmap(icon, destination, paint);

            // The snapshot is disposed here, while the bitmap made from it is returned to the
            // caller.
            using var snapshot = surface.Snapshot();
            return SKBitmap.FromImage(snapshot);
        }

        /// <summary>
        /// Returns a caller-owned copy, or null so the caller can fall back to the embedded icon.
        /// Missing files, decode failures and decode exceptions are all logged at most hourly per
        /// path.
        /// </summary>
        private SKBitmap LoadIconFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            lock (_logoLock)
            {
                if (TryGetCachedIcon(path, out var cached))
                {
                    return cached;
                }

                if (!File.Exists(path))
                {
                    if (LogThrottle.ShouldLog("SeerrLogoEnhancer.IconMissing:" + path, TimeSpan.FromHours(1)))
                    {
                        _logger.Warn("SeerrLogoEnhancer: icon not found at " + path + ", using embedded icon");
                    }
                    return null;
                }

                try
                {
                    var decoded = SKBitmap.Decode(path);
                    if (decoded == null)
                    {
                        if (LogThrottle.ShouldLog("SeerrLogoEnhancer.IconDecode:" + path, TimeSpan.FromHours(1)))
                        {
                            _logger.Warn("SeerrLogoEnhancer: could not decode icon " + path + ", using embedded icon");
                        }
                        return null;
                    }

                    // The decoded bitmap becomes the cached original; the caller receives a copy
                    // of it.
                    var result = CacheIcon(path, decoded);
                    _logger.Debug($"SeerrLogoEnhancer: loaded icon from path {path} ({decoded.Width}x{decoded.Height})");
                    return result;
                }
                catch (Exception ex)
                {
                    if (LogThrottle.ShouldLog("SeerrLogoEnhancer.IconDecode:" + path, TimeSpan.FromHours(1)))
                    {
                        _logger.Warn($"SeerrLogoEnhancer: could not decode icon {path} (error: {ex.Message})");
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Resources are cached under their full resource name, in the same LRU as file icons. All
        /// embedded-icon failures share one throttle key, so at most one error is logged per hour
        /// across all icons.
        /// </summary>
        private SKBitmap LoadIconResource(string filename)
        {
            var resourceName = "MidaRa.Resources.StatusIcons." + filename;
            lock (_logoLock)
            {
                if (TryGetCachedIcon(resourceName, out var cached))
                {
                    return cached;
                }

                try
                {
                    var assembly = Assembly.GetExecutingAssembly();

                    using var input = assembly.GetManifestResourceStream(resourceName);
                    if (input == null)
                    {
                        if (LogThrottle.ShouldLog("SeerrLogoEnhancer.EmbeddedIcon", TimeSpan.FromHours(1)))
                        {
                            _logger.Error("SeerrLogoEnhancer: embedded status icon resource not found");
                        }
                        return null;
                    }

                    // The resource stream is buffered into memory and rewound before decoding, so
                    // the decoder reads from position zero of a seekable stream.
                    using var buffer = new MemoryStream();
                    input.CopyTo(buffer);
                    buffer.Position = 0;

                    var decoded = SKBitmap.Decode(buffer);
                    if (decoded == null)
                    {
                        if (LogThrottle.ShouldLog("SeerrLogoEnhancer.EmbeddedIcon", TimeSpan.FromHours(1)))
                        {
                            _logger.Error("SeerrLogoEnhancer: could not decode embedded status icon");
                        }
                        return null;
                    }

                    return CacheIcon(resourceName, decoded);
                }
                catch (Exception ex)
                {
                    if (LogThrottle.ShouldLog("SeerrLogoEnhancer.EmbeddedIcon", TimeSpan.FromHours(1)))
                    {
                        _logger.ErrorException("SeerrLogoEnhancer: failed to load embedded status icon", ex);
                    }
                    return null;
                }
            }
        }

        // LRU cache helpers (caller holds _logoLock).
        private bool TryGetCachedIcon(string key, out SKBitmap bitmap)
        {
            if (_iconCache.TryGetValue(key, out var entry))
            {
                _iconCacheLru.Remove(entry.LruNode);
                _iconCacheLru.AddFirst(entry.LruNode);
                bitmap = entry.Bitmap.Copy();
                return true;
            }
            bitmap = null;
            return false;
        }

        /// <summary>
        /// Called only after a cache miss under the same lock, so the key is not already present.
        /// Evicting from the back until the count drops below 64 keeps the cache at capacity.
        /// </summary>
        private SKBitmap CacheIcon(string key, SKBitmap bitmap)
        {
            while (_iconCache.Count >= IconCacheCapacity)
            {
                var oldestNode = _iconCacheLru.Last;
                if (oldestNode == null)
                {
                    break;
                }
                _iconCacheLru.RemoveLast();
                if (_iconCache.Remove(oldestNode.Value, out var evicted))
                {
                    // Disposing an evicted original does not affect bitmaps already handed out,
                    // since callers only hold copies.
                    evicted.Bitmap.Dispose();
                }
            }
            var node = _iconCacheLru.AddFirst(key);
            _iconCache[key] = new CachedIcon(bitmap, node);
            return bitmap.Copy();
        }

        /// <summary>
        /// Output is always PNG, whatever the input format. Writing to outputFile plus ".tmp" and
        /// then replacing the target means the output path only ever holds a fully written file.
        /// </summary>
        private async Task EncodeAndWriteAsync(SKBitmap bitmap, string outputFile, SeerrStyleOptions options)
        {
            var tempFile = outputFile + ".tmp";
            try
            {
                using var skImage = SKImage.FromBitmap(bitmap);
                using var encoded = skImage.Encode(SKEncodedImageFormat.Png, 100);
                using (var output = File.Create(tempFile))
                {
                    encoded.SaveTo(output);
                    await output.FlushAsync();
                }
                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }
                File.Move(tempFile, outputFile);
            }
            catch
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                throw;
            }
        }

        /// <summary>
        /// File.Create overwrites any existing output. Every exception is logged with throttling
        /// and swallowed, so this fallback never throws to its caller.
        /// </summary>
        private async Task CopyThroughAsync(string inputFile, string outputFile, CancellationToken cancellationToken)
        {
            try
            {
                using (var source = File.OpenRead(inputFile))
                using (var destination = File.Create(outputFile))
                {
                    await source.CopyToAsync(destination, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog("SeerrLogoEnhancer.CopyFailed", TimeSpan.FromMinutes(10)))
                {
                    _logger.ErrorException("SeerrLogoEnhancer: could not copy original image", ex);
                }
            }
        }

        /// <summary>
        /// Overload without a token; it forwards to the cancellable version with
        /// CancellationToken.None.
        /// </summary>
        public Task EnhanceImageAsync(BaseItem item, string inputFile, string outputFile, ImageType imageType, int imageIndex)
        {
            return EnhanceImageAsync(item, inputFile, outputFile, imageType, imageIndex, CancellationToken.None);
        }

        /// <summary>
        /// Returns null whenever Supports rejects the item, using the same checks.
        /// </summary>
        public EnhancedImageInfo GetEnhancedImageInfo(BaseItem item, string inputFile, ImageType imageType, int imageIndex)
        {
            if (!Supports(item, imageType))
            {
                return null;
            }

            return new EnhancedImageInfo
            {
                RequiresTransparency = false
            };
        }

        /// <summary>
        /// The composited image keeps the poster's exact dimensions, because OverlayIcon draws on a
        /// surface of the poster's size.
        /// </summary>
        public ImageSize GetEnhancedImageSize(BaseItem item, ImageType imageType, int imageIndex, ImageSize originalSize)
        {
            return originalSize;
        }

        /// <summary>
        /// Disposes every cached original under the lock, ignoring per-bitmap exceptions so one
        /// failure does not stop the rest. Both collections are then emptied together.
        /// </summary>
        public void Dispose()
        {
            lock (_logoLock)
            {
                foreach (var cached in _iconCache.Values)
                {
                    try { cached.Bitmap.Dispose(); } catch { }
                }
                _iconCache.Clear();
                _iconCacheLru.Clear();
            }
        }

        /// <summary>
        /// Pairs a cached bitmap with its own LRU node, so a hit can move that node to the front
        /// without searching the list.
        /// </summary>
        private sealed class CachedIcon
        {
            public CachedIcon(SKBitmap bitmap, LinkedListNode<string> lruNode)
            {
                Bitmap = bitmap;
                LruNode = lruNode;
            }

            public SKBitmap Bitmap { get; }
            public LinkedListNode<string> LruNode { get; }
        }
    }
}
