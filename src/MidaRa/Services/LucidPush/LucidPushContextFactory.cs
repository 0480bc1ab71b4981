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
            var now = DateTime.Now;

            var ctx = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                [StringConstants.Eb()] = now.Hour,
                [StringConstants.ED()] = now.Minute,
                [StringConstants.EE()] = now.DayOfWeek.ToString(),
                [StringConstants.EF()] = now.ToString(StringConstants.an(), CultureInfo.InvariantCulture),
                [StringConstants.EG()] = now.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday,
                [StringConstants.EH()] = now.Month,
                [StringConstants.EI()] = now.Year
            };

            try
            {
                var plugin = Plugin.Instance;
                var appHost = plugin?.Resolve<MediaBrowser.Controller.IServerApplicationHost>();

                ctx[StringConstants.EJ()] = appHost?.Name;
                ctx[StringConstants.Ek()] = appHost?.ApplicationVersion?.ToString();
                ctx[StringConstants.El()] = plugin?.Version?.ToString();
                ctx[StringConstants.Em()] = plugin?.LicenseManager?.TierName ?? StringConstants.cv();
                ctx[StringConstants.En()] = plugin?.LicenseManager?.IsValid ?? false;
                ctx[StringConstants.Eo()] = plugin?.CachedUpdateInfo?.HasUpdate ?? false;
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
            ctx[StringConstants.cx()]     = user.Name;
            ctx[StringConstants.cZ()]     = user.Id.ToString(StringConstants.Ep());
            ctx[StringConstants.EQ()]     = user.InternalId;

            // ── Account status ────────────────────────────────────────
            var p = user.Policy;
            if (p is null) return;

            ctx[StringConstants.DA()] = p.IsAdministrator;
            ctx[StringConstants.DB()] = p.IsDisabled;
            ctx[StringConstants.DC()] = p.IsHidden;

            ctx[StringConstants.DG()] = p.EnableMediaPlayback;
            ctx[StringConstants.Dh()] = p.EnableAudioPlaybackTranscoding;
            ctx[StringConstants.Di()] = p.EnableVideoPlaybackTranscoding;
            ctx[StringConstants.Dj()] = p.EnablePlaybackRemuxing;

            ctx[StringConstants.Dk()] = p.EnableLiveTvAccess;
            ctx[StringConstants.Dl()] = p.EnableLiveTvManagement;

            ctx[StringConstants.Dm()] = p.EnableRemoteAccess;

            ctx[StringConstants.Dn()] = p.EnableContentDeletion;
            ctx[StringConstants.Do()] = p.EnableContentDownloading;

            ctx[StringConstants.Dp()] = p.EnableSubtitleManagement;
            ctx[StringConstants.Dq()] = p.EnableSyncTranscoding;

            ctx[StringConstants.Dr()] = p.EnableUserPreferenceAccess;
            ctx[StringConstants.Ds()] = p.EnableRemoteControlOfOtherUsers;
            ctx[StringConstants.Dt()] = p.EnableSharedDeviceControl;

            ctx[StringConstants.Du()] = p.EnablePublicSharing;

            ctx[StringConstants.Dv()] = p.EnableAllFolders;
            ctx[StringConstants.Dw()] = p.EnableAllChannels;
            ctx[StringConstants.Dx()] = p.EnableAllDevices;

            ctx[StringConstants.Dy()] = p.MaxParentalRating;
            ctx[StringConstants.Dz()] = p.InvalidLoginAttemptCount;

            ctx[StringConstants.da()] = p.RemoteClientBitrateLimit;
            ctx[StringConstants.db()] = p.AuthenticationProviderId;
        }

        // =========================================================
        // SESSION CONTEXT
        // =========================================================

        public static void AddSession(Dictionary<string, object> ctx, SessionInfo session)
        {
            if (session is null) return;

            ctx[StringConstants.dh()]  = session.Id;
            ctx[StringConstants.dc()]  = session.DeviceName;
            ctx[StringConstants.dE()]  = session.DeviceId;
            ctx[StringConstants.dF()]  = session.Client;
            ctx[StringConstants.dg()]  = session.ApplicationVersion;

            var ep = session.RemoteEndPoint;
            if (ep is not null && ep.IsIPv4MappedToIPv6)
                ep = ep.MapToIPv4();

            ctx[StringConstants.di()]  = ep?.ToString();
            ctx[StringConstants.dK()]  = IsLocalIp(ep);
        }

        // =========================================================
        // ITEM CONTEXT
        // =========================================================

        public static void AddItem(Dictionary<string, object> ctx, BaseItem item)
        {
            if (item is null) return;

            ctx[StringConstants.dL()] = item.Id.ToString(StringConstants.Ep());
            ctx[StringConstants.dm()] = item.Name;
            ctx[StringConstants.dn()] = item.GetType().Name;

            ctx[StringConstants.@do()] = item.Genres ?? Array.Empty<string>();
            ctx[StringConstants.dp()] = item.Studios ?? Array.Empty<string>();
            ctx[StringConstants.dq()]    = item.Tags    ?? Array.Empty<string>();

            ctx[StringConstants.dr()] = item.ProductionYear ?? 0;
            ctx[StringConstants.ds()] = item.CommunityRating ?? 0;
            ctx[StringConstants.dt()] = item.OfficialRating ?? StringConstants.cv();
            ctx[StringConstants.du()] = item.RunTimeTicks.HasValue
                ? (int)(item.RunTimeTicks.Value / TimeSpan.TicksPerMinute)
                : 0;

            ctx[StringConstants.Ea()] = item.DateCreated.UtcDateTime;

            if (item.PremiereDate.HasValue)
                ctx[StringConstants.Eq()] = item.PremiereDate.Value.UtcDateTime;

            // Episode series name
            if (item is Episode ep)
                ctx[StringConstants.dz()] = ep.SeriesName;
        }
        // =========================================================
        // NEW LIBRARY GATES + USER DATA
        // =========================================================

        // Excludes by-name, virtual and extra items, items with an external id and items without a path protocol.
        public static bool IsNewLibraryItem(BaseItem item)
        {
            if (item is IItemByName || item.IsVirtualItem || item.ExtraType != null)
                return false;

            if (!string.IsNullOrEmpty(item.ExternalId) || !item.HasPathProtocol)
                return false;

            return item.IsMedia || item is Series;
        }

        // The user's watch state on the item. Nothing is added when there is no user data.
        public static void AddUserItemData(Dictionary<string, object> ctx, IUserDataManager userDataManager,
            User user, BaseItem item)
        {
            if (item is null) return;

            try
            {
                var data = userDataManager.GetUserData(user, item);
                if (data is null) return;

                ctx[StringConstants.dv()]  = data.Played;
                ctx[StringConstants.dw()]    = data.IsFavorite;
                ctx[StringConstants.dx()] = data.PlaybackPositionTicks > 0;
                ctx[StringConstants.dy()] = data.PlayCount;
            }
            catch { }
        }

        // =========================================================
        // IP LOCAL DETECTION
        // =========================================================

        public static bool IsLocalAddress(string ip)
        {
                    return IPAddress.TryParse(ip?.Trim() ?? StringConstants.cv(), out var addr)
                        && IsLocalIp(addr);
                }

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

                return false;
            }

            return addr.IsIPv6LinkLocal ||
                   addr.IsIPv6SiteLocal ||
                   addr.IsIPv6UniqueLocal;
        }
    }
}
