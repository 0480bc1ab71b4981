using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Models;
using MidaRa.Resources;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Session;

namespace MidaRa.Services.LucidPush
{
    /// <summary>
    /// LucidPush automation engine core: evaluates the enabled rules for an event context
    /// and delivers fullscreen MediaBrowser.Model.Session.MessageCommand messages via
    /// ISessionManager.SendMessageCommand. All hot-path methods are gated on the isActive
    /// delegate. Fire() obtains handler options through the injected loadOptions delegate;
    /// exceptions degrade to "evaluate zero rules".
    /// </summary>
    public class LucidPushEngine : IDisposable
    {
        private readonly IUserManager _userManager;
        private readonly ISessionManager _sessionManager;
        private readonly ILogger _logger;
        // Fire counters, cooldown state and activity history.
        private readonly LucidPushFireStore _fireStore;
        // Gated on the UseLucidPush option AND the LucidPush license.
        private readonly Func<bool> _isActive;
        // Handler options snapshot for Fire(): the configuration store's
        // GetLucidPushOptions() in production; an injected delegate in tests. A null
        // snapshot means "no rules available" - Fire returns 0.
        private readonly Func<LucidPushOptions> _loadOptions;
        // Lifecycle guard: Dispose() releases the fire store only once.
        private bool _disposed;

        // Fixed name of the fullscreen-message popup.
        private const string PopupMessageName = "GeneralCommand";

        /// <summary>
        /// Production wiring. While Plugin.Instance is null, the options loader yields null, so
        /// Fire returns 0.
        /// </summary>
        public LucidPushEngine(
            IUserManager userManager,
            ISessionManager sessionManager,
            ILogManager logManager,
            string dataDirectory)
            : this(userManager, sessionManager, logManager, dataDirectory,
                DefaultIsActive,
                () => Plugin.Instance?.GetOptionsStore().GetLucidPushOptions())
        {
        }

        /// <summary>
        /// Internal constructor with an injectable activity gate and LucidPush-options loader
        /// (tests) so the engine can be exercised without the full plugin object graph.
        /// </summary>
        internal LucidPushEngine(
            IUserManager userManager,
            ISessionManager sessionManager,
            ILogManager logManager,
            string dataDirectory,
            Func<bool> isActive,
            Func<LucidPushOptions> loadOptions)
        {
            _userManager = userManager ?? throw new ArgumentNullException(StringConstants.UserManagerParameter());
            _sessionManager = sessionManager ?? throw new ArgumentNullException(StringConstants.SessionManagerParameter());
            _logger = logManager.GetLogger(StringConstants.LucidPushLoggerName());
            _fireStore = new LucidPushFireStore(_logger, dataDirectory);
            // Neither delegate is null-checked. IsActive invokes the gate directly, and Fire
            // invokes the loader.
            _isActive = isActive;
            _loadOptions = loadOptions;
        }

        /// <summary>
        /// True only while LucidPush is both configured to run (the EnableLucidPush general
        /// option) and licensed (the LucidPush license flag).
        /// </summary>
        public bool IsActive => _isActive();

        // Shipped delegate IsActive value. Before the Plugin singleton is assigned IsActive
        // is false; a missing license manager also evaluates to false.
        private static bool DefaultIsActive()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null)
                return false;
            MidaRaGeneralUI general = plugin.GetGeneralOptions();
            bool licensed = plugin.LicenseManager?.IsLucidPushEnabled ?? false;
            return general.EnableLucidPush && licensed;
        }

        /// <summary>
        /// Drains any buffered fire-counter change to the store.
        /// </summary>
        public void Flush()
        {
            _fireStore.Flush();
        }

        /// <summary>
        /// Lifecycle disposal: releases the fire store once; a failure is only logged.
        /// </summary>
        public void Dispose()
        {
            // The flag is set before disposing, so a throwing store dispose is not attempted
            // again.
            if (_disposed) return;
            _disposed = true;
            try { _fireStore.Dispose(); }
            catch (Exception ex) { _logger.Debug(StringConstants.FireStoreDisposeFailedLog() + ex.Message); }
        }

        /// <summary>
        /// Activity-history page for the History tab: entries after skipping `skip`, at most
        /// `take`, together with the total count.
        /// </summary>
        public (long Total, List<HistoryEntry> Page) GetHistoryPage(int skip, int take)
        {
            (long total, System.Collections.Generic.List<LucidPushFireStore.HistoryDoc> page) =
                _fireStore.GetHistoryPage(skip, take);
            // Copies each stored document into HistoryEntry, so the store's document type never
            // reaches callers.
            var mapped = page.Select(h => new HistoryEntry
            {
                At = h.AtUtc,
                RuleId = h.RuleId,
                RuleName = h.RuleName,
                UserName = h.UserName,
                UserInternalId = h.UserInternalId,
                Title = h.Title,
                SessionCount = h.SessionCount
            }).ToList();
            return (total, mapped);
        }

        /// <summary>One activity-log row of the History tab.</summary>
        public class HistoryEntry
        {
            public DateTime At;
            public string RuleId = StringConstants.Empty();
            public string RuleName = StringConstants.Empty();
            public string UserName = StringConstants.Empty();
            public long UserInternalId;
            public string Title = StringConstants.Empty();
            public int SessionCount;
        }

        /// <summary>Clears the whole activity history (History tab "Clear").</summary>
        public void ClearHistory()
        {
            _fireStore.ClearHistory();
        }

        /// <summary>
        /// Deletes all persisted state for one rule (fire counters + cooldown rows + history
        /// entries) from the store (called on rule Delete / Clear all / prune).
        /// </summary>
        public void DeleteRuleData(string ruleId)
        {
            try { _fireStore.DeleteRuleData(ruleId); }
            catch (Exception ex) { _logger.Warn(StringConstants.DeleteRuleDataFailedLog() + ex.Message); }
        }

        // === Fire path ===

        /// <summary>
        /// Evaluates every enabled rule bound to `trigger` against the event context. Rules
        /// are processed in configured order. Returns the total number of popup deliveries
        /// (online sessions reached) across all fired rules - 0 when the engine is inactive,
        /// an options load fails, or no rule fires.
        /// </summary>
        public int Fire(
            LucidPushTrigger trigger,
            IReadOnlyDictionary<string, object> ctx,
            long? triggeringUserInternalId,
            string triggeringSessionId = null)
        {
            int totalDelivered = 0;
            try
            {
                // The gate runs inside the try. A throwing gate is logged and the method returns
                // 0.
                if (!IsActive)
                    return 0;

                LucidPushOptions options = _loadOptions();
                if (options == null)
                    return 0;

                // A null Rules list throws into the outer catch, and the method returns 0.
                foreach (LucidPushRule rule in options.Rules)
                {
                    // A failing rule is logged and skipped. Later rules still run, and deliveries
                    // already counted are kept.
                    try
                    {
                        if (!rule.Enabled || rule.Trigger != trigger)
                            continue;
                        totalDelivered += FireRuleCore(
                            rule, ctx, triggeringUserInternalId, triggeringSessionId, bypassDedup: false);
                    }
                    catch (Exception ex)
                    {
                        // Warnings are throttled per rule id to one per 10 minutes, so a rule
                        // failing on every event does not flood the log.
                        if (LogThrottle.ShouldLog(StringConstants.FireThrottleKeyPrefix() + rule.Id, TimeSpan.FromMinutes(10)))
                            _logger.Warn(StringConstants.RuleFailedLogPrefix() + rule.Name + StringConstants.RuleFailedLogMiddle() + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(StringConstants.FireFailedLog(), ex);
            }
            return totalDelivered;
        }

        /// <summary>
        /// Plugin-consumer API: fires a popup to the resolved user targets immediately. No
        /// rule evaluation, template rendering, cooldown or caps. Targets = the online
        /// sessions of each resolved user; returns the count of delivered sessions. History
        /// and counters are recorded only when at least one session was reached.
        /// </summary>
        public int FireExternal(string title, string body, IReadOnlyList<long> userIds)
        {
            // Not wrapped in a try, unlike Fire. Failures of the gate or the user lookup reach the
            // caller.
            if (!IsActive)
                return 0;

            List<User> targets = ResolveExternalTargets(userIds);
            int total = 0;
            foreach (User user in targets)
            {
                try
                {
                    int delivered = SendToUser(user, title, body, StringConstants.ExternalDispatchKind());
                    // Counters only when at least one session was reached.
                    if (delivered > 0)
                    {
                        // An empty rule id with a fixed rule name marks API pushes in counters and
                        // history.
                        RecordDelivery(StringConstants.Empty(), StringConstants.ApiNotifyRuleName(), user, title, delivered);
                        total += delivered;
                    }
                }
                catch (Exception ex)
                {
                    // All external failures share one throttle key, so only one warning is logged
                    // per 10 minutes across every user.
                    if (LogThrottle.ShouldLog(StringConstants.ExternalThrottleKey(), TimeSpan.FromMinutes(10)))
                        _logger.Warn(StringConstants.ExternalPushFailedLogPrefix() + user.Name + StringConstants.UserFailedLogMiddle() + ex.Message);
                }
            }
            return total;
        }

        // Resolves plugin-consumer target internal user ids to users.
        // null -> all users; empty input -> no users (no message).
        private List<User> ResolveExternalTargets(IReadOnlyList<long> userIds)
        {
            if (userIds == null)
                return _userManager.GetUsers(new UserQuery()).Items.ToList();

            if (userIds.Count == 0)
                return new List<User>();

            // The set collapses duplicate ids, so a user listed twice gets one popup. Ids with no
            // matching user are ignored.
            var wanted = new HashSet<long>(userIds);
            return _userManager.GetUsers(new UserQuery()).Items
                .Where(u => wanted.Contains(u.InternalId))
                .ToList();
        }

        /// <summary>
        /// "Run Now": if the rule is enabled fire it once immediately against the base
        /// context (no triggering user or session). Returns the popup-deliveries count (0 when
        /// inactive / disabled / nobody online - never throws).
        /// </summary>
        public int FireRuleNow(LucidPushRule rule)
        {
            // The Enabled check is needed here because FireRuleCore does not check it.
            if (!IsActive || !rule.Enabled)
                return 0;

            Dictionary<string, object> ctx = LucidPushContextFactory.BuildBase();
            // No triggering user: per-user placeholders come from each target user.
            try
            {
                // With no triggering user, a TriggeringUser rule resolves to nobody and returns 0.
                // Run Now still counts against the daily cap, cooldown and per-user cap.
                return FireRuleCore(rule, ctx, null, null, bypassDedup: false);
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog(StringConstants.RunNowThrottleKeyPrefix() + rule.Id, TimeSpan.FromMinutes(10)))
                    _logger.Warn(StringConstants.RuleFailedLogPrefix() + rule.Name + StringConstants.RuleFailedLogMiddle() + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Test-popup delivery to exactly one user (the admin's internal id) for the given
        /// candidate rule, using the given context. Exceptions PROPAGATE to the caller.
        /// </summary>
        public void TestFire(LucidPushRule rule, long adminInternalUserId, IReadOnlyDictionary<string, object> ctx)
        {
            // No activity gate, device filter, cooldown or caps apply here. Counters are still
            // recorded under the rule's own id.
            User admin = _userManager.GetUsers(new UserQuery()).Items
                .FirstOrDefault(u => u.InternalId == adminInternalUserId);
            if (admin == null)
                return;
            string title = ConditionEvaluator.Render(rule.TitleTemplate, ctx);
            string body = ConditionEvaluator.Render(rule.BodyTemplate, ctx);
            // No device filter and no preferred session, so every messageable session of the admin
            // receives the popup.
            int delivered = SendToUser(admin, title, body, StringConstants.TestRuleDispatchPrefix() + rule.Id, null, null, rule.PopupTimeoutMs);
            // Counters for the Test Popup - only when delivered to at least one session.
            if (delivered > 0)
            {
                RecordDelivery(rule.Id, rule.Name + StringConstants.TestRuleNameSuffix(), admin, title, delivered);
            }
        }

        // Evaluates one rule. bypassDedup=false applies the daily cap, cooldown and per-user
        // cap gates. Render ORDER: device filter → target resolution → per-candidate
        // condition evaluation → render title/body → delivery.
        private int FireRuleCore(
            LucidPushRule rule,
            IReadOnlyDictionary<string, object> ctx,
            long? triggeringUserInternalId,
            string triggeringSessionId,
            bool bypassDedup)
        {
            // Before target resolution - a rule restricted to a device not present in the
            // context is skipped entirely.
            if (rule.TargetDevices.Count > 0 && !DeviceFilterMatches(rule.TargetDevices, ctx))
                return 0;

            // For these triggers, conditions run once per candidate with that user's keys. For
            // every other trigger they run once on the shared context, where per-candidate user
            // keys are not yet present.
            bool evaluatePerCandidate = rule.Trigger is LucidPushTrigger.PlaybackStart
                or LucidPushTrigger.PlaybackStop
                or LucidPushTrigger.UserLogin;

            // An early rejection avoids target resolution and any cap reservation.
            if (!evaluatePerCandidate && !ConditionEvaluator.Evaluate(rule.Conditions, rule.Logic, ctx))
                return 0;

            List<User> users = ResolveTargets(rule, triggeringUserInternalId);
            if (users.Count == 0)
                return 0;

            // Daily send-attempt cap: one atomic read-check-increment - rules with
            // MaxFiresPerDay == 0 are unlimited. Taken AFTER target resolution so a
            // zero-target rule does not consume cap.
            string capReservedDayKey = null;
            if (!bypassDedup && rule.MaxFiresPerDay > 0)
            {
                // A refused reservation means today's cap is used up. No per-user state has been
                // touched yet.
                if (!_fireStore.TryReserveDailySend(rule.Id, rule.MaxFiresPerDay, out string reservedDayKey))
                    return 0;
                capReservedDayKey = reservedDayKey;
            }

            int totalDelivered = 0;
            int firedUsers = 0;
            string lastFiredUserName = null;
            try
            {
                foreach (User user in users)
                {
                    // Fresh case-insensitive dict PER candidate (no cross-user mutation).
                    var candidateCtx = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // AddUser then overwrites user keys copied from the incoming context with this
                    // candidate's values.
                    foreach (KeyValuePair<string, object> pair in ctx)
                        candidateCtx[pair.Key] = pair.Value;
                    LucidPushContextFactory.AddUser(candidateCtx, user);
                    // Per-candidate condition evaluation: the user is in scope so
                    // per-user placeholders resolve.
                    if (evaluatePerCandidate
                        && !ConditionEvaluator.Evaluate(rule.Conditions, rule.Logic, candidateCtx))
                        continue;

                    // Rendering is outside the delivery try. A render exception ends the whole
                    // rule, not just this user; the outer finally still refunds the daily cap if
                    // nobody was reached.
                    string title = ConditionEvaluator.Render(rule.TitleTemplate, candidateCtx);
                    string body = ConditionEvaluator.Render(rule.BodyTemplate, candidateCtx);

                    string userKey = user.InternalId.ToString(CultureInfo.InvariantCulture);
                    bool fireReserved = false;
                    DateTime reservedPriorLastFire = DateTime.MinValue;

                    // Cooldown + per-user count gates.
                    if (!bypassDedup)
                    {
                        // The prior last-fire time is kept so a refund can restore the cooldown
                        // exactly.
                        if (!_fireStore.TryReserveFire(
                                rule.Id,
                                userKey,
                                rule.CooldownMinutes,
                                rule.MaxFiresPerUser,
                                out DateTime priorLastFire))
                        {
                            // A user in cooldown or at the per-user cap is skipped, and the
                            // remaining candidates are still tried.
                            continue;
                        }
                        fireReserved = true;
                        reservedPriorLastFire = priorLastFire;
                    }

                    // The triggering session is preferred only for the triggering user. Other
                    // targets go through the device filter.
                    string preferredSessionId = triggeringUserInternalId.HasValue
                                                && user.InternalId == triggeringUserInternalId.Value
                                                    ? triggeringSessionId
                                                    : null;
                    int delivered = 0;
                    try
                    {
                        delivered = SendToUser(
                            user,
                            title,
                            body,
                            StringConstants.RuleDispatchPrefix() + rule.Id,
                            rule.TargetDevices,
                            preferredSessionId,
                            rule.PopupTimeoutMs);
                        // Counters + activity history only for popups that reached at least
                        // one online session.
                        if (delivered > 0)
                        {
                            totalDelivered += delivered;
                            firedUsers++;
                            lastFiredUserName = user.Name;
                            RecordDelivery(rule.Id, rule.Name, user, title, delivered);
                            _logger.Debug(StringConstants.RuleFiredLogPrefix() + rule.Name + StringConstants.RuleFiredLogMiddle() + user.Name + StringConstants.FullStop());
                        }
                    }
                    catch (Exception ex)
                    {
                        if (LogThrottle.ShouldLog(StringConstants.DeliverThrottleKeyPrefix() + rule.Id, TimeSpan.FromMinutes(10)))
                            _logger.Warn(
                                StringConstants.RuleFailedLogPrefix() + rule.Name + StringConstants.RuleToUserLogMiddle() + user.Name + StringConstants.UserFailedLogMiddle()
                                + ex.Message);
                    }
                    finally
                    {
                        // Runs when nothing was delivered or the send threw, so cooldown and
                        // per-user counts reflect only delivered popups.
                        if (fireReserved && delivered == 0)
                        {
                            try { _fireStore.RefundFire(rule.Id, userKey, reservedPriorLastFire); }
                            catch (Exception ex)
                            {
                                if (LogThrottle.ShouldLog(StringConstants.RefundThrottleKeyPrefix() + rule.Id, TimeSpan.FromMinutes(10)))
                                    _logger.Warn(
                                        StringConstants.RefundFailedLogPrefix() + rule.Name + StringConstants.RefundFailedLogMiddle()
                                        + ex.Message);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Daily-cap refund: a reservation that produced ZERO deliveries gives the
                // attempt back on ANY exit.
                if (capReservedDayKey != null && firedUsers == 0)
                {
                    // Example: with a cap of 3 and 2 sends reserved today, a third reservation
                    // that reaches nobody is returned here and the count stays at 2.
                    try { _fireStore.RefundDailySend(rule.Id, capReservedDayKey); }
                    catch (Exception ex)
                    {
                        if (LogThrottle.ShouldLog(StringConstants.RefundThrottleKeyPrefix() + rule.Id, TimeSpan.FromMinutes(10)))
                            _logger.Warn(
                                StringConstants.RefundFailedLogPrefix() + rule.Name + StringConstants.RefundFailedLogMiddle()
                                + ex.Message);
                    }
                }
            }

            // One user is logged by name. Several are logged as a count.
            if (firedUsers > 0)
            {
                _logger.Info(
                    firedUsers == 1
                        ? StringConstants.RuleFiredLogPrefix() + rule.Name + StringConstants.RuleFiredLogMiddle() + lastFiredUserName + StringConstants.FullStop()
                        : StringConstants.RuleFiredLogPrefix() + rule.Name + StringConstants.RuleFiredLogMiddle() + firedUsers + StringConstants.UsersLogEnd());
            }
            return totalDelivered;
        }

        // A rule restricted to devices matches only a context naming one of them.
        private static bool DeviceFilterMatches(List<string> targetDevices, IReadOnlyDictionary<string, object> ctx)
        {
            ctx.TryGetValue(StringConstants.DeviceIdKey(), out object rawId);
            ctx.TryGetValue(StringConstants.DeviceNameKey(), out object rawName);
            // Either value may be null. string.Equals of a non-null entry with null is false, so a
            // null never matches.
            string deviceId = rawId != null ? rawId.ToString() : null;
            string deviceName = rawName != null ? rawName.ToString() : null;
            // A context without device keys never matches. The base context used by Run Now has
            // none, so device-restricted rules deliver nothing there.
            if (deviceId == null && deviceName == null)
                return false;
            return targetDevices.Any(d =>
                string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d, deviceName, StringComparison.OrdinalIgnoreCase));
        }

        private List<User> ResolveTargets(LucidPushRule rule, long? triggeringUserInternalId)
        {
            // Target values not listed here fall through to all users.
            switch (rule.Target)
            {
                case LucidPushTarget.TriggeringUser:
                    if (!triggeringUserInternalId.HasValue)
                        return new List<User>();
                    // An id with no matching user yields an empty list and no delivery.
                    User triggering = _userManager.GetUsers(new UserQuery()).Items
                        .FirstOrDefault(u => u.InternalId == triggeringUserInternalId.Value);
                    return triggering == null ? new List<User>() : new List<User> { triggering };

                case LucidPushTarget.SpecificUsers:
                    if (rule.TargetUserIds.Count == 0)
                        return new List<User>();
                    var wanted = new HashSet<long>(rule.TargetUserIds);
                    return _userManager.GetUsers(new UserQuery()).Items
                        .Where(u => wanted.Contains(u.InternalId))
                        .ToList();

                case LucidPushTarget.AllUsers:
                default:
                    return _userManager.GetUsers(new UserQuery()).Items.ToList();
            }
        }

        // Logs the dispatch kind (rule-{id} / rule-{id}-test / external) and delivers the
        // popup to the user's sessions.
        private int SendToUser(
            User user,
            string title,
            string body,
            string dispatchKind,
            IReadOnlyList<string> deviceFilter = null,
            string preferredSessionId = null,
            int timeoutMs = 0)
        {
            _logger.Debug(StringConstants.DispatchLogPrefix() + dispatchKind + StringConstants.DispatchLogArrow() + user.Name + StringConstants.FullStop());
            return DeliverToSessions(user, title, body, deviceFilter, preferredSessionId, timeoutMs);
        }

        // deviceFilter: optional per-rule allowed client Device Id/name list (null/empty
        // -> unrestricted). preferredSessionId: a session id (typically the triggering
        // session) that takes precedence over the filter when present.
        private int DeliverToSessions(
            User user,
            string title,
            string body,
            IReadOnlyList<string> deviceFilter,
            string preferredSessionId,
            int timeoutMs)
        {
            try
            {
                // Only sessions with an active controller that supports the popup message count as
                // targets.
                List<SessionInfo> userSessions = _sessionManager.Sessions
                    .Where(s => s.UserInternalId == user.InternalId && CanReceiveMessages(s))
                    .ToList();

                // Preferred (triggering) session, when present, identifies its exact client and
                // takes precedence. Otherwise apply the optional per-rule Device Id / name filter.
                // No filter and no preferred session -> every session of that user.
                List<SessionInfo> preferred = string.IsNullOrEmpty(preferredSessionId)
                    ? null
                    : userSessions.Where(s => string.Equals(s.Id, preferredSessionId, StringComparison.OrdinalIgnoreCase)).ToList();

                IEnumerable<SessionInfo> targets;
                // If the preferred id is not among the messageable sessions, the method falls back
                // to the device filter rather than delivering nothing.
                if (preferred != null && preferred.Count > 0)
                {
                    targets = preferred;
                }
                else if (deviceFilter != null && deviceFilter.Count > 0)
                {
                    targets = userSessions.Where(s =>
                        deviceFilter.Any(d =>
                            string.Equals(d, s.DeviceId, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(d, s.DeviceName, StringComparison.OrdinalIgnoreCase)));
                }
                else
                {
                    targets = userSessions;
                }

                var command = new MessageCommand
                {
                    Header = title,
                    Text = body,
                    TimeoutMs = timeoutMs
                };

                int deliveredSessions = 0;
                foreach (SessionInfo session in targets)
                {
                    try
                    {
                        string sessionId = session.Id;
                        // Fire-and-forget. A session counts as delivered once the send starts;
                        // asynchronous faults are only logged at debug level.
                        _sessionManager.SendMessageCommand(null, sessionId, command, CancellationToken.None)
                            .ContinueWith(
                                t => _logger.Debug(StringConstants.SendFailedLogPrefix() + sessionId
                                                   + StringConstants.SendFailedLogMiddle() + t.Exception?.GetBaseException().Message),
                                TaskContinuationOptions.OnlyOnFaulted);
                        deliveredSessions++;
                    }
                    catch (Exception ex)
                    {
                        // A bad/unreachable session must not stop delivery to the rest.
                        _logger.Debug(StringConstants.SendFailedLogPrefix() + session.Id + StringConstants.SendFailedLogMiddle() + ex.Message);
                    }
                }
                return deliveredSessions;
            }
            catch (Exception ex)
            {
                // ISessionManager.Sessions enumeration is not expected to fail, but a hot-path
                // caller must never see it throw: log and deliver to zero sessions.
                _logger.Debug(StringConstants.SessionEnumerationFailedLog() + ex.Message);
                return 0;
            }
        }

        public static bool CanReceiveMessages(SessionInfo session)
        {
            // A session with no controller list cannot receive popups.
            return session.SessionControllers != null
                   && session.SessionControllers.Any(c =>
                       c != null
                       && c.IsSessionActive
                       && c.SupportsMessage(PopupMessageName));
        }

        // === Audit counters + activity history ===

        // Records one delivered popup (counters + bounded history entry) in the fire store.
        // Called only for delivered popups (delivered > 0).
        private void RecordDelivery(
            string ruleId,
            string ruleName,
            User user,
            string title,
            int sessionCount)
        {
            _fireStore.RecordDelivery(ruleId, ruleName, user.InternalId, user.Name, title, sessionCount);
        }
    }
}
