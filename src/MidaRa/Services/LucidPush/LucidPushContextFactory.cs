/*
 * Builds case-insensitive dictionaries of named values describing the current time, server and
 * plugin state, a user and their policy, a client session, a library item and the user's watch
 * state on that item. BuildBase creates the dictionary and the Add methods write into it by
 * indexer, so if two calls set the same key, the later one wins. Every key comes from a
 * StringConstants accessor. Session endpoints and bare address strings are classified as local by
 * one shared check, and IsNewLibraryItem is a separate filter that reads an item without touching
 * any dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Users;
using MediaBrowser.Controller.Session;
using MidaRa.Resources;

namespace MidaRa.Services.LucidPush
{
    public static class LucidPushContextFactory
    {
        // =========================================================
        // BASE CONTEXT
        // =========================================================

        public static Dictionary<string, object> BuildBase()
        {
            // Local server time, not UTC, so hour, weekday and weekend flag follow the host's time
            // zone; Saturday and Sunday count as weekend.
            var now = DateTime.Now;

            // Lookups ignore case, so a template asking for a key in different casing still finds
            // the value.
            var ctx = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                [StringConstants.HourKey()] = now.Hour,
                [StringConstants.MinuteKey()] = now.Minute,
                [StringConstants.DayOfWeekKey()] = now.DayOfWeek.ToString(),
                [StringConstants.DateKey()] = now.ToString(StringConstants.DateFormat(), CultureInfo.InvariantCulture),
                [StringConstants.IsWeekendKey()] = now.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday,
                [StringConstants.MonthKey()] = now.Month,
                [StringConstants.CurrentYearKey()] = now.Year
            };

            // An exception here is swallowed, leaving the time keys plus any server keys assigned
            // before the throw; later keys are then simply absent.
            try
            {
                var plugin = Plugin.Instance;
                // With no plugin instance or no resolved host, name and version values are stored
                // as null rather than omitted.
                var appHost = plugin?.Resolve<MediaBrowser.Controller.IServerApplicationHost>();

                ctx[StringConstants.ServerNameKey()] = appHost?.Name;
                ctx[StringConstants.ServerVersionKey()] = appHost?.ApplicationVersion?.ToString();
                ctx[StringConstants.PluginVersionKey()] = plugin?.Version?.ToString();
                // Missing license data falls back to StringConstants.Empty() and false, and a
                // missing update check to false, so these keys always hold a non-null value once
                // this block runs.
                ctx[StringConstants.LicenseTierKey()] = plugin?.LicenseManager?.TierName ?? StringConstants.Empty();
                ctx[StringConstants.LicenseValidKey()] = plugin?.LicenseManager?.IsValid ?? false;
                ctx[StringConstants.UpdateAvailableKey()] = plugin?.CachedUpdateInfo?.HasUpdate ?? false;
            }
            catch { }

            return ctx;
        }

        // =========================================================
        // USER CONTEXT
        // =========================================================

        public static void AddUser(Dictionary<string, object> ctx, User user)
        {
            // ── Basic identity ────────────────────────────────────────
            ctx[StringConstants.UserNameKey()]     = user.Name;
            // Formatted with the same StringConstants.GuidFormatN() format used for item ids in
            // AddItem, so user and item ids share one textual form.
            ctx[StringConstants.UserIdKey()]     = user.Id.ToString(StringConstants.GuidFormatN());
            ctx[StringConstants.UserInternalIdKey()]     = user.InternalId;

            // ── Account status ────────────────────────────────────────
            var p = user.Policy;
            // user itself is read without a check and must not be null; with a null policy only
            // name, id and internal id are added and no policy key exists.
            if (p is null) return;

            ctx[StringConstants.UserIsAdministratorKey()] = p.IsAdministrator;
            ctx[StringConstants.UserIsDisabledKey()] = p.IsDisabled;
            ctx[StringConstants.UserIsHiddenKey()] = p.IsHidden;

            ctx[StringConstants.UserEnableMediaPlaybackKey()] = p.EnableMediaPlayback;
            ctx[StringConstants.UserEnableAudioPlaybackTranscodingKey()] = p.EnableAudioPlaybackTranscoding;
            ctx[StringConstants.UserEnableVideoPlaybackTranscodingKey()] = p.EnableVideoPlaybackTranscoding;
            ctx[StringConstants.UserEnablePlaybackRemuxingKey()] = p.EnablePlaybackRemuxing;

            ctx[StringConstants.UserEnableLiveTvAccessKey()] = p.EnableLiveTvAccess;
            ctx[StringConstants.UserEnableLiveTvManagementKey()] = p.EnableLiveTvManagement;

            ctx[StringConstants.UserEnableRemoteAccessKey()] = p.EnableRemoteAccess;

            ctx[StringConstants.UserEnableContentDeletionKey()] = p.EnableContentDeletion;
            ctx[StringConstants.UserEnableContentDownloadingKey()] = p.EnableContentDownloading;

            ctx[StringConstants.UserEnableSubtitleManagementKey()] = p.EnableSubtitleManagement;
            ctx[StringConstants.UserEnableSyncTranscodingKey()] = p.EnableSyncTranscoding;

            ctx[StringConstants.UserEnableUserPreferenceAccessKey()] = p.EnableUserPreferenceAccess;
            ctx[StringConstants.UserEnableRemoteControlOfOtherUsersKey()] = p.EnableRemoteControlOfOtherUsers;
            ctx[StringConstants.UserEnableSharedDeviceControlKey()] = p.EnableSharedDeviceControl;

            ctx[StringConstants.UserEnablePublicSharingKey()] = p.EnablePublicSharing;

            ctx[StringConstants.UserEnableAllFoldersKey()] = p.EnableAllFolders;
            ctx[StringConstants.UserEnableAllChannelsKey()] = p.EnableAllChannels;
            ctx[StringConstants.UserEnableAllDevicesKey()] = p.EnableAllDevices;

            ctx[StringConstants.MaxParentalRatingKey()] = p.MaxParentalRating;
            ctx[StringConstants.UserInvalidLoginAttemptCountKey()] = p.InvalidLoginAttemptCount;

            ctx[StringConstants.UserRemoteClientBitrateLimitKey()] = p.RemoteClientBitrateLimit;
            ctx[StringConstants.UserAuthenticationProviderIdKey()] = p.AuthenticationProviderId;
        }

        // =========================================================
        // SESSION CONTEXT
        // =========================================================

        public static void AddSession(Dictionary<string, object> ctx, SessionInfo session)
        {
            // A null session adds nothing, so all session keys are absent rather than null.
            if (session is null) return;

            ctx[StringConstants.SessionIdKey()]  = session.Id;
            ctx[StringConstants.DeviceNameKey()]  = session.DeviceName;
            ctx[StringConstants.DeviceIdKey()]  = session.DeviceId;
            ctx[StringConstants.ClientKey()]  = session.Client;
            ctx[StringConstants.AppVersionKey()]  = session.ApplicationVersion;

            var ep = session.RemoteEndPoint;
            if (ep is not null && ep.IsIPv4MappedToIPv6)
                ep = ep.MapToIPv4();

            ctx[StringConstants.RemoteAddressKey()]  = ep?.ToString();
            // A missing endpoint gives a null address and false for the local flag.
            ctx[StringConstants.IsLocalKey()]  = IsLocalIp(ep);
        }

        // =========================================================
        // ITEM CONTEXT
        // =========================================================

        public static void AddItem(Dictionary<string, object> ctx, BaseItem item)
        {
            if (item is null) return;

            ctx[StringConstants.ItemIdKey()] = item.Id.ToString(StringConstants.GuidFormatN());
            ctx[StringConstants.ItemNameKey()] = item.Name;
            // Runtime class name of the item, for example Episode or Series.
            ctx[StringConstants.TypeKey()] = item.GetType().Name;

            // Null lists become empty arrays so consumers always receive a non-null collection.
            ctx[StringConstants.GenreKey()] = item.Genres ?? Array.Empty<string>();
            ctx[StringConstants.StudioKey()] = item.Studios ?? Array.Empty<string>();
            ctx[StringConstants.TagKey()]    = item.Tags    ?? Array.Empty<string>();

            // Missing year or rating becomes 0, which cannot be told apart from a real zero value.
            ctx[StringConstants.YearKey()] = item.ProductionYear ?? 0;
            ctx[StringConstants.CommunityRatingKey()] = item.CommunityRating ?? 0;
            ctx[StringConstants.OfficialRatingKey()] = item.OfficialRating ?? StringConstants.Empty();
            // Ticks become whole minutes with truncation: 5,460,000,000 ticks (9 min 6 s) divided
            // by 600,000,000 gives 9.
            ctx[StringConstants.RuntimeMinutesKey()] = item.RunTimeTicks.HasValue
                ? (int)(item.RunTimeTicks.Value / TimeSpan.TicksPerMinute)
                : 0;

            // Stored as UTC, unlike the local time values from BuildBase.
            ctx[StringConstants.DateCreatedKey()] = item.DateCreated.UtcDateTime;

            // The release date key is only present when known; absence, not a default, marks it
            // unknown.
            if (item.PremiereDate.HasValue)
                ctx[StringConstants.ReleaseDateKey()] = item.PremiereDate.Value.UtcDateTime;

            // Episode series name
            if (item is Episode ep)
                ctx[StringConstants.SeriesNameKey()] = ep.SeriesName;
        }
        // =========================================================
        // NEW LIBRARY GATES + USER DATA
        // =========================================================

        // Excludes by-name, virtual and extra items, items with an external id and items without a path protocol.
        public static bool IsNewLibraryItem(BaseItem item)
        {
            // By-name, virtual and extra items are rejected first, before the id and path checks.
            if (item is IItemByName || item.IsVirtualItem || item.ExtraType != null)
                return false;

            if (!string.IsNullOrEmpty(item.ExternalId) || !item.HasPathProtocol)
                return false;

            // Of what remains, only media items or series pass.
            return item.IsMedia || item is Series;
        }

        // The user's watch state on the item. Nothing is added when there is no user data.
        public static void AddUserItemData(Dictionary<string, object> ctx, IUserDataManager userDataManager,
            User user, BaseItem item)
        {
            // Only item is checked; user is passed to GetUserData unchecked.
            if (item is null) return;

            // Errors from the user data lookup are swallowed, so the watch keys are absent on
            // failure.
            try
            {
                var data = userDataManager.GetUserData(user, item);
                if (data is null) return;

                ctx[StringConstants.PlayedKey()]  = data.Played;
                ctx[StringConstants.IsFavoriteKey()]    = data.IsFavorite;
                // Any saved position above zero counts as in progress, regardless of the played
                // flag.
                ctx[StringConstants.InProgressKey()] = data.PlaybackPositionTicks > 0;
                ctx[StringConstants.PlayCountKey()] = data.PlayCount;
            }
            catch { }
        }

        // =========================================================
        // IP LOCAL DETECTION
        // =========================================================

        public static bool IsLocalAddress(string ip)
        {
                    return IPAddress.TryParse(ip?.Trim() ?? StringConstants.Empty(), out var addr)
                        && IsLocalIp(addr);
                }

                /// <summary>
                /// Shared by AddSession and IsLocalAddress; a null address is not local.
                /// </summary>
                private static bool IsLocalIp(IPAddress addr)
                {
            if (addr is null)
                return false;

            if (addr.IsIPv4MappedToIPv6)
                addr = addr.MapToIPv4();

            if (IPAddress.IsLoopback(addr))
                return true;

            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                var bytes = addr.GetAddressBytes();

                if (bytes[0] == 10)
                    return true;

                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                    return true;

                if (bytes[0] == 192 && bytes[1] == 168)
                    return true;

                if (bytes[0] == 169 && bytes[1] == 254)
                    return true;

                // Every other IPv4 address is treated as remote, including 100.64.0.1.
                return false;
            }

            // Remaining IPv6 addresses are local only if link-local (fe80::/10), site-local
            // (fec0::/10) or unique-local (fc00::/7).
            return addr.IsIPv6LinkLocal ||
                   addr.IsIPv6SiteLocal ||
                   addr.IsIPv6UniqueLocal;
        }
    }
}
