using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Helpers;
using MidaRa.Models;
using MidaRa.Services.LucidPush;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Events;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;

namespace MidaRa.EntryPoints
{
    /// <summary>
    /// Wires server events to the push engine: a successful user authentication
    /// (AuthenticationSucceeded), playback starting (PlaybackStart), session
    /// connects (SessionStarted, CapabilitiesChanged and a periodic session
    /// snapshot) and newly added library items (ItemAdded).
    ///
    /// Registered as an IServerEntryPoint so it initialises with the plugin;
    /// subscribed at Run(), unsubscribed on Dispose(). Handlers are
    /// exception-swallowing - a plugin error must never break login/playback.
    /// </summary>
    public class LucidPushEntryPoint : IServerEntryPoint
    {
        #region _Constants_

        /// <summary>
        /// Example: SessionStarted at 0s and CapabilitiesChanged at 5s for the same session and
        /// user push once. A report at 70s pushes again.
        /// </summary>
        private static readonly TimeSpan SessionConnectDedupeWindow = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Entries younger than this survive pruning even when the map is over the size threshold.
        /// </summary>
        private static readonly TimeSpan SessionConnectDedupePruneAge = TimeSpan.FromMinutes(30);
        #endregion

        #region _Constructor_

        /// <summary>
        /// Creates the entry point with the server services it needs.
        /// </summary>
        public LucidPushEntryPoint(
            ILogManager logManager,
            ISessionManager sessionManager,
            ILibraryManager libraryManager,
            IUserManager userManager,
            IUserDataManager userDataManager,
            IApplicationPaths applicationPaths)
        {
            _logManager = logManager;
            _logger = logManager.GetLogger(nameof(LucidPushEntryPoint));
            _sessionManager = sessionManager;
            _libraryManager = libraryManager;
            _userManager = userManager;
            _userDataManager = userDataManager;
            _applicationPaths = applicationPaths;

            // This runs in the constructor so the configuration is refreshed before Run reads the
            // plugin.
            Plugin.Instance?.RefreshConfigurationIfStale();
        }
        #endregion

        #region _Methods_

        /// <summary>
        /// Subscribes to the server session/library events used by LucidPush.
        /// </summary>
        public void Run()
        {
            try
            {
                Plugin plugin = Plugin.Instance;
                if (plugin == null)
                {
                    _logger.Warn(LucidPushEntryPointMessages.BootstrapSkipped()); return;
                }

                // Construct the engine once and hand it to the plugin. If one
                // already exists, reuse it rather than spawning a second.
                if (plugin.LucidPushEngine == null)
                {
                    LucidPushEngine engine = new LucidPushEngine(
                        _userManager,
                        _sessionManager,
                        _logManager,
                        System.IO.Path.Combine(_applicationPaths.DataPath, "MidaRa", "LucidPush"));
                    plugin.SetLucidPushEngine(engine);
                }

                _sessionManager.AuthenticationSucceeded += OnAuthenticationSucceeded;
                _sessionManager.PlaybackStart            += OnPlaybackStart;
                _sessionManager.SessionStarted           += OnSessionStarted;
                _sessionManager.CapabilitiesChanged      += OnCapabilitiesChanged;
                _libraryManager.ItemAdded                += OnItemAdded;

                // Seed the known-session baseline so sessions that already exist
                // are not treated as new connects by the first snapshot tick.
                RebuildKnownSessionIds();

                // The first tick runs 20s after Run and then every 20s. A connect that both
                // session events miss is picked up within about one interval.
                _sessionSnapshotTimer = new Timer(
                    OnSessionSnapshotTick,
                    null,
                    SessionSnapshotInterval,
                    SessionSnapshotInterval);

                _logger.Info(LucidPushEntryPointMessages.EntryPointStarted());
            }
            catch (Exception ex)
            {
                _logger.ErrorException(LucidPushEntryPointMessages.RunFailed(), ex);
            }
        }
        #endregion

        #region _Methods_

        /// <summary>
        /// Unsubscribes from server events when the plugin exits.
        /// </summary>
        public void Dispose()
        {
            // Dispose is idempotent. Later timer ticks and pending pushes also read this flag.
            if (_disposed) { return; }
            _disposed = true;

            try
            {
                _sessionManager.AuthenticationSucceeded -= OnAuthenticationSucceeded;
                _sessionManager.PlaybackStart           -= OnPlaybackStart;
                _sessionManager.SessionStarted          -= OnSessionStarted;
                _sessionManager.CapabilitiesChanged     -= OnCapabilitiesChanged;
                _libraryManager.ItemAdded               -= OnItemAdded;

                // This has its own catch so that a failing timer dispose still lets the flush run.
                try { _sessionSnapshotTimer?.Dispose(); } catch { }

                Plugin.Instance?.LucidPushEngine?.Flush();
            }
            catch { }
            // This is outside the try so the plugin is notified even if unsubscribing throws.
            Plugin.Instance?.OnLucidPushEntryPointDisposed();
        }
        #endregion

        #region _Methods_

        /// <summary>
        /// Handles completed password or quick-connect authentication.
        /// </summary>
        private void OnAuthenticationSucceeded(object sender, GenericEventArgs<AuthenticationResult> e)
        {
            try
            {
                LucidPushEngine engine = Plugin.Instance?.LucidPushEngine;
                if (engine == null || !engine.IsActive) { return; }

                AuthenticationResult result = e.Argument;
                UserDto dto = result?.User;
                if (dto == null) { return; } // defensive - result should always carry the user

                // Carry the UserDto fields into context, then layer in the session.
                Dictionary<string, object> ctx = LucidPushContextFactory.BuildBase();
                AddUserDtoFields(ctx, dto);
                LucidPushContextFactory.AddSession(ctx, result.SessionInfo);

                // When the DTO id matches no live user, the user id is null. The push then skips
                // the reachability wait.
                PushEvent(engine, LucidPushTrigger.UserLogin, ctx, ResolveUserInternalId(dto), result.SessionInfo?.Id);
            }
            catch (Exception ex)
            {
                // The marker is specific to this handler, so its warnings are throttled apart from
                // the other handlers.
                if (LogThrottle.ShouldLog(LucidPushEntryPointMessages.MarkerAuthSucceededFailed(), TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn(LucidPushEntryPointMessages.LoginHandlerFailed() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Handles playback starting for a library item.
        /// </summary>
        private void OnPlaybackStart(object sender, PlaybackProgressEventArgs e)
        {
            try
            {
                LucidPushEngine engine = Plugin.Instance?.LucidPushEngine;
                if (engine == null || !engine.IsActive) { return; }

                Dictionary<string, object> ctx = LucidPushContextFactory.BuildBase();
                LucidPushContextFactory.AddItem(ctx, e.Item);

                // "Playing on" device hints (Client / DeviceName / DeviceId) from the event.
                ctx["playingClient"]     = e.ClientName;
                ctx["playingDeviceName"] = e.DeviceName;
                ctx["playingDeviceId"]   = e.DeviceId;

                // The playback session that just started.
                LucidPushContextFactory.AddSession(ctx, e.Session);

                // Resolve a user id (for the per-user push gate) and capture that
                // user's per-item data.
                long? eventUserInternalId = null;
                // Only the first user of the playback event is gated and described. Any further
                // users on the session are ignored.
                User user = e.Users?.FirstOrDefault();
                if (user != null)
                {
                    eventUserInternalId = user.InternalId;
                    LucidPushContextFactory.AddUser(ctx, user);
                    LucidPushContextFactory.AddUserItemData(ctx, _userDataManager, user, e.Item);
                }

                PushEvent(engine, LucidPushTrigger.PlaybackStart, ctx, eventUserInternalId, e.Session?.Id);
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog(LucidPushEntryPointMessages.MarkerPlaybackStartFailed(), TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn(LucidPushEntryPointMessages.PlaybackStartHandlerFailed() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Handles newly added library items. Only items the context factory
        /// treats as genuinely new reach the engine.
        /// </summary>
        private void OnItemAdded(object sender, ItemChangeEventArgs e)
        {
            try
            {
                LucidPushEngine engine = Plugin.Instance?.LucidPushEngine;
                if (engine == null || !engine.IsActive) { return; }
                // Null items are skipped before the factory is asked whether the item is new.
                if (e.Item == null || !LucidPushContextFactory.IsNewLibraryItem(e.Item)) { return; }

                Dictionary<string, object> ctx = LucidPushContextFactory.BuildBase();
                LucidPushContextFactory.AddItem(ctx, e.Item);

                // The event has no user and no session, so it goes to the engine without waiting.
                PushEvent(engine, LucidPushTrigger.ItemAdded, ctx, null);
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog(LucidPushEntryPointMessages.MarkerItemAddedFailed(), TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn(LucidPushEntryPointMessages.ItemAddedHandlerFailed() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Handles a newly started session.
        /// </summary>
        private void OnSessionStarted(object sender, SessionEventArgs e)
        {
            OnSessionConnect(e.SessionInfo, LucidPushEntryPointMessages.SourceSessionStarted());
        }

        /// <summary>
        /// Handles session capability changes as a fallback when the server omits
        /// a clean connect event but still registers a live session.
        /// </summary>
        private void OnCapabilitiesChanged(object sender, SessionEventArgs e)
        {
            OnSessionConnect(e.SessionInfo, LucidPushEntryPointMessages.SourceCapabilitiesChanged());
        }

        /// <summary>
        /// Periodic fallback that treats sessions not seen on the previous tick
        /// as new connects.
        /// </summary>
        private void OnSessionSnapshotTick(object state)
        {
            try
            {
                // A timer callback already in flight can still run after the timer is disposed, so
                // disposal is checked here as well.
                if (_disposed) { return; }

                LucidPushEngine engine = Plugin.Instance?.LucidPushEngine;
                if (engine == null || !engine.IsActive)
                {
                    // Keep the baseline current while the engine is inactive. Otherwise every
                    // session that connected in the meantime would be reported as new on the first
                    // tick after reactivation.
                    RebuildKnownSessionIds();
                    return;
                }

                // The live sessions are read outside the lock and enumerated inside it.
                IEnumerable<SessionInfo> liveSessions = _sessionManager.Sessions;
                List<SessionInfo> connectCandidates = new List<SessionInfo>();
                lock (_sessionConnectLock)
                {
                    // Ids are compared ignoring case, the same comparer as the known set and the
                    // reachability lookup.
                    HashSet<string> liveSessionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (SessionInfo session in liveSessions)
                    {
                        // Sessions without an id are neither reported nor remembered, matching the
                        // hard gate in the connect handler.
                        if (string.IsNullOrEmpty(session.Id))
                        {
                            continue;
                        }

                        liveSessionIds.Add(session.Id);
                        if (!_knownSessionIds.Contains(session.Id))
                        {
                            connectCandidates.Add(session);
                        }
                    }

                    // The known set is replaced, not merged. A session id that disappears for one
                    // tick and then returns is reported as a new connect.
                    _knownSessionIds.Clear();
                    foreach (string sessionId in liveSessionIds)
                    {
                        _knownSessionIds.Add(sessionId);
                    }
                }

                // Fire outside the lock (the connect handler re-acquires it briefly).
                foreach (SessionInfo session in connectCandidates)
                {
                    OnSessionConnect(session, LucidPushEntryPointMessages.SourceSessionSnapshot());
                }
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog(LucidPushEntryPointMessages.MarkerSnapshotTickFailed(), TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn(LucidPushEntryPointMessages.SessionSnapshotFailed() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Clears and repopulates the session snapshot used by the snapshot poll.
        /// </summary>
        private void RebuildKnownSessionIds()
        {
            try
            {
                // The set is built outside the lock and only swapped in under it, so the lock is
                // held briefly.
                HashSet<string> liveSessionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (SessionInfo session in _sessionManager.Sessions)
                {
                    if (!string.IsNullOrEmpty(session.Id))
                    {
                        liveSessionIds.Add(session.Id);
                    }
                }

                lock (_sessionConnectLock)
                {
                    _knownSessionIds.Clear();
                    foreach (string sessionId in liveSessionIds)
                    {
                        _knownSessionIds.Add(sessionId);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shared handler for session connect triggers. Drops sessions without an id and
        /// suppresses a repeat connect for the same session and user (<c>SessionId|UserId</c>)
        /// inside the dedupe window.
        /// </summary>
        /// <param name="session">Session that triggered the connect handler.</param>
        /// <param name="source">Label of the trigger path, used in diagnostics.</param>
        private void OnSessionConnect(SessionInfo session, string source)
        {
            try
            {
                LucidPushEngine engine = Plugin.Instance?.LucidPushEngine;
                if (engine == null || !engine.IsActive) { return; }

                // Hard gate: never fire without a session id.
                if (session == null || string.IsNullOrEmpty(session.Id)) { return; }

                long? eventUserInternalId = null;
                User resolvedUser = null;
                // The session's own id is the fallback gate id. A user resolved by name below
                // overrides it.
                if (session.UserInternalId > 0)
                {
                    eventUserInternalId = session.UserInternalId;
                }

                // Sessions with only a numeric user id and no name get a gate id but no user
                // fields in the context.
                if (!string.IsNullOrWhiteSpace(session.UserName))
                {
                    resolvedUser = ResolveUserByIdOrName(session.UserInternalId, session.UserName);
                    if (resolvedUser != null)
                    {
                        eventUserInternalId = resolvedUser.InternalId;
                    }
                    else
                    {
                        _logger.Debug(string.Format(
                            System.Globalization.CultureInfo.InvariantCulture, "{0}: source={1} name={2} not resolved to a user; using fallback push gate",
                            LucidPushEntryPointMessages.SessionConnectUserNotFound(), source, session.UserName));
                    }
                }

                // Per-connection dedupe keyed by session id and user id. The same live
                // session can be reported by SessionStarted, CapabilitiesChanged and the
                // snapshot poll; only the first report inside the window is pushed.
                string userKeyPart = eventUserInternalId.HasValue
                    ? eventUserInternalId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "nouser";
                string dedupeKey =
                    session.Id + "|" + userKeyPart;
                lock (_sessionConnectLock)
                {
                    // The key includes the user id, so a session first reported with no user
                    // ("abc|nouser") and later with a resolved user ("abc|42") gets a second push.
                    // The resolved user's later reports are then deduped under the new key.
                    if (_sessionConnectFires.TryGetValue(dedupeKey, out DateTime firedAtUtc) &&
                        (DateTime.UtcNow - firedAtUtc) < SessionConnectDedupeWindow)
                    {
                        return; // handled this connection recently
                    }

                    // The time is recorded before the push is queued. If the push later fails or
                    // is dropped, a repeat report inside the window is still suppressed.
                    _sessionConnectFires[dedupeKey] = DateTime.UtcNow;

                    // Prune old entries once the map gets large (bounded, no timer).
                    if (_sessionConnectFires.Count > 512)
                    {
                        DateTime cutoff = DateTime.UtcNow - SessionConnectDedupePruneAge;
                        foreach (string k in _sessionConnectFires
                            .Where(kvp => kvp.Value < cutoff)
                            .Select(kvp => kvp.Key)
                            .ToList())
                        {
                            _sessionConnectFires.Remove(k);
                        }
                    }
                }

                Dictionary<string, object> ctx = LucidPushContextFactory.BuildBase();
                LucidPushContextFactory.AddSession(ctx, session);
                if (resolvedUser != null)
                {
                    LucidPushContextFactory.AddUser(ctx, resolvedUser);
                }

                PushEvent(engine, LucidPushTrigger.SessionConnect, ctx, eventUserInternalId, session.Id);
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog(LucidPushEntryPointMessages.MarkerSessionConnectFailed(), TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn(LucidPushEntryPointMessages.SessionConnectHandlerFailed() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fires a trigger on the engine off the event-dispatch thread. When the event
        /// belongs to a user, first waits until the triggering session can receive messages.
        /// </summary>
        private void PushEvent(LucidPushEngine engine, LucidPushTrigger trigger, IReadOnlyDictionary<string, object> ctx, long? triggeringUserInternalId, string triggeringSessionId = null)
        {
            // The work runs off the event thread because the reachability wait can block for up to
            // 15 seconds. The context dictionary is handed over as is, so callers must not reuse
            // it after this call.
            Task.Run(async () =>
            {
                try
                {
                    // Only events with a user id wait for the session. Item-added events and
                    // connects with no resolved user fire at once.
                    if (triggeringUserInternalId.HasValue)
                    {
                        await WaitUntilSessionReachableAsync(triggeringSessionId).ConfigureAwait(false);
                        // An event whose wait overlaps disposal is dropped rather than fired after
                        // shutdown.
                        if (_disposed) { return; }
                    }

                    engine.Fire(trigger, ctx, triggeringUserInternalId, triggeringSessionId);
                }
                catch (Exception ex)
                {
                    string marker;
                    // Each trigger has its own marker, so failures of one trigger do not throttle
                    // warnings for another.
                    switch (trigger)
                    {
                        case LucidPushTrigger.UserLogin:
                            marker = LucidPushEntryPointMessages.MarkerFireUserLogin();
                            break;
                        case LucidPushTrigger.PlaybackStart:
                            marker = LucidPushEntryPointMessages.MarkerFirePlaybackStart();
                            break;
                        case LucidPushTrigger.ItemAdded:
                            marker = LucidPushEntryPointMessages.MarkerFireItemAdded();
                            break;
                        case LucidPushTrigger.SessionConnect:
                            marker = LucidPushEntryPointMessages.MarkerFireSessionConnect();
                            break;
                        default:
                            marker = LucidPushEntryPointMessages.MarkerFireUnknown();
                            break;
                    }

                    if (LogThrottle.ShouldLog(marker, TimeSpan.FromMinutes(10)))
                    {
                        _logger.Warn(LucidPushEntryPointMessages.FireEventFailed() + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Waits until the session can receive messages, the session is gone,
        /// the wait times out or the entry point is disposed.
        /// </summary>
        private async Task WaitUntilSessionReachableAsync(string sessionId)
        {
            // Without a session id there is nothing to poll, so the event fires immediately.
            if (string.IsNullOrEmpty(sessionId)) { return; }

            // With a 15s wait and a 250ms poll, the session is checked at most about 60 times. On
            // timeout the event is still fired.
            DateTime deadline = DateTime.UtcNow + MessageChannelWait;
            while (!_disposed && DateTime.UtcNow < deadline)
            {
                SessionInfo session = _sessionManager.Sessions.FirstOrDefault(
                    s => string.Equals(s.Id, sessionId, StringComparison.OrdinalIgnoreCase));
                // A session that has vanished ends the wait, and the event is fired without it
                // being reachable.
                if (session == null) { break; } // gone - nothing more to wait for
                if (LucidPushEngine.CanReceiveMessages(session)) { break; }

                await Task.Delay(MessageChannelPoll).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Resolves a <see cref="User"/> for the push gate.
        /// Prefers the numeric InternalId and falls back to a case-insensitive
        /// username match.
        /// </summary>
        private User ResolveUserByIdOrName(long userInternalId, string userName)
        {
            // Every call fetches the full user list.
            User[] users = _userManager.GetUsers(new UserQuery()).Items;

            if (userInternalId > 0)
            {
                User byId = users.FirstOrDefault(u => u.InternalId == userInternalId);
                if (byId != null)
                {
                    return byId;
                }
            }

            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            // If several names differ only by case, the first in the user list wins.
            return users.FirstOrDefault(u => string.Equals(u.Name, userName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Copies the explicit fields MidaRa sends upstream from a UserDto.
        /// </summary>
        private void AddUserDtoFields(Dictionary<string, object> ctx, UserDto dto)
        {
            ctx["userName"] = dto.Name;
            ctx["userId"] = dto.Id;

            // HasPassword is read by reflection: the property lookup is null when
            // this server's UserDto has no such property, and then the field is skipped.
            object hasPassword = UserDtoHasPassword?.GetValue(dto);
            // A null value or a non-bool value leaves the key absent, the same as a missing
            // property.
            if (hasPassword is bool hp) { ctx["userHasPassword"] = hp; }

            // The timestamps are stored as UTC DateTime, not DateTimeOffset.
            if (dto.LastLoginDate.HasValue)    { ctx["userLastLoginDate"] = dto.LastLoginDate.Value.UtcDateTime; }
            if (dto.LastActivityDate.HasValue) { ctx["userLastActivityDate"] = dto.LastActivityDate.Value.UtcDateTime; }

            // Prefer the live user entity, via the shared context factory.
            User liveUser = _userManager.GetUsers(new UserQuery()).Items
                .FirstOrDefault(u => u.Id.ToString("N").Equals(dto.Id, StringComparison.OrdinalIgnoreCase));
            if (liveUser != null)
            {
                LucidPushContextFactory.AddUser(ctx, liveUser);
                // Returning here means the DTO policy fields below are never mixed with the live
                // user's fields.
                return;
            }

            // No live user match: fall back to the UserDto's own policy fields.
            if (dto.Policy != null)
            {
                var policy = dto.Policy;
                ctx["userIsAdministrator"]      = policy.IsAdministrator;
                ctx["userIsDisabled"]           = policy.IsDisabled;
                ctx["userIsHidden"]             = policy.IsHidden;
                ctx["userEnableMediaPlayback"]  = policy.EnableMediaPlayback;
                ctx["userEnableRemoteAccess"]   = policy.EnableRemoteAccess;
                ctx["userEnableAllDevices"]     = policy.EnableAllDevices;
                ctx["userInvalidLoginAttemptCount"] = policy.InvalidLoginAttemptCount;
            }
        }

        /// <summary>
        /// Resolves the authenticated user's internal id for the login gate.
        /// </summary>
        private long? ResolveUserInternalId(UserDto dto)
        {
            // This uses the same "N"-form, case-insensitive match as AddUserDtoFields. It returns
            // null when no user matches.
            User user = _userManager.GetUsers(new UserQuery()).Items
                .FirstOrDefault(u => u.Id.ToString("N").Equals(dto.Id, StringComparison.OrdinalIgnoreCase));
            return user?.InternalId;
        }
        #endregion

        #region _Fields_

        /// <summary>
        /// Longest time to wait for a session to become message-reachable before pushing anyway.
        /// </summary>
        private static readonly TimeSpan MessageChannelWait    = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan MessageChannelPoll    = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// This is resolved once per process. It is null when this server's UserDto has no
        /// HasPassword property.
        /// </summary>
        private static readonly PropertyInfo UserDtoHasPassword =
            typeof(UserDto).GetProperty("HasPassword");

        private readonly MediaBrowser.Common.Configuration.IApplicationPaths _applicationPaths;
        private readonly ILogger _logger;
        private readonly ILogManager _logManager;

        /// <summary>
        /// This guards both the dedupe map and the known-session set.
        /// </summary>
        private readonly object _sessionConnectLock = new object();

        /// <summary>
        /// Per session+user key (<c>SessionId|UserId</c>) time of last fired
        /// session_connect. A connect inside
        /// <see cref="SessionConnectDedupeWindow"/> of the recorded time is
        /// suppressed. Pruned lazily in the handler.
        /// </summary>
        private readonly Dictionary<string, DateTime> _sessionConnectFires =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These are the session ids seen on the last snapshot tick or rebuild. The set is replaced
        /// wholesale, never appended to.
        /// </summary>
        private readonly HashSet<string> _knownSessionIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private ILibraryManager _libraryManager;
        private ISessionManager _sessionManager;
        private IUserDataManager _userDataManager;
        private IUserManager    _userManager;
        /// <summary>
        /// This is volatile because it is read from timer and thread-pool threads while Dispose
        /// sets it.
        /// </summary>
        private volatile bool _disposed;
        private Timer _sessionSnapshotTimer;
        private static readonly TimeSpan SessionSnapshotInterval = TimeSpan.FromSeconds(20);
        #endregion
    }
}
