using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Services.License;
using MidaRa.Services.Seerr;
using MidaRa.Services.Seerr.Models;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Session;
using Microsoft.Win32;

namespace MidaRa.Patching
{
    /// <summary>
    /// Handles movie and TV show item details via Harmony patches on Emby API services.
    /// Patches: GetItem, MarkFavoriteItem, UnmarkFavoriteItem, GetSpecialFeatures, GetLocalTrailers, GetAdditionalParts
    /// </summary>
    public class ItemDetailsPatcher
    {
        /// <summary>
        /// How long opening a requestable title's page waits for the title's details.
        /// </summary>
        private static readonly TimeSpan InteractiveTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// How long a request is followed, from the monthly count to Seerr's answer, before it
        /// is given up on.
        /// </summary>
        private static readonly TimeSpan RequestBudget = TimeSpan.FromSeconds(8);

        /// <summary>
        /// How long a title's details are reused for the requestable page and the listings.
        /// </summary>
        private static readonly TimeSpan DetailsCacheDuration = TimeSpan.FromMinutes(15);

        /// <summary>
        /// How long a details fetch may take before it is given up on, rather than awaiting the
        /// HTTP client's own, far longer timeout.
        /// </summary>
        private static readonly TimeSpan DetailsFetchBudget = TimeSpan.FromSeconds(15);

        /// <summary>
        /// TMDB ids answer for movies and TV series at once and can overlap, so the cache is keyed by
        /// the media type as well: an item list or an item page must never be answered with a
        /// different media type's details.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (Task<SeerrMediaDetails?> Task, DateTime UtcTime)> _detailsCache = new(StringComparer.Ordinal);

        /// <summary>
        /// Counted in keys, one per media type and TMDB id pair.
        /// </summary>
        private const int DetailsCacheCapacity = 2000;

        private readonly ILogger _logger;
        private Harmony? _harmony;
        private bool _isPatched;

        /// <summary>
        /// The API class every patched endpoint lives in, named in one place so a host that no
        /// longer recognises its own methods is detected in a single pass rather than by absence.
        /// </summary>
        internal const string HostType = "Emby.Api.UserLibrary.UserLibraryService";

        /// <summary>
        /// The patched endpoints: the service method, its request type, the prefix that replaces
        /// it, and whether the Seerr features cannot work without it.
        /// </summary>
        internal static readonly (string MethodName, string RequestTypeName, string PrefixName, bool Required)[] Targets =
        {
            ("Get", "Emby.Api.UserLibrary.GetItem", "UserServiceGetItemPrefix", true),
            ("Post", "Emby.Api.UserLibrary.MarkFavoriteItem", "FavoriteServicePostPrefix", true),
            ("Any", "Emby.Api.UserLibrary.UnmarkFavoriteItem", "UnmarkFavoritePrefix", false),
            ("Get", "Emby.Api.UserLibrary.GetSpecialFeatures", "NoExtrasPrefix", false),
            ("Get", "Emby.Api.UserLibrary.GetLocalTrailers", "NoExtrasPrefix", false),
            ("Get", "Emby.Api.UserLibrary.GetAdditionalParts", "NoAdditionalPartsPrefix", false)
        };

        public ItemDetailsPatcher(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Applies Harmony patches to item details endpoints
        /// </summary>
        public void ApplyPatches()
        {
            try
            {
                if (_isPatched)
                {
                    _logger.Debug("Item details patches already applied");
                    return;
                }

                // If the host no longer recognises a required method, none of the Seerr features
                // can work through that route, and saying so once, plainly, is what makes the
                // cause findable.
                var resolvedTargets = Targets
                    .Select(t => (Required: t.Required, Source: PatchingHelpers.ResolveTarget(HostType, t.MethodName, t.RequestTypeName, _logger), Replacement: typeof(ItemDetailsPatcher).GetMethod(t.PrefixName, BindingFlags.Public | BindingFlags.Static)))
                    .ToList();
                // Nothing is patched if any required target or its prefix is missing, so optional
                // endpoints are never patched alone. Prefixes are looked up by name as public
                // static methods, so renaming one without updating Targets makes this check fail.
                if (resolvedTargets.Any(t => t.Required && (t.Source == null || t.Replacement == null)))
                {
                    // Named as the user experiences it rather than by the class name.
                    _logger.Error("Seerr requests could not be enabled: this Emby version is not supported.");
                    return;
                }

                // This id must match the one given to UnpatchAll in RemovePatches, which removes
                // only patches registered under it.
                _harmony = new Harmony("com.midara.emby.itemdetails");
                int patchedCount = 0;

                foreach (var target in resolvedTargets)
                {
                    // Optional targets that did not resolve are skipped, and a throw from one
                    // patch does not stop the others.
                    if (target.Source != null && target.Replacement != null)
                    {
                        try
                        {
                            // A prefix that returns false skips the original method and its result
                            // is used instead; one that returns true lets Emby run as normal.
                            _harmony.Patch(target.Source, prefix: new HarmonyMethod(target.Replacement));
                            patchedCount++;
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorException("Part of the Seerr request handling could not be enabled: this Emby version is not supported.", ex);
                        }
                    }
                }

                // With nothing patched, _isPatched stays false, so a later call tries again.
                if (patchedCount == 0)
                {
                    _logger.Error("Seerr requests could not be enabled: this Emby version is not supported.");
                    return;
                }

                _isPatched = true;
                _logger.Debug($"Patched {patchedCount} item details endpoint(s)");
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Seerr requests could not be enabled: this Emby version is not supported.", ex);
            }
        }

        /// <summary>
        /// Removes applied Harmony patches
        /// </summary>
        public void RemovePatches()
        {
            try
            {
                if (!_isPatched || _harmony == null)
                {
                    return;
                }

                _logger.Debug("Removing item details patches");
                _harmony.UnpatchAll("com.midara.emby.itemdetails");
                // Reset so ApplyPatches can patch again with a new Harmony instance.
                _isPatched = false;
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Seerr request handling could not be disabled.", ex);
            }
        }

        /// <summary>
        /// UserServiceGetItemPrefix intercepts UUID-keyed movie and TV show requests.
        /// </summary>
        public static bool UserServiceGetItemPrefix(ref object __result, object request, object __instance, MethodInfo __originalMethod)
        {
            // Read by reflection because the request types are only known by name; a missing or
            // non-string Id leaves the call to Emby.
            var id = PatchingHelpers.GetPropertyValue(request, "Id") as string;
            if (string.IsNullOrEmpty(id) || !VirtualIdHelper.IsVirtualId(id))
            {
                return true; // Let original Emby handle real item IDs
            }

            try
            {
                // The prefix only starts the task and hands it back as the result. Failures after
                // the first await are stored in the task and never reach this catch; only
                // synchronous ones fall back to Emby.
                var session = PatchingHelpers.TryGetSession(__instance, Plugin.Instance?.Logger);
                __result = BuildRequestableItemAsync(id, session, EmbyRequestRules.RequestToken(__instance));
                return false; // Skip original Emby method for virtual UUIDs
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog("tmdb-item-page-failed"))
                {
                    Plugin.Instance?.Logger?.ErrorException("Requestable title pages could not be shown.", ex);
                }
                return true; // Fall back to original Emby method
            }
        }

        /// <summary>
        /// FavoriteServicePostPrefix intercepts POST requests (Request Button).
        /// Sends TMDB ID to Seerr to create a new request.
        /// </summary>
        public static bool FavoriteServicePostPrefix(ref object __result, object request, object __instance, MethodInfo __originalMethod)
        {
            var id = PatchingHelpers.GetPropertyValue(request, "Id") as string;
            if (string.IsNullOrEmpty(id) || !VirtualIdHelper.IsVirtualId(id))
            {
                return true; // Let original Emby handle real item IDs
            }

            try
            {
                var session = PatchingHelpers.TryGetSession(__instance, Plugin.Instance?.Logger);
                __result = SendRequestAsync(id, session, EmbyRequestRules.RequestToken(__instance));
                return false; // Skip original Emby method for virtual UUIDs
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog("tmdb-request-button-failed"))
                {
                    Plugin.Instance?.Logger?.ErrorException("The Seerr request button could not be handled.", ex);
                }
                return true; // Fall back to original Emby method
            }
        }

        /// <summary>
        /// UnmarkFavoritePrefix intercepts DELETE requests (when the native unfavorite UI button is clicked).
        /// Returns the correct request status so requested items stay highlighted.
        /// </summary>
        public static bool UnmarkFavoritePrefix(ref object __result, object request)
        {
            var id = PatchingHelpers.GetPropertyValue(request, "Id") as string;
            if (string.IsNullOrEmpty(id) || !VirtualIdHelper.IsVirtualId(id))
            {
                return true; // Let original Emby handle real item IDs
            }

            // Return the correct request status from tracker
            var status = MidaRa.Plugin.Instance?.GetSeerrStatusTracker()?.GetStatus(id) ?? (int)SeerrMediaStatus.Unknown;
            // IsFavorite follows the tracked status, so unfavouriting a requested title keeps the
            // heart on; nothing is sent to Seerr here.
            __result = new UserItemDataDto
            {
                IsFavorite = IsRequested(status),
                Played = false,
                Key = id
            };
            return false; // Skip original Emby method for virtual UUIDs
        }

        /// <summary>
        /// Extras and trailers of a requestable title answer with an empty list.
        /// </summary>
        public static bool NoExtrasPrefix(ref object __result, object request)
        {
            var id = PatchingHelpers.GetPropertyValue(request, "Id") as string;
            if (string.IsNullOrEmpty(id) || !VirtualIdHelper.IsVirtualId(id))
            {
                return true; // Let original Emby handle real item IDs
            }

            __result = Array.Empty<BaseItemDto>();
            return false; // Skip original Emby method
        }

        /// <summary>
        /// Additional parts of a requestable title answer with an empty result, with a zero total.
        /// </summary>
        public static bool NoAdditionalPartsPrefix(ref object __result, object request)
        {
            var id = PatchingHelpers.GetPropertyValue(request, "Id") as string;
            if (string.IsNullOrEmpty(id) || !VirtualIdHelper.IsVirtualId(id))
            {
                return true; // Let original Emby handle real item IDs
            }

            __result = new QueryResult<BaseItemDto>
            {
                Items = Array.Empty<BaseItemDto>(),
                TotalRecordCount = 0
            };
            return false; // Skip original Emby method
        }

        /// <summary>
        /// Warms the details for the titles a listing is about to show, at most twenty of them.
        /// The fetches run in the background and bound their own waiting, so the listing is
        /// never held up by them.
        /// </summary>
        internal static void PrefetchDetails(IEnumerable<string> itemIds)
        {
            if (Plugin.Instance?.SeerrClient == null)
            {
                return;
            }

            // Twenty ids after filtering, not the first twenty items; the enumeration stops once
            // twenty are found.
            foreach (var id in itemIds.Where(VirtualIdHelper.IsVirtualId).Take(20))
            {
                var resolved = ResolveTmdb(id);
                if (resolved is { } r)
                {
                    // No token here: FetchDetailsAsync bounds the fetch itself. Reading
                    // t.Exception marks a fault as observed, so it never surfaces as an unobserved
                    // task exception.
                    _ = GetDetailsAsync(r.TmdbId, r.MediaType, CancellationToken.None)
                        .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }

        /// <summary>
        /// The page shown for a requestable title: image, name, and a note that the request
        /// heart is how to request it.
        /// </summary>
        private static async Task<object> BuildRequestableItemAsync(string itemId, SessionInfo? session, CancellationToken requestToken)
        {
            var logger = Plugin.Instance?.Logger;
            var seerrStyleOptions = Plugin.Instance?.GetSeerrStyleOptions();
            (string finalDtoName, string finalDtoOverview) = (
                seerrStyleOptions?.RequestableTitle ?? "Requestable",
                seerrStyleOptions?.RequestableDtoOverview ?? "Click the Heart icon to request this item via Seerr."
            );
            // An empty or whitespace notification means no message is sent.
            string finalNotification = seerrStyleOptions?.RequestableNotification ?? "";

            int currentStatus = MidaRa.Plugin.Instance?.GetSeerrStatusTracker()?.GetStatus(itemId) ?? (int)SeerrMediaStatus.Unknown;
            bool isAlreadyRequested = IsRequested(currentStatus);

            string? mediaOverview = null;
            try
            {
                var resolved = ResolveTmdb(itemId);
                if (resolved is { } r)
                {
                    // Bounded: this refresh must never hold up the page being opened, and its
                    // request dies with the page rather than with the server.
                    using var detailsCancellation = CancellationTokenSource.CreateLinkedTokenSource(requestToken);
                    // The linked token ends the wait at two seconds or when the page request is
                    // cancelled, whichever comes first; the shared fetch keeps its own
                    // fifteen-second budget.
                    detailsCancellation.CancelAfter(InteractiveTimeout);
                    var details = await GetDetailsAsync(r.TmdbId, r.MediaType, detailsCancellation.Token).ConfigureAwait(false);
                    if (details != null)
                    {
                        finalDtoName = details.GetDisplayName();
                        mediaOverview = details.Overview;
                    }
                }
            }
            catch (Exception ex)
            {
                // A timed-out wait lands here too, so a slow Seerr logs this warning, throttled,
                // and the page keeps the configured title and message.
                if (LogThrottle.ShouldLog("seerr-item-details-failed"))
                {
                    logger?.Warn($"Seerr can't be reached ({ex.Message}). Requestable title details may be incomplete until it's back.");
                }
            }

            // Without style options the defaults stay. A requested status outside 2 to 5, such as
            // 7, falls back to the pending texts.
            if (seerrStyleOptions != null && isAlreadyRequested)
            {
                (finalDtoOverview, finalNotification) = currentStatus switch
                {
                    2 => (seerrStyleOptions.StatusPendingDtoOverview, seerrStyleOptions.StatusPendingNotification), // PENDING
                    3 => (seerrStyleOptions.StatusProcessingDtoOverview, seerrStyleOptions.StatusProcessingNotification), // PROCESSING
                    4 => (seerrStyleOptions.StatusPartiallyAvailableDtoOverview, seerrStyleOptions.StatusPartiallyAvailableNotification), // PARTIALLY_AVAILABLE
                    5 => (seerrStyleOptions.StatusAvailableDtoOverview, seerrStyleOptions.StatusAvailableNotification), // AVAILABLE
                    _ => (seerrStyleOptions.StatusPendingDtoOverview, seerrStyleOptions.StatusPendingNotification), // fallback
                };
            }

            // 0.666… is 2 divided by 3, a portrait width to height ratio.
            var requestableDto = new BaseItemDto
            {
                Id = itemId,
                Name = finalDtoName,
                Type = "Person",
                Overview = ComposeOverview(finalDtoOverview, mediaOverview),
                ServerId = MidaRa.Plugin.Instance?.ServerId,
                PrimaryImageAspectRatio = 0.6666666666666666
            };

            // Only a title not yet requested carries its own not-favourited state, which keeps
            // the client's request button offering the action.
            if (!isAlreadyRequested)
            {
                requestableDto.UserData = new UserItemDataDto
                {
                    IsFavorite = false,
                    Played = false
                };
            }

            // The tag changes at every request-state transition so Emby's image cache keeps up.
            if (!string.IsNullOrEmpty(TmdbImageCache.GetImageUrl(itemId, "Primary")))
            {
                requestableDto.ImageTags = new Dictionary<ImageType, string>
                {
                    { ImageType.Primary, StableImageTag(itemId, "Primary", currentStatus) }
                };
            }

            if (!string.IsNullOrEmpty(TmdbImageCache.GetImageUrl(itemId, "Backdrop")))
            {
                // Both tags take the same status, so primary and backdrop images change together.
                requestableDto.BackdropImageTags = new[] { StableImageTag(itemId, "Backdrop", currentStatus) };
            }

            // Opening the page is never the request; a configured message is shown to the
            // session that opened it.
            if (!string.IsNullOrWhiteSpace(finalNotification))
            {
                // session cannot be null here, since SendToSession returns before calling send
                // when it is null. The message is shown for 5000 ms, unlike the modal after a
                // request.
                SendToSession(session, sessionManager => sessionManager.SendMessageCommand(
                    null,
                    session!.Id,
                    new MessageCommand
                    {
                        Header = "LucidSearch",
                        Text = finalNotification,
                        TimeoutMs = 5000
                    },
                    CancellationToken.None), "The requestable-title message could not be shown");
            }

            return requestableDto;
        }

        /// <summary>
        /// Announces a message to one app session, fire-and-forget. The work is off the request
        /// path at every step: resolving the session manager is itself a container call, and a
        /// faulting task that nothing observes is treated as fatal on some runtimes.
        /// </summary>
        private static void SendToSession(SessionInfo? session, Func<ISessionManager, Task> send, string failureMessage)
        {
            var logger = Plugin.Instance?.Logger;

            // Without a session no message is sent; the debug note is throttled.
            if (session == null)
            {
                if (LogThrottle.ShouldLog("seerr-session-unknown"))
                {
                    logger?.Debug("The app session of a Seerr action could not be identified; no message was shown.");
                }

                return;
            }

            try
            {
                // Resolving the manager and a synchronous throw from send are both caught below;
                // asynchronous faults are logged by the continuation, which also observes them.
                var manager = Plugin.Instance?.Resolve<ISessionManager>();
                if (manager != null)
                {
                    send(manager).ContinueWith(
                        t => logger?.Debug(failureMessage + ": " + t.Exception?.GetBaseException().Message),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (Exception ex)
            {
                logger?.Debug(failureMessage + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Details of a title on Seerr. Each title's details are needed on every listing that shows
        /// it and on every request, so they are fetched once per fifteen minutes and shared.
        /// </summary>
        private static async Task<SeerrMediaDetails?> GetDetailsAsync(int tmdbId, string mediaType, CancellationToken cancellationToken)
        {
            // Keys look like "movie:603" and "tv:603", so the same TMDB id keeps one entry per
            // media type.
            var key = $"{mediaType}:{tmdbId}";
            // Reused only while younger than fifteen minutes and either still running or finished
            // with a non-null result; a faulted, cancelled or null fetch is fetched again by the
            // next caller. An entry 14 minutes old is shared; one 15 minutes old is refetched.
            if (_detailsCache.TryGetValue(key, out var entry) &&
                DateTime.UtcNow - entry.UtcTime < DetailsCacheDuration &&
                (!entry.Task.IsCompleted || (entry.Task.Status == TaskStatus.RanToCompletion && entry.Task.Result != null)))
            {
                // Waiting for another request's fetch is still bounded by this request's own
                // budget: the cache never exists to make a page wait longer than it can afford.
                return await entry.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            var client = Plugin.Instance?.SeerrClient;
            if (client == null)
            {
                return null;
            }

            var fetch = FetchDetailsAsync(client, tmdbId, mediaType);
            // At the cap the whole cache is dropped rather than trimmed. Callers already waiting
            // keep their own task, and clearing happens before the insert, so the new entry
            // survives.
            if (_detailsCache.Count >= DetailsCacheCapacity)
            {
                _detailsCache.Clear();
            }

            // The timestamp is when the fetch started, so the fifteen minutes run from the start,
            // not from the answer. An expired or failed entry under the same key is overwritten
            // here.
            _detailsCache[key] = (fetch, DateTime.UtcNow);
            // WaitAsync ends only this caller's wait on timeout or cancellation; the fetch keeps
            // running in the cache, so a later caller can still use its result.
            return await fetch.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// One upstream details request, given up on at the budget rather than awaited out. The
        /// timer lives inside the fetch (the client has no per-call timeout), so a request in
        /// flight when it expires is cancelled.
        /// </summary>
        private static async Task<SeerrMediaDetails?> FetchDetailsAsync(SeerrClient client, int tmdbId, string mediaType)
        {
            using var budget = new CancellationTokenSource(DetailsFetchBudget);
            return await client.GetMediaDetailsAsync(tmdbId, mediaType, budget.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// The TMDB id and media type of a title, from the cached mapping of the id, or decoded
        /// from the stand-in item's own id.
        /// </summary>
        private static (int TmdbId, string MediaType)? ResolveTmdb(string itemId)
        {
            // The cached mapping is tried first, then the id VirtualIdHelper decodes, then the
            // item id itself. The result must parse as an invariant integer: "603" gives 603,
            // anything else gives null. Without a mapped media type, "movie" is used.
            var tmdbId = TmdbImageCache.GetTmdbId(itemId);
            if (string.IsNullOrEmpty(tmdbId))
            {
                tmdbId = VirtualIdHelper.TryGetRealId(itemId, out var realId) ? realId : itemId;
            }

            return int.TryParse(tmdbId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                ? (id, TmdbImageCache.GetMediaType(itemId) ?? "movie")
                : null;
        }

        /// <summary>
        /// A request Seerr has accepted: any status above 1 other than 6. The heart, the
        /// added-state, and whether a title is offered a request button all answer from this
        /// one rule.
        /// </summary>
        private static bool IsRequested(int status) => status is > 1 and not 6;

        /// <summary>
        /// An image tag that changes with each status, so image caches are refreshed whenever
        /// the request state of a title changes.
        /// </summary>
        private static string StableImageTag(string itemId, string imageType, int status)
        {
            // The hash only turns "id|Primary|3" into a compact 32-character lowercase hex tag.
            // Changing this format changes every tag, so every image is fetched again.
            var bytes = MD5.HashData(Encoding.UTF8.GetBytes($"{itemId}|{imageType}|{status}"));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// The status message in bold followed by the title's own description, separated by an
        /// HTML line break, which is how Emby's own screens break lines.
        /// </summary>
        private static string ComposeOverview(string message, string? mediaOverview)
        {
            var body = string.IsNullOrWhiteSpace(mediaOverview) ? null : EscapeHtml(mediaOverview!.Trim());
            // Without a status message only the escaped description is returned, or an empty
            // string when there is none.
            if (string.IsNullOrWhiteSpace(message))
            {
                return body ?? string.Empty;
            }

            var status = "<b>" + EscapeHtml(message.Trim()) + "</b>";
            // For message "Pending" and overview "A & B" this gives "<b>Pending</b><br>A &amp; B".
            return body == null ? status : status + "<br>" + body;
        }

        /// <summary>
        /// The ampersand is replaced first so the entities added by the later replacements are not
        /// escaped again.
        /// </summary>
        private static string EscapeHtml(string text) => text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;");

        /// <summary>
        /// The notice shown to one app when a request was not counted, and the matching note
        /// in the server log.
        /// </summary>
        private static string RequestNotCountedMessage(Reservation reservation, string userName, MediaBrowser.Model.Logging.ILogger? logger)
        {
            // ResetsAt is Unix seconds; FromUnixTimeSeconds yields offset zero, so the month and
            // day shown are in UTC. The log line is limited to once an hour.
            if (reservation.Status == ReservationStatus.Denied)
            {
                var resetDate = DateTimeOffset.FromUnixTimeSeconds(reservation.ResetsAt).ToString("MMMM d", CultureInfo.InvariantCulture);
                if (LogThrottle.ShouldLog("seerr-request-limit-reached", TimeSpan.FromHours(1)))
                {
                    logger?.Warn($"A request from {userName} was not sent: this month's {reservation.Limit} requests from Emby are used up. They start again on {resetDate}, or right away with a higher plan.");
                }

                return "This server has used all its requests for this month.";
            }

            // Every other status that is not accepted, including Unavailable when there is no
            // license manager, gets the retry-later message.
            if (LogThrottle.ShouldLog("seerr-request-not-counted"))
            {
                logger?.Warn("A request from " + userName + " was not sent: midara.tv could not be reached to count it.");
            }

            return "Requests are unavailable for a moment. Please try again in a few minutes.";
        }

        /// <summary>
        /// Sends the request to Seerr for the session that made it.
        ///
        /// The monthly count is taken before Seerr is told anything, and the request is refunded
        /// if Seerr then does not accept it.
        /// </summary>
        private static async Task<object> SendRequestAsync(string itemId, SessionInfo? session, CancellationToken requestToken)
        {
            var logger = Plugin.Instance?.Logger;
            // Dashes are stripped to the 32-hex-digit form, which Guid.TryParse in GetUserName
            // also accepts, and which is the form passed to the Seerr user lookup.
            var userId = session?.UserId?.Replace("-", "");
            var userName = GetUserName(userId);
            var requestStyle = Plugin.Instance?.GetSeerrStyleOptions();
            // These defaults are the failure texts and are only replaced on success paths, so any
            // exit through the catch shows the failure message.
            string detailTitle = "❌ Error";
            var notificationHeader = requestStyle?.RequestFailureNotificationTitle ?? "Request";
            var notificationText = requestStyle?.RequestFailureNotificationMessage ?? "Could not send your request. Please try again.";

            // Paths that log their own warning set this so the catch does not log the same failure
            // twice.
            bool handledFailure = false;
            // Non-null only between a successful reservation and Seerr's confirmation; the refund
            // in the catch depends on it being exactly that window.
            Reservation? countedAs = null;

            // Checking, reserving and sending have to fit inside the window the client waits
            // for the verdict.
            using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(requestToken);
            // Eight seconds cover the details lookup, the reservation, the user lookup and the
            // request itself, all on this one token, so a slow details lookup shortens what is
            // left for the rest.
            requestCancellation.CancelAfter(RequestBudget);

            try
            {
                var seerrOptions = Plugin.Instance?.GetSeerrOptions();
                // Any missing setting takes the else branch: nothing is reserved and nothing is
                // sent.
                if (seerrOptions != null && seerrOptions.Enabled &&
                    !string.IsNullOrWhiteSpace(seerrOptions.BaseUrl) && !string.IsNullOrWhiteSpace(seerrOptions.Email) && !string.IsNullOrWhiteSpace(seerrOptions.Password))
                {
                    var statusTracker = Plugin.Instance?.GetSeerrStatusTracker();
                    var currentStatus = statusTracker?.GetStatus(itemId) ?? (int)SeerrMediaStatus.Unknown;

                    var client = Plugin.Instance?.SeerrClient;
                    if (client == null)
                    {
                        logger?.Warn("Seerr is not set up; the request was not sent.");
                        handledFailure = true;
                        // Thrown so this path ends in the shared catch, and GoHome and the failure
                        // message are still sent.
                        throw new Exception("Seerr is not set up");
                    }

                    var resolved = ResolveTmdb(itemId)
                        ?? throw new FormatException("The title has no TMDB id");
                    var (tmdbId, mediaType) = (resolved.TmdbId, resolved.MediaType);

                    // Naming the title is informational only; a failure here does not stop the request.
                    try
                    {
                        var details = await GetDetailsAsync(tmdbId, mediaType, requestCancellation.Token).ConfigureAwait(false);
                        detailTitle = details?.GetDisplayName() ?? "Requested Item";
                    }
                    catch (Exception ex)
                    {
                        if (LogThrottle.ShouldLog("seerr-item-details-failed"))
                        {
                            logger?.Warn($"Seerr can't be reached ({ex.Message}). The request title could not be loaded.");
                        }

                        detailTitle = "Requested Item";
                    }

                    // Statuses 2 to 5 show success without reserving or sending anything again.
                    if (currentStatus >= 2 && currentStatus <= 5)
                    {
                        notificationHeader = requestStyle?.RequestSuccessNotificationTitle ?? "Request";
                        notificationText = requestStyle?.RequestSuccessNotificationMessage ?? "Your request was sent.";
                    }
                    else
                    {
                        var licenseManager = Plugin.Instance?.LicenseManager;
                        // Without a license manager the request is treated as not counted and
                        // nothing is sent to Seerr.
                        var reservation = licenseManager == null
                            ? Reservation.Unavailable
                            : await licenseManager.ReserveSeerrRequestAsync(requestCancellation.Token).ConfigureAwait(false);

                        if (reservation.Status != ReservationStatus.Accepted)
                        {
                            notificationText = RequestNotCountedMessage(reservation, userName, logger);
                            handledFailure = true;
                            throw new InvalidOperationException("The request was not counted");
                        }

                        countedAs = reservation;

                        // Resolved to a Seerr user before the request leaves here, so the request
                        // is made on behalf of the Emby user's linked account.
                        int? seerrUserId = null;
                        // With no user id the lookup is skipped and the request is made with no
                        // Seerr user id.
                        if (!string.IsNullOrEmpty(userId))
                        {
                            // The filter lets a cancelled request budget through to the outer
                            // catch, which refunds the count; any other lookup error falls back to
                            // the plugin's own Seerr account.
                            try
                            {
                                seerrUserId = await client.GetSeerrUserIdByEmbyUserId(userId, requestCancellation.Token).ConfigureAwait(false);
                                if (seerrUserId.HasValue)
                                {
                                    logger?.Debug($"Matched Emby user {userName} to Seerr user {seerrUserId}");
                                }
                                else
                                {
                                    logger?.Warn($"{userName} has no Seerr account linked; the request was made with the MidaRa Seerr account. Import or link the user in Seerr.");
                                }
                            }
                            catch (Exception ex) when (!requestCancellation.IsCancellationRequested)
                            {
                                logger?.Warn($"The Seerr account linked to {userName} could not be checked ({ex.Message}); the request was made with the MidaRa Seerr account. Import or link the user in Seerr.");
                            }
                        }

                        var createdRequest = await client.CreateRequestAsync(tmdbId, mediaType, seerrUserId, requestCancellation.Token).ConfigureAwait(false);
                        // An id above zero is Seerr's acceptance; zero or less throws, and the
                        // counted request is refunded.
                        if (createdRequest.Id > 0)
                        {
                            // Seerr's own media status is stored when present; without it, 2 is
                            // assumed.
                            var requestedStatus = createdRequest.Media?.Status ?? 2;
                            // Cleared as soon as Seerr confirms, ahead of every later step that
                            // could still throw, so a failure after acceptance never refunds a
                            // request Seerr holds.
                            countedAs = null; // confirmed; nothing to give back

                            // An unmetered reservation is counted only after Seerr accepts, in the
                            // background, so the response does not wait for it.
                            if (reservation == Reservation.Unmetered)
                            {
                                licenseManager?.CountUnmeteredSeerrRequestInBackground();
                            }

                            // The status known now is shown now, ahead of the tracker's own refresh.
                            statusTracker?.MarkAsRequested(itemId, DateTime.UtcNow, requestedStatus);
                            notificationHeader = requestStyle?.RequestSuccessNotificationTitle ?? "Request";
                            notificationText = requestStyle?.RequestSuccessNotificationMessage ?? "Your request was sent.";
                            logger?.Info($"Seerr request sent: \"{detailTitle}\" by {userName}");
                        }
                        else
                        {
                            throw new Exception("Seerr request failed (ID=0)");
                        }
                    }
                }
                else
                {
                    logger?.Warn("Seerr is not set up; the request was not sent.");
                    notificationText = "Requests are unavailable. Please contact your server administrator.";
                }
            }
            catch (Exception ex)
            {
                if (!handledFailure)
                {
                    logger?.Warn($"The Seerr request was not sent ({ex.Message}).");
                }

                // A request that was counted but not accepted by Seerr is given back.
                if (countedAs != null)
                {
                    // The refund runs in the background, so the response does not wait for the
                    // license service.
                    Plugin.Instance?.LicenseManager?.RefundInBackground(countedAs);
                }
            }

            // GoHome is sent after every request, accepted or not, whenever the session is known.
            SendToSession(session, sessionManager =>
            {
                sessionManager.SendGeneralCommand(
                    null,
                    session!.Id,
                    new GeneralCommand { Name = "GoHome" },
                    CancellationToken.None
                );

                if (!string.IsNullOrWhiteSpace(notificationHeader) && !string.IsNullOrWhiteSpace(notificationText))
                {
                    var headerToSend = notificationHeader;
                    var textToSend = notificationText;
                    var sessionId = session.Id;

                    // The modal goes out half a second later on its own task, after the navigation
                    // command rather than alongside it.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(500).ConfigureAwait(false);
                        try
                        {
                            // A modal rather than a toast, so the outcome stays on screen.
                            var modalCommand = new MessageCommand
                            {
                                Header = headerToSend,
                                Text = textToSend,
                                TimeoutMs = 0 // 0 = modal: the client leaves it up until dismissed
                            };

                            await sessionManager.SendMessageCommand(null, sessionId, modalCommand, CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            logger?.Debug($"The Seerr request confirmation could not be shown: {ex.Message}");
                        }
                    });
                }

                // Returned at once, so the fault handler in SendToSession never sees the delayed
                // modal; its failures are logged in its own catch.
                return Task.CompletedTask;
            }, "The Seerr request confirmation could not be shown");

            // Return a state where IsFavorite is true so Emby's UI draws the heart icon
            return new UserItemDataDto
            {
                IsFavorite = true,
                Played = false,
                Key = itemId
            };
        }

        /// <summary>
        /// An Emby user's display name, for logs and notifications.
        /// </summary>
        private static string GetUserName(string? userId)
        {
            // Parsed with TryParse so a bad id in a log line is no reason for the request to fail.
            if (!string.IsNullOrEmpty(userId) && Guid.TryParse(userId, out var id))
            {
                try
                {
                    // A lookup failure only costs the name; the generic fallback below is used.
                    var user = Plugin.Instance?.Resolve<IUserManager>()?.GetUserById(id);
                    if (!string.IsNullOrWhiteSpace(user?.Name))
                    {
                        return user!.Name;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Instance?.Logger.Debug("The Emby user name could not be resolved for Seerr request logging: " + ex.Message);
                }
            }

            // Also the name for a missing, blank or unparseable user id.
            return "an Emby user";
        }
    }
}
