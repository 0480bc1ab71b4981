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
                [na.are.Eb()] = now.Hour,
                [na.are.ED()] = now.Minute,
                [na.are.EE()] = now.DayOfWeek.ToString(),
                [na.are.EF()] = now.ToString(na.are.an(), CultureInfo.InvariantCulture),
                [na.are.EG()] = now.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday,
                [na.are.EH()] = now.Month,
                [na.are.EI()] = now.Year
            };

            try
            {
                var plugin = Plugin.Instance;
                var appHost = plugin?.Resolve<MediaBrowser.Controller.IServerApplicationHost>();

                ctx[na.are.EJ()] = appHost?.Name;
                ctx[na.are.Ek()] = appHost?.ApplicationVersion?.ToString();
                ctx[na.are.El()] = plugin?.Version?.ToString();
                ctx[na.are.Em()] = plugin?.LicenseManager?.TierName ?? na.are.cv();
                ctx[na.are.En()] = plugin?.LicenseManager?.IsValid ?? false;
                ctx[na.are.Eo()] = plugin?.CachedUpdateInfo?.HasUpdate ?? false;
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
            ctx[na.are.cx()]     = user.Name;
            ctx[na.are.cZ()]     = user.Id.ToString(na.are.Ep());
            ctx[na.are.EQ()]     = user.InternalId;

            // ── Account status ────────────────────────────────────────
            var p = user.Policy;
            if (p is null) return;

            ctx[na.are.DA()] = p.IsAdministrator;
            ctx[na.are.DB()] = p.IsDisabled;
            ctx[na.are.DC()] = p.IsHidden;

            ctx[na.are.DG()] = p.EnableMediaPlayback;
            ctx[na.are.Dh()] = p.EnableAudioPlaybackTranscoding;
            ctx[na.are.Di()] = p.EnableVideoPlaybackTranscoding;
            ctx[na.are.Dj()] = p.EnablePlaybackRemuxing;

            ctx[na.are.Dk()] = p.EnableLiveTvAccess;
            ctx[na.are.Dl()] = p.EnableLiveTvManagement;

            ctx[na.are.Dm()] = p.EnableRemoteAccess;

            ctx[na.are.Dn()] = p.EnableContentDeletion;
            ctx[na.are.Do()] = p.EnableContentDownloading;

            ctx[na.are.Dp()] = p.EnableSubtitleManagement;
            ctx[na.are.Dq()] = p.EnableSyncTranscoding;

            ctx[na.are.Dr()] = p.EnableUserPreferenceAccess;
            ctx[na.are.Ds()] = p.EnableRemoteControlOfOtherUsers;
            ctx[na.are.Dt()] = p.EnableSharedDeviceControl;

            ctx[na.are.Du()] = p.EnablePublicSharing;

            ctx[na.are.Dv()] = p.EnableAllFolders;
            ctx[na.are.Dw()] = p.EnableAllChannels;
            ctx[na.are.Dx()] = p.EnableAllDevices;

            ctx[na.are.Dy()] = p.MaxParentalRating;
            ctx[na.are.Dz()] = p.InvalidLoginAttemptCount;

            ctx[na.are.da()] = p.RemoteClientBitrateLimit;
            ctx[na.are.db()] = p.AuthenticationProviderId;
        }

        // =========================================================
        // SESSION CONTEXT
        // =========================================================

        public static void AddSession(Dictionary<string, object> ctx, SessionInfo session)
        {
            if (session is null) return;

            ctx[na.are.dh()]  = session.Id;
            ctx[na.are.dc()]  = session.DeviceName;
            ctx[na.are.dE()]  = session.DeviceId;
            ctx[na.are.dF()]  = session.Client;
            ctx[na.are.dg()]  = session.ApplicationVersion;

            var ep = session.RemoteEndPoint;
            if (ep is not null && ep.IsIPv4MappedToIPv6)
                ep = ep.MapToIPv4();

            ctx[na.are.di()]  = ep?.ToString();
            ctx[na.are.dK()]  = IsLocalIp(ep);
        }

        // =========================================================
        // ITEM CONTEXT
        // =========================================================

        public static void AddItem(Dictionary<string, object> ctx, BaseItem item)
        {
            if (item is null) return;

            ctx[na.are.dL()] = item.Id.ToString(na.are.Ep());
            ctx[na.are.dm()] = item.Name;
            ctx[na.are.dn()] = item.GetType().Name;

            ctx[na.are.@do()] = item.Genres ?? Array.Empty<string>();
            ctx[na.are.dp()] = item.Studios ?? Array.Empty<string>();
            ctx[na.are.dq()]    = item.Tags    ?? Array.Empty<string>();

            ctx[na.are.dr()] = item.ProductionYear ?? 0;
            ctx[na.are.ds()] = item.CommunityRating ?? 0;
            ctx[na.are.dt()] = item.OfficialRating ?? na.are.cv();
            ctx[na.are.du()] = item.RunTimeTicks.HasValue
                ? (int)(item.RunTimeTicks.Value / TimeSpan.TicksPerMinute)
                : 0;

            ctx[na.are.Ea()] = item.DateCreated.UtcDateTime;

            if (item.PremiereDate.HasValue)
                ctx[na.are.Eq()] = item.PremiereDate.Value.UtcDateTime;

            // Episode series name
            if (item is Episode ep)
                ctx[na.are.dz()] = ep.SeriesName;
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

                ctx[na.are.dv()]  = data.Played;
                ctx[na.are.dw()]    = data.IsFavorite;
                ctx[na.are.dx()] = data.PlaybackPositionTicks > 0;
                ctx[na.are.dy()] = data.PlayCount;
            }
            catch { }
        }

        // =========================================================
        // IP LOCAL DETECTION
        // =========================================================

        public static bool IsLocalAddress(string ip)
        {
                    return IPAddress.TryParse(ip?.Trim() ?? na.are.cv(), out var addr)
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
