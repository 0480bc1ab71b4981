/*
 * Serves poster images for requestable items by placing a Harmony prefix on Emby's image service
 * Get and Head methods; ApplyPatches must run first and RemovePatches undoes it. The prefix finds
 * a TMDB URL for a virtual item id through TmdbImageCache and builds an ImageOutput from the
 * request's size and format fields and the client's WebP support. ServeImageAsync checks the
 * cached rendered bytes first, then the cached source bytes, and otherwise downloads once per
 * source key with a short wait. It resizes, transcodes or overlays a status icon with SkiaSharp
 * and returns Emby's static result. PrefetchPosters warms the source cache in the background with
 * limited concurrency.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using MidaRa;
using MidaRa.Configuration;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Services.Seerr;
using MediaBrowser.Model.Logging;
using SkiaSharp;

namespace MidaRa.Patching
{
    /// <summary>
    /// Instance members only track patch state; the prefix and everything it calls are static,
    /// since Harmony invokes the prefix as a static method and passes the patched Emby service as
    /// __instance.
    /// </summary>
    public class ItemImagesPatcher
    {
        private readonly ILogger _logger;
        private Harmony _harmony;
        /// <summary>
        /// Set only after at least one target was patched, so a call that patched nothing can be
        /// retried later.
        /// </summary>
        private bool _isPatched;

        public ItemImagesPatcher(ILogger logger)
        {
            _logger = logger;
            // The shared image cache is initialized with this logger before any patch can route
            // requests to it.
            TmdbImageCache.Initialize(_logger);
        }

        public void ApplyPatches()
        {
            try
            {
                // Repeated calls are no-ops, so the same methods never receive a second prefix.
                if (_isPatched)
                {
                    _logger.Debug("Image patches already applied");
                    return;
                }

                // This id must match the one passed to UnpatchAll in RemovePatches, or removal
                // would miss these patches.
                _harmony = new Harmony("com.midara.emby.imagepatch");
                // Targets that cannot be resolved on this Emby build are dropped; the rest are
                // still patched.
                var targetMethods = Targets
                    .Select(t => PatchingHelpers.ResolveTarget(t.Type, t.Method, t.RequestTypeName, _logger))
                    .Where(method => method != null)
                    .ToList();

                if (targetMethods.Count == 0)
                {
                    _logger.Error("Posters for requestable titles could not be enabled: this Emby version is not supported.");
                    return;
                }

                // Looked up by reflection with Public and Static flags, so ImageServicePrefix must
                // stay public static or patching stops here.
                var prefixMethod = typeof(ItemImagesPatcher).GetMethod(
                    nameof(ImageServicePrefix),
                    BindingFlags.Static | BindingFlags.Public);
                if (prefixMethod == null)
                {
                    _logger.Error("Posters for requestable titles could not be enabled: this Emby version is not supported.");
                    return;
                }

                int patched = 0;
                // Each target is patched in its own try, so a failure on Get still lets Head be
                // patched; patched counts only successes.
                foreach (var targetMethod in targetMethods)
                {
                    try
                    {
                        _harmony.Patch(targetMethod, prefix: new HarmonyMethod(prefixMethod));
                        patched++;
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(
                            "Posters for requestable titles could not be enabled: this Emby version is not supported.",
                            ex);
                    }
                }

                if (patched == 0)
                {
                    _logger.Error("Posters for requestable titles could not be enabled: this Emby version is not supported.");
                    return;
                }

                _isPatched = true;
                _logger.Debug($"Patched {patched} image endpoint(s)");
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Posters for requestable titles could not be enabled: this Emby version is not supported.", ex);
            }
        }

        public void RemovePatches()
        {
            try
            {
                // Nothing to undo when ApplyPatches never succeeded.
                if (!_isPatched || _harmony == null)
                {
                    return;
                }

                _logger.Debug("Removing image patches");
                // Removes only the patches registered under this id and leaves other Harmony
                // users' patches in place.
                _harmony.UnpatchAll("com.midara.emby.imagepatch");
                _isPatched = false;
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Posters for requestable titles could not be disabled.", ex);
            }
        }

        // Intercepts Emby's image endpoints. Requests for requestable items are answered from
        // TMDB; any other item falls through to Emby's own handler.
        public static bool ImageServicePrefix(ref object __result, object request, object __instance, MethodBase __originalMethod)
        {
            // Follows Harmony prefix rules: returning true runs Emby's original method, returning
            // false skips it and hands __result to the caller instead.
            ILogger logger = Plugin.Instance?.Logger;

            try
            {
                // Request types name the id property differently, so Id is tried first and ItemId
                // second.
                object idValue = PatchingHelpers.GetPropertyValue(request, "Id") ?? PatchingHelpers.GetPropertyValue(request, "ItemId");
                if (idValue == null)
                {
                    return true;
                }

                string itemId = idValue.ToString();
                // Ids that are not virtual belong to real library items and are left to Emby.
                if (string.IsNullOrEmpty(itemId) || !VirtualIdHelper.IsVirtualId(itemId))
                {
                    return true;
                }

                // The image type is read from Type, or from ImageType when Type is absent.
                object typeValue = PatchingHelpers.GetPropertyValue(request, "Type") ?? PatchingHelpers.GetPropertyValue(request, "ImageType");
                if (typeValue == null)
                {
                    logger?.Debug($"Image type is missing for requestable item {itemId}");
                    return true;
                }

                string imageType = typeValue.ToString();
                if (string.IsNullOrEmpty(imageType))
                {
                    logger?.Debug($"Image type is empty for requestable item {itemId}");
                    return true;
                }

                // When no TMDB URL is known for this item and type, Emby's own handler answers.
                string imageUrl = TmdbImageCache.GetImageUrl(itemId, imageType);
                if (string.IsNullOrEmpty(imageUrl))
                {
                    return true;
                }

                // Get and Head share this prefix, so the patched method's name tells them apart
                // and lets the static result leave out the body for HEAD.
                bool isHeadRequest = string.Equals(__originalMethod.Name, "Head", StringComparison.Ordinal);
                ImageOutput output = GetRequestedOutput(request, __instance, itemId, imageType);
                // The Task itself becomes the result without being awaited here, so errors raised
                // inside ServeImageAsync travel through that Task and never reach the catch below.
                __result = ServeImageAsync(
                    __instance,
                    itemId,
                    imageType,
                    imageUrl,
                    output,
                    isHeadRequest);
                return false;
            }
            catch (Exception ex)
            {
                // At most one error is logged per ten minutes under this key, so a failing
                // endpoint cannot flood the log.
                if (LogThrottle.ShouldLog("tmdb-image-request-failed", TimeSpan.FromMinutes(10)))
                {
                    logger?.ErrorException("Posters for requestable titles could not be served.", ex);
                }

                return true;
            }
        }

        /// <summary>
        /// Compares the leading signature bytes of each format; every length guard keeps the index
        /// checks inside the array. Anything unrecognized, including an empty array, becomes
        /// application/octet-stream.
        /// </summary>
        private static string DetectMime(byte[] data)
        {
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) return "image/jpeg";
            if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) return "image/png";
            if (data.Length >= 6 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46) return "image/gif";
            if (data.Length >= 12 && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46
                                  && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50) return "image/webp";
            return "application/octet-stream";
        }

        /// <summary>
        /// Both entries name the same service and request type, so a GET and a HEAD for the same
        /// image get the same handling.
        /// </summary>
        internal static readonly (string Type, string Method, string RequestTypeName)[] Targets =
        {
            (
                "Emby.Api.Images.ImageService",
                "Get",
                "Emby.Api.Images.GetItemImage"
            ),
            (
                "Emby.Api.Images.ImageService",
                "Head",
                "Emby.Api.Images.GetItemImage"
            )
        };

        /// <summary>
        /// A size field that is absent reads as 0, meaning no limit. The format comes from an
        /// explicit Format if one is given, otherwise WebP for capable clients, otherwise JPEG.
        /// Quality is clamped to 10 through 100, so 5 becomes 10 and 150 becomes 100.
        /// </summary>
        private static ImageOutput GetRequestedOutput(object request, object service, string itemId, string imageType)
        {
            var plugin = Plugin.Instance;
            var options = plugin != null ? plugin.GetSeerrStyleOptions() : new SeerrStyleOptions();

            SKEncodedImageFormat? requestedFormat = ReadFormat(PatchingHelpers.GetPropertyValue(request, "Format") as string);
            int width = ReadInt(request, "Width");
            int height = ReadInt(request, "Height");
            int maxWidth = ReadInt(request, "MaxWidth");
            int maxHeight = ReadInt(request, "MaxHeight");
            // The client is consulted only when no format was requested, so an explicit format
            // always wins.
            bool webpForCapableClient = requestedFormat is null && ClientAcceptsWebp(service);

            return new ImageOutput(
                width,
                height,
                maxWidth,
                maxHeight,
                requestedFormat ?? (webpForCapableClient ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg),
                requestedFormat.HasValue,
                Math.Clamp(options.PosterQuality, MinQuality, MaxQuality),
                ResolveOverlay(itemId, imageType));
        }

        /// <summary>
        /// Any value that is not a boxed int, including null, reads as 0.
        /// </summary>
        private static int ReadInt(object request, string propertyName)
        {
            return PatchingHelpers.GetPropertyValue(request, propertyName) is int value ? value : 0;
        }

        /// <summary>
        /// Trims and ignores case, so " JPG " gives Jpeg; an unknown value such as "gif" gives null
        /// and the default choice applies.
        /// </summary>
        private static SKEncodedImageFormat? ReadFormat(string format)
        {
            return format?.Trim().ToLowerInvariant() switch
            {
                "jpg" => SKEncodedImageFormat.Jpeg,
                "jpeg" => SKEncodedImageFormat.Jpeg,
                "png" => SKEncodedImageFormat.Png,
                "webp" => SKEncodedImageFormat.Webp,
                _ => null
            };
        }

        /// <summary>
        /// Checked in order: an accept query parameter containing webp, then any Accept header type
        /// containing image/webp, then a user agent containing both listed substrings. A service
        /// that is not a BaseApiService, or has no request, counts as not capable.
        /// </summary>
        private static bool ClientAcceptsWebp(object service)
        {
            var request = (service as MediaBrowser.Controller.Api.BaseApiService)?.Request;
            if (request is null)
            {
                return false;
            }

            string accept = request.QueryString?["accept"];
            if (!string.IsNullOrEmpty(accept) &&
                accept.IndexOf("webp", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (request.AcceptTypes != null &&
                request.AcceptTypes.Any(type => type != null && type.IndexOf("image/webp", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            string userAgent = request.UserAgent ?? string.Empty;
            return userAgent.IndexOf("crosswalk", StringComparison.OrdinalIgnoreCase) >= 0
                && userAgent.IndexOf("android", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An overlay is built only for Primary images of items the tracker reports as requested,
        /// and only when the logo overlay is enabled. A status with no icon file gives null, and
        /// the image is rendered plain.
        /// </summary>
        private static StatusOverlay ResolveOverlay(string itemId, string imageType)
        {
            if (!imageType.Equals("Primary", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var plugin = Plugin.Instance;
            SeerrStatusTracker tracker = plugin?.GetSeerrStatusTracker();
            if (plugin is null || tracker is null || !tracker.IsRequested(itemId))
            {
                return null;
            }

            var options = plugin.GetSeerrStyleOptions();
            if (options == null || !options.EnableLogoOverlay)
            {
                return null;
            }

            int status = tracker.GetStatus(itemId);
            string iconFile = GetStatusFilename(status);
            return iconFile is null
                ? null
                : new StatusOverlay(status, iconFile, options);
        }

        /// <summary>
        /// Carries everything that shapes the output bytes; ServeImageAsync and RenderImage both
        /// read it.
        /// </summary>
        private sealed record ImageOutput(
            int Width,
            int Height,
            int MaxWidth,
            int MaxHeight,
            SKEncodedImageFormat Format,
            bool FormatRequested,
            int Quality,
            StatusOverlay Overlay)
        {
            public string GetCacheKey(string sourceKey)
            {
                // For example, source key <id>_Primary with Width 300, no other limits, Jpeg,
                // quality 90 and no overlay gives <id>_Primary_300x0_0x0_Jpeg_90_plain.
                return $"{sourceKey}_{Width}x{Height}_{MaxWidth}x{MaxHeight}_{Format}_{Quality}_{Overlay?.CacheKey ?? "plain"}";
            }
        }

        private sealed record StatusOverlay(
            int Status,
            string IconFile,
            SeerrStyleOptions Style)
        {
            /// <summary>
            /// The style settings are part of the key, so changing the icon size, padding,
            /// alignment, opacity or icon folder yields new cache entries rather than stale
            /// overlays.
            /// </summary>
            public string CacheKey =>
                $"s{Status}_{Style.LogoSize}_{Style.EdgePadding}_{Style.OverlayAlignment}_{Style.LogoOpacity}_{Style.StatusIconsPath}";
        }

        /// <summary>
        /// Returns either Emby's static result or a plain MemoryStream; a failed download becomes a
        /// resource-not-found exception on the returned Task.
        /// </summary>
        private static async Task<object> ServeImageAsync(
            object service,
            string itemId,
            string imageType,
            string imageUrl,
            ImageOutput output,
            bool isHeadRequest)
        {
            ILogger logger = Plugin.Instance?.Logger;
            string sourceKey = GetSourceKey(itemId, imageType);
            string outputKey = output.GetCacheKey(sourceKey);

            // The rendered output is looked up first, so a repeat request with the same sizes,
            // format and overlay skips decoding entirely.
            byte[] imageData = TmdbImageCache.GetCachedImageData(outputKey);
            if (imageData is null)
            {
                // The raw source bytes come next; they may already be cached by an earlier request
                // or by PrefetchPosters.
                byte[] source = TmdbImageCache.GetCachedImageData(sourceKey);
                if (source is null)
                {
                    try
                    {
                        // WaitAsync stops only this request's wait after InteractiveTimeout; the
                        // shared download keeps running and FetchAsync still caches its bytes, so
                        // a later request can find them.
                        source = await DownloadAsync(imageUrl, sourceKey)
                            .WaitAsync(InteractiveTimeout)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        LogDownloadFailure(ex, logger);
                        // Any download failure, the two-second timeout included, is surfaced as
                        // Emby's not-found error instead of the raw exception.
                        throw new MediaBrowser.Common.Extensions.ResourceNotFoundException(
                            $"The TMDB image of {itemId} is unavailable");
                    }
                }

                // RenderImage hands back the very same array when nothing needed changing or
                // rendering failed.
                imageData = RenderImage(itemId, source, output, logger);
                // When the source came back unchanged, nothing is stored under the output key,
                // which keeps a second copy of the source out of the cache.
                if (!ReferenceEquals(imageData, source))
                {
                    TmdbImageCache.CacheImageData(outputKey, imageData);
                }
            }

            // Emby's static result handles the caching headers, HEAD and range requests; without a
            // result factory or request, the bytes are returned as a bare stream.
            if (service is MediaBrowser.Controller.Api.BaseApiService baseApi
                && baseApi.ResultFactory != null
                && baseApi.Request != null)
            {
                // MD5 gives exactly 16 bytes, the size of a Guid. Including the length means
                // different bytes under the same output key get a different cache key.
                var options = new MediaBrowser.Controller.Net.StaticResultOptions
                {
                    CacheKey = new Guid(MD5.HashData(
                        Encoding.UTF8.GetBytes($"{outputKey}|{imageData.Length}"))),
                    ContentType = DetectMime(imageData),
                    CacheDuration = TimeSpan.FromDays(1),
                    ContentLength = imageData.Length,
                    IsHeadRequest = isHeadRequest,
                    ContentFactory = (offset, length, _) => Task.FromResult(new MediaBrowser.Model.IO.StreamHandler
                    {
                        Stream = new MemoryStream(
                            imageData,
                            (int)offset,
                            imageData.Length - (int)offset,
                            writable: false),
                        Length = imageData.Length - offset,
                        TotalLength = imageData.Length
                    })
                };
                // Vary on Accept, since the chosen format can depend on the Accept header.
                options.ResponseHeaders["Vary"] = "Accept";
                options.ResponseHeaders["transferMode.dlna.org"] = "Interactive";
                return await baseApi.ResultFactory.GetStaticResult(baseApi.Request, options).ConfigureAwait(false);
            }

            return new MemoryStream(imageData);
        }

        /// <summary>
        /// Returns the source unchanged when no change is needed, when decoding or encoding yields
        /// nothing, or when any step throws.
        /// </summary>
        private static byte[] RenderImage(string itemId, byte[] source, ImageOutput output, ILogger logger)
        {
            try
            {
                // DecodeBounds reads only the header, so unchanged images are never fully decoded.
                SKImageInfo bounds = SKBitmap.DecodeBounds(source);
                if (bounds.Width <= 0 || bounds.Height <= 0)
                {
                    return source;
                }

                (int targetWidth, int targetHeight) = GetTargetSize(bounds.Width, bounds.Height, output);
                bool isResized = targetWidth != bounds.Width || targetHeight != bounds.Height;
                // A transcode happens only for an explicitly requested format. For example, with
                // no Format, a WebP-capable client, a JPEG source, no resize and no overlay, the
                // JPEG source is served as is.
                bool isTranscoded = output.FormatRequested && DetectMime(source) != MimeOf(output.Format);
                if (output.Overlay is null && !isResized && !isTranscoded)
                {
                    return source;
                }

                using SKBitmap bitmap = SKBitmap.Decode(source);
                if (bitmap is null)
                {
                    logger?.Debug($"The TMDB image of requestable item {itemId} could not be decoded; it was served as is");
                    return source;
                }

                // Opaque sources stay opaque; anything else gets premultiplied alpha so
                // transparency survives drawing.
                SKAlphaType alphaType = bitmap.AlphaType == SKAlphaType.Opaque
                    ? SKAlphaType.Opaque
                    : SKAlphaType.Premul;

                using var surface = SKSurface.Create(
                    new SKImageInfo(targetWidth, targetHeight, SKImageInfo.PlatformColorType, alphaType));
                SKCanvas canvas = surface.Canvas;

                using (var paint = new SKPaint
                {
                    IsAntialias = true,
                    FilterQuality = SKFilterQuality.High
                })
                {
                    // Drawing into the full target rectangle scales the whole image; its aspect
                    // ratio was already fixed by GetTargetSize.
                    canvas.DrawBitmap(bitmap, new SKRect(0, 0, targetWidth, targetHeight), paint);
                }

                if (output.Overlay != null)
                {
                    DrawStatusIcon(canvas, targetWidth, targetHeight, output.Overlay, logger);
                }

                using SKImage image = surface.Snapshot();
                using SKData encoded = image.Encode(output.Format, output.Quality)
                    ?? image.Encode(SKEncodedImageFormat.Jpeg, output.Quality);
                return encoded?.ToArray() ?? source;
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog("tmdb-image-render-failed", TimeSpan.FromMinutes(10)))
                {
                    logger?.ErrorException("Posters for requestable titles could not be resized; they are served at TMDB's size.", ex);
                }

                return source;
            }
        }

        /// <summary>
        /// For example, a 1000x1500 source with Width 300 becomes 300x450; adding MaxHeight 400
        /// gives width 300*400/450, so 267x400 after rounding. Width and Height together fit the
        /// image inside that box using the smaller ratio. The image is never enlarged: Width 2000
        /// keeps 1000x1500.
        /// </summary>
        private static (int Width, int Height) GetTargetSize(int sourceWidth, int sourceHeight, ImageOutput output)
        {
            double width = sourceWidth;
            double height = sourceHeight;
            if (output.Width > 0 && output.Height > 0)
            {
                double ratio = Math.Min(output.Width / width, output.Height / height);
                width *= ratio;
                height *= ratio;
            }
            else if (output.Width > 0)
            {
                height *= output.Width / width;
                width = output.Width;
            }
            else if (output.Height > 0)
            {
                width *= output.Height / height;
                height = output.Height;
            }

            // MaxHeight is applied before MaxWidth, and each limit scales both dimensions, so the
            // aspect ratio holds.
            if (output.MaxHeight > 0 && height > output.MaxHeight)
            {
                width *= output.MaxHeight / height;
                height = output.MaxHeight;
            }

            if (output.MaxWidth > 0 && width > output.MaxWidth)
            {
                height *= output.MaxWidth / width;
                width = output.MaxWidth;
            }

            // Reaching or exceeding the source in either dimension returns the exact source size,
            // so a needless resize is not triggered; otherwise each side is at least 1 pixel.
            return width >= sourceWidth || height >= sourceHeight
                ? (sourceWidth, sourceHeight)
                : (Math.Max(1, (int)Math.Round(width)), Math.Max(1, (int)Math.Round(height)));
        }

        /// <summary>
        /// Every format other than Png and Webp maps to JPEG, which covers all values ReadFormat
        /// can produce.
        /// </summary>
        private static string MimeOf(SKEncodedImageFormat format)
        {
            return format switch
            {
                SKEncodedImageFormat.Png => "image/png",
                SKEncodedImageFormat.Webp => "image/webp",
                _ => "image/jpeg"
            };
        }

        /// <summary>
        /// Sizes and padding are proportional to the smaller edge, with MaxQuality serving as the
        /// 100 percent divisor. For example, on 300x450 with LogoSize 20 and EdgePadding 5, a
        /// 128x64 icon is drawn 120x60 with 15 px padding; with TopRight it is placed at left 165,
        /// top 15.
        /// </summary>
        private static void DrawStatusIcon(
            SKCanvas canvas,
            int width,
            int height,
            StatusOverlay overlay,
            ILogger logger)
        {
            using SKBitmap icon = LoadStatusIcon(overlay, logger);
            if (icon is null)
            {
                return;
            }

            var style = overlay.Style;
            int smallerEdge = Math.Min(width, height);
            // LogoSize is the icon's height as a percentage of the image's smaller edge; the
            // 8px floor keeps it visible on very small posters.
            int iconHeight = Math.Max(smallerEdge * style.LogoSize / MaxQuality, 8);
            // The icon keeps its own aspect ratio; an icon with zero height falls back to a
            // square.
            int iconWidth = icon.Height > 0
                ? (int)Math.Round(iconHeight * ((float)icon.Width / icon.Height))
                : iconHeight;
            int padding = smallerEdge * style.EdgePadding / MaxQuality;

            float left;
            float top;
            // TopCenter centers the icon horizontally; every other alignment that is not a Right
            // one is placed on the left, and every one that is not a Bottom one on the top.
            if (style.OverlayAlignment == Configuration.Enums.IconAlignment.TopCenter)
            {
                left = (width - iconWidth) / 2f;
                top = padding;
            }
            else
            {
                bool right = style.OverlayAlignment == Configuration.Enums.IconAlignment.TopRight ||
                             style.OverlayAlignment == Configuration.Enums.IconAlignment.BottomRight;
                bool bottom = style.OverlayAlignment == Configuration.Enums.IconAlignment.BottomLeft ||
                              style.OverlayAlignment == Configuration.Enums.IconAlignment.BottomRight;
                left = right ? width - padding - iconWidth : padding;
                top = bottom ? height - padding - iconHeight : padding;
            }

            using var paint = new SKPaint
            {
                IsAntialias = true,
                FilterQuality = SKFilterQuality.Medium
            };
            // Opacity is a percentage; 100 or more draws fully opaque, and 50 gives alpha
            // 255*50/100 = 127 after integer division.
            if (style.LogoOpacity < MaxQuality)
            {
                paint.Color = paint.Color.WithAlpha((byte)(255 * style.LogoOpacity / MaxQuality));
            }

            canvas.DrawBitmap(
                icon,
                new SKRect(left, top, left + iconWidth, top + iconHeight),
                paint);
        }

        /// <summary>
        /// The configured folder is tried first, then the built-in icon. The caller owns and
        /// disposes the returned bitmap. Read failures are logged at most once an hour for each
        /// path.
        /// </summary>
        private static SKBitmap LoadStatusIcon(StatusOverlay overlay, ILogger logger)
        {
            string directory = overlay.Style.StatusIconsPath;
            if (!string.IsNullOrEmpty(directory))
            {
                string path = Path.Combine(directory, overlay.IconFile);
                if (File.Exists(path))
                {
                    try
                    {
                        SKBitmap bitmap = SKBitmap.Decode(path);
                        if (bitmap != null)
                        {
                            return bitmap;
                        }

                        if (LogThrottle.ShouldLog("status-icon-invalid:" + path, TimeSpan.FromHours(1)))
                        {
                            logger?.Warn($"The Seerr status icon at {path} could not be read. Check the status icons folder in the Seerr settings.");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (LogThrottle.ShouldLog("status-icon-invalid:" + path, TimeSpan.FromHours(1)))
                        {
                            logger?.Warn($"The Seerr status icon at {path} could not be read ({ex.Message}). Check the status icons folder in the Seerr settings.");
                        }
                    }
                }
            }

            SKBitmap fallback = LoadEmbeddedLogo(overlay.IconFile, logger);
            if (fallback is null)
            {
                string folder = directory ?? string.Empty;
                string display = string.IsNullOrWhiteSpace(folder) ? "the configured status icons folder" : folder;
                // The throttle key includes the folder, so each distinct missing folder warns at
                // most once an hour.
                if (LogThrottle.ShouldLog("status-icon-missing:" + folder, TimeSpan.FromHours(1)))
                {
                    logger?.Warn($"The Seerr status icon {overlay.IconFile} was not found in {display}. Check the status icons folder in the Seerr settings.");
                }
            }

            return fallback;
        }

        /// <summary>
        /// The request-side wait is shorter than the HttpClient timeout, so slow downloads go on
        /// filling the cache after the request has given up.
        /// </summary>
        private static readonly TimeSpan InteractiveTimeout = TimeSpan.FromSeconds(2);

        private const int MinQuality = 10;
        private const int MaxQuality = 100;
        private const int PrefetchConcurrency = 4;
        /// <summary>
        /// At most four prefetch downloads run at once; interactive requests do not take a slot.
        /// </summary>
        private static readonly SemaphoreSlim _prefetchSlots = new(PrefetchConcurrency);

        // One TMDB GET per source image: the lazy shares a single GET between concurrent
        // requests for the same image.
        private static readonly ConcurrentDictionary<string, Lazy<Task<byte[]>>> _downloads = new();

        /// <summary>
        /// A single shared client is used for every TMDB download, with a 10-second limit on each
        /// one.
        /// </summary>
        private static readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Only Primary posters with a known URL are prefetched. Items already downloading or
        /// cached are skipped, and each remaining one starts in the background without being
        /// awaited.
        /// </summary>
        internal static void PrefetchPosters(IEnumerable<string> itemIds)
        {
            foreach (string itemId in itemIds)
            {
                string imageUrl = TmdbImageCache.GetImageUrl(itemId, "Primary");
                if (string.IsNullOrEmpty(imageUrl))
                {
                    continue;
                }

                string sourceKey = GetSourceKey(itemId, "Primary");
                // This check is not atomic, but if two calls both pass it, DownloadAsync still
                // shares a single in-flight GET.
                if (!_downloads.ContainsKey(sourceKey) &&
                    TmdbImageCache.GetCachedImageData(sourceKey) == null)
                {
                    _ = Task.Run(() => PrefetchAsync(imageUrl, sourceKey));
                }
            }
        }

        private static async Task PrefetchAsync(string imageUrl, string sourceKey)
        {
            // The slot is released in finally, so a failed download cannot use up the four slots.
            await _prefetchSlots.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after waiting for a slot, since a request may have cached the
                // image in the meantime.
                if (TmdbImageCache.GetCachedImageData(sourceKey) == null)
                {
                    await DownloadAsync(imageUrl, sourceKey).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                LogDownloadFailure(ex, Plugin.Instance?.Logger);
            }
            finally
            {
                _prefetchSlots.Release();
            }
        }

        private static Task<byte[]> DownloadAsync(string imageUrl, string sourceKey)
        {
            // GetOrAdd may build a spare Lazy under a race, but only the stored one is used, and
            // its Value starts FetchAsync once.
            return _downloads.GetOrAdd(sourceKey, key => new Lazy<Task<byte[]>>(() => FetchAsync(imageUrl, key))).Value;
        }

        /// <summary>
        /// An empty body counts as a failure. The in-flight entry is removed in finally, after
        /// success or failure alike, so failures are not remembered and the next request tries
        /// again; successful bytes are found through TmdbImageCache.
        /// </summary>
        private static async Task<byte[]> FetchAsync(string imageUrl, string sourceKey)
        {
            try
            {
                byte[] imageData = await _httpClient.GetByteArrayAsync(imageUrl).ConfigureAwait(false);
                if (imageData.Length == 0)
                {
                    throw new InvalidDataException("TMDB returned an empty image");
                }

                TmdbImageCache.CacheImageData(sourceKey, imageData);
                return imageData;
            }
            finally
            {
                _downloads.TryRemove(sourceKey, out _);
            }
        }

        private static void LogDownloadFailure(Exception ex, ILogger logger)
        {
            // Prefetch and interactive failures share one key, so at most one warning is logged
            // per ten minutes between them.
            if (!LogThrottle.ShouldLog("tmdb-image-download-failed", TimeSpan.FromMinutes(10)))
            {
                return;
            }

            // InvalidDataException comes from FetchAsync's empty-body check; anything else, such
            // as the WaitAsync timeout, is reported as TMDB being unreachable.
            logger?.Warn(ex is InvalidDataException
                ? "TMDB returned an empty image. Posters for requestable titles may be unavailable until TMDB recovers."
                : $"TMDB can't be reached ({ex.Message}). Posters for requestable titles may be unavailable until it's back.");
        }

        private static string GetSourceKey(string itemId, string imageType)
        {
            // For example, "<id>_Primary"; the prefetch path and the serving path build the same
            // key, so prefetched bytes are found when the image is requested.
            return $"{itemId}_{imageType}";
        }

        /// <summary>
        /// The resource name is the embedded Icons namespace plus the file name. Missing,
        /// unreadable and throwing cases share one hourly log key and all return null.
        /// </summary>
        private static SKBitmap LoadEmbeddedLogo(string filename, ILogger logger)
        {
            try
            {
                string resourceName = $"MidaRa.Assets.Icons.{filename}";
                using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    if (LogThrottle.ShouldLog("status-icon-resource-failed", TimeSpan.FromHours(1)))
                    {
                        logger?.Error("Built-in Seerr status icons are missing. Reinstall MidaRa.");
                    }

                    return null;
                }

                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                memory.Position = 0;
                SKBitmap icon = SKBitmap.Decode(memory);
                if (icon == null && LogThrottle.ShouldLog("status-icon-resource-failed", TimeSpan.FromHours(1)))
                {
                    logger?.Error("Built-in Seerr status icons could not be read. Reinstall MidaRa.");
                }

                return icon;
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog("status-icon-resource-failed", TimeSpan.FromHours(1)))
                {
                    logger?.ErrorException("Built-in Seerr status icons could not be loaded. Reinstall MidaRa.", ex);
                }

                return null;
            }
        }

        private static string GetStatusFilename(int status)
        {
            // Statuses 2 through 5 each have an icon file; any other value, such as 1, gives null,
            // so ResolveOverlay adds no overlay.
            return status switch
            {
                2 => "pending.png",
                3 => "processing.png",
                4 => "partially_available.png",
                5 => "available.png",
                _ => null
            };
        }
    }
}
