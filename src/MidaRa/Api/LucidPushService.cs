/*
 * Exposes the LucidPush notification feature over HTTP: an external sender sends ad-hoc popups or
 * fires saved API-trigger rules, and the admin editor manages rules, history, the API key and
 * lookup lists of users, sessions and condition fields. All routes skip the host's own
 * authentication, so each handler does its own check. External calls need the X-LucidPush-Key
 * header. Admin calls accept that key or a logged-in administrator, and test and key regeneration
 * need the administrator. Rules and the API key are read from and written back to the plugin's
 * options store, while sending, test firing and history live in the plugin's LucidPushEngine.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Tasks;
using MidaRa.Services.LucidPush;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Services;

namespace MidaRa.Api;

/// <summary>
/// The framework does no authentication for this route, so the Post handler below must pass
/// AcceptApiKey before anything is sent.
/// </summary>
[Route("/LucidPush/Notify", "POST", Summary = "External server pushes a notification to Emby users")]
[Unauthenticated]
public class LucidPushNotifyRequest : IReturn<LucidPushNotifyResponse>
{
    public string Title { get; set; } = Lang.S.Empty;
    public string Body { get; set; } = Lang.S.Empty;
    /// <summary>
    /// Passed to the engine unchanged, including null.
    /// </summary>
    public long[]? UserIds { get; set; }
}

public class LucidPushNotifyResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = Lang.S.Empty;
    /// <summary>
    /// Number of sessions the engine reports as reached; the handler sets Success only when this is
    /// above zero.
    /// </summary>
    public int Sent { get; set; }
}

[Route("/LucidPush/Fire", "POST", Summary = "Fires a saved rule on demand (API trigger rules only)")]
[Unauthenticated]
public class LucidPushFireRequest : IReturn<LucidPushFireResponse>
{
    /// <summary>
    /// Matched against saved rule ids without regard to case.
    /// </summary>
    public string Id { get; set; } = Lang.S.Empty;
}

public class LucidPushFireResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = Lang.S.Empty;
    public string RuleName { get; set; } = Lang.S.Empty;
    public int Sent { get; set; }
}

[Route("/LucidPush/Rules", "GET", Summary = "Lists all LucidPush rules")]
[Unauthenticated]
public class LucidPushGetRulesRequest : IReturn<LucidPushRulesResponse> { }

/// <summary>
/// A blank or missing rule Id creates a new rule with a generated id. Otherwise the rule with the
/// same id is replaced, or appended if none matches.
/// </summary>
[Route("/LucidPush/Rules", "POST", Summary = "Creates or updates a LucidPush rule (matched by Id; empty Id = new)")]
[Unauthenticated]
public class LucidPushSaveRuleRequest : IReturn<LucidPushRulesResponse>
{
    public MidaRa.Models.LucidPushRule? Rule { get; set; }
}

public class LucidPushRulesResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = Lang.S.Empty;
    public List<MidaRa.Models.LucidPushRule> Rules { get; set; } = new();
}

[Route("/LucidPush/DeleteRule", "POST", Summary = "Deletes a LucidPush rule by id")]
[Unauthenticated]
public class LucidPushDeleteRuleRequest : IReturn<LucidPushRulesResponse>
{
    public string Id { get; set; } = Lang.S.Empty;
}

[Route("/LucidPush/Test", "POST", Summary = "Test-fires a rule at the calling admin : always displays, bypasses conditions, targeting and fire limits. Accepts an inline rule so unsaved editor content works too.")]
[Unauthenticated]
public class LucidPushTestRequest : IReturn<LucidPushSimpleResult>
{
    /// <summary>
    /// The rule to test (full object, as built in the editor : unsaved edits work too)
    /// </summary>
    public MidaRa.Models.LucidPushRule? Rule { get; set; }
}

[Route("/LucidPush/History", "GET", Summary = "Delivery history page (newest first): who actually received which popup")]
[Unauthenticated]
public class LucidPushHistoryRequest : IReturn<LucidPushHistoryResponse>
{
    /// <summary>
    /// Clamped by the handler: zero or negative becomes 25 and anything above 100 becomes 100.
    /// </summary>
    public int Take { get; set; } = 25;
    public int Skip { get; set; }
}

public class LucidPushHistoryResponse
{
    public List<LucidPushHistoryItem> Entries { get; set; } = new();
    /// <summary>
    /// Total number of stored history rows, not just those on this page, so the editor can page
    /// through them.
    /// </summary>
    public long Total { get; set; }
    /// <summary>
    /// The offset actually used after negative values are clamped to zero.
    /// </summary>
    public int Skip { get; set; }
}

public class LucidPushHistoryItem
{
    /// <summary>
    /// Delivery time formatted as yyyy-MM-dd HH:mm:ss with the invariant culture.
    /// </summary>
    public string At { get; set; } = Lang.S.Empty;
    public string RuleId { get; set; } = Lang.S.Empty;
    public string RuleName { get; set; } = Lang.S.Empty;
    public string UserName { get; set; } = Lang.S.Empty;
    public string Title { get; set; } = Lang.S.Empty;
    public int SessionCount { get; set; }
}

[Route("/LucidPush/ClearHistory", "POST", Summary = "Clears the LucidPush delivery history")]
[Unauthenticated]
public class LucidPushClearHistoryRequest : IReturn<LucidPushSimpleResult>
{
}

[Route("/LucidPush/Fields", "GET", Summary = "Condition field catalog for the rule editor")]
[Unauthenticated]
public class LucidPushFieldsRequest : IReturn<LucidPushFieldsResponse> { }

public class LucidPushFieldsResponse
{
    public List<ConditionFieldInfo> Fields { get; set; } = new();
    public List<string> Operators { get; set; } = new();
    public List<string> Triggers { get; set; } = new();
    public List<string> Levels { get; set; } = new();
    public List<LucidPushTriggerInfo> TriggerInfos { get; set; } = new();
}

[Route("/LucidPush/Users", "GET", Summary = "Emby users for rule targeting")]
[Unauthenticated]
public class LucidPushUsersRequest : IReturn<LucidPushUsersResponse> { }

public class LucidPushUsersResponse
{
    public List<LucidPushUserItem> Users { get; set; } = new();
}

public class LucidPushUserItem
{
    public long InternalId { get; set; }
    public string Name { get; set; } = Lang.S.Empty;
    public bool IsAdmin { get; set; }
    public bool IsDisabled { get; set; }
}

[Route("/LucidPush/Sessions", "GET", Summary = "Active sessions for device targeting")]
[Unauthenticated]
public class LucidPushSessionsRequest : IReturn<LucidPushSessionsResponse> { }

public class LucidPushSessionsResponse
{
    public List<LucidPushSessionItem> Sessions { get; set; } = new();
}

public class LucidPushSessionItem
{
    public string Id { get; set; } = Lang.S.Empty;
    public string UserName { get; set; } = Lang.S.Empty;
    public string DeviceName { get; set; } = Lang.S.Empty;
    public string DeviceId { get; set; } = Lang.S.Empty;
    public string Client { get; set; } = Lang.S.Empty;
    public string LastActivity { get; set; } = Lang.S.Empty;
}

[Route("/LucidPush/RegenerateApiKey", "POST", Summary = "Generates a new LucidPush API key")]
[Unauthenticated]
public class LucidPushRegenerateKeyRequest : IReturn<LucidPushRegenerateKeyResponse> { }

public class LucidPushRegenerateKeyResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// The new key as uppercase hex, 64 characters for the 32 random bytes.
    /// </summary>
    public string ApiKey { get; set; } = Lang.S.Empty;
}

public class LucidPushSimpleResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = Lang.S.Empty;
}

public class LucidPushService : BaseApiService
{
    private readonly ILogger _logger;
    private readonly IUserManager _userManager;
    private readonly ISessionManager _sessionManager;

    /// <summary>
    /// Used both as the rejection text and as the throttle key for the warning, so repeated bad
    /// keys log once per window.
    /// </summary>
    private const string ApiKeyRejection = "Invalid or missing X-LucidPush-Key";

    /// <summary>
    /// Keeps the user and session managers for the lookup endpoints. Rules, options and the engine
    /// are reached through Plugin.Instance on each call rather than held here.
    /// </summary>
    public LucidPushService(ILogManager logManager, IUserManager userManager, ISessionManager sessionManager)
    {
        _logger = logManager.GetLogger(GetType().Name);
        _userManager = userManager;
        _sessionManager = sessionManager;
    }

    // ---------- External API (apikey auth) ----------

    public object Post(LucidPushNotifyRequest request)
    {
        // The key check runs before the engine check, so a caller with a bad key gets 403 even
        // when LucidPush is inactive.
        if (!AcceptApiKey())
        {
            return new LucidPushNotifyResponse { Success = false, Message = Lang.S.UnauthorizedInvalidApiKey };
        }

        var engine = Plugin.Instance?.LucidPushEngine;
        if (engine == null || !engine.IsActive)
        {
            return new LucidPushNotifyResponse { Success = false, Message = Lang.S.LucidPushNotActive };
        }

        if (string.IsNullOrWhiteSpace(request.Title))
        {
            return new LucidPushNotifyResponse { Success = false, Message = Lang.S.LucidPushApiTitleRequired };
        }

        // A null Body is sent as an empty string. The title was already checked for being
        // non-blank.
        var sent = engine.FireExternal(request.Title, request.Body ?? Lang.S.Empty, request.UserIds);
        _logger.Info($"LucidPush api notify: '{request.Title}' -> {sent} session(s)");

        return new LucidPushNotifyResponse
        {
            Success = sent > 0,
            Message = sent > 0 ? Lang.S.LucidPushNotifyOk : Lang.S.LucidPushNotifyNone,
            Sent = sent
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned: key, active engine, non-blank
    /// id, rule exists, rule uses the ApiPush trigger, rule enabled. A disabled API rule, for
    /// example, reports the disabled message only after it has been found and its trigger checked.
    /// </summary>
    public object Post(LucidPushFireRequest request)
    {
        if (!AcceptApiKey())
        {
            return Fail(Lang.S.UnauthorizedInvalidApiKey);
        }

        var engine = Plugin.Instance?.LucidPushEngine;
        if (engine == null || !engine.IsActive)
        {
            return Fail(Lang.S.LucidPushNotActive);
        }

        if (string.IsNullOrWhiteSpace(request.Id))
        {
            return Fail(Lang.S.LucidPushApiIdRequired);
        }

        var options = GetOptions();
        var rule = options?.Rules.FirstOrDefault(r => string.Equals(r.Id, request.Id, StringComparison.OrdinalIgnoreCase));
        if (rule == null)
        {
            return Fail(Lang.S.LucidPushApiRuleNotFound);
        }

        if (rule.Trigger != MidaRa.Models.LucidPushTrigger.ApiPush)
        {
            return Fail(Lang.S.LucidPushApiFireNotApi);
        }

        if (!rule.Enabled)
        {
            return Fail(Lang.S.LucidPushApiFireDisabled);
        }

        // Conditions and targeting are left to the engine. This handler only reports how many
        // sessions were reached.
        var sent = engine.FireRuleNow(rule);
        return new LucidPushFireResponse
        {
            Success = sent > 0,
            Message = sent > 0
                ? Lang.S.LucidPushApiFireOk
                : (rule.Target == MidaRa.Models.LucidPushTarget.Devices ? Lang.S.LucidPushApiFireNoSessions : Lang.S.LucidPushNotifyNone),
            RuleName = rule.Name,
            Sent = sent
        };
    }

    // ---------- Admin endpoints (api key or server admin required) ----------

    private void EnsureAdmin()
    {
        // A valid key returns at once. Otherwise a logged-in administrator is required, and
        // GetCurrentUserOrThrow throws a 403 HttpException that aborts the handler.
        if (!IsApiKeyValid())
        {
            GetCurrentUserOrThrow();
        }
    }

    public LucidPushRulesResponse Get(LucidPushGetRulesRequest request)
    {
        EnsureAdmin();
        var options = GetOptions();
        // An unavailable options store yields an empty list rather than a failure.
        return new LucidPushRulesResponse { Success = true, Rules = options?.Rules ?? new() };
    }

    public LucidPushRulesResponse Post(LucidPushSaveRuleRequest request)
    {
        EnsureAdmin();
        var options = GetOptions();
        if (options == null || request.Rule == null)
        {
            return new LucidPushRulesResponse { Success = false, Message = Lang.S.LucidPushInvalidRequest };
        }

        var incoming = request.Rule;
        // Must run before ValidateRule, which reads TargetDevices.Count and TargetUserIds.Count
        // and so needs those lists non-null.
        NormalizeRule(incoming);

        var validationError = ValidateRule(incoming);
        if (validationError != null)
        {
            // On a validation error nothing is stored, and the current saved rules are returned so
            // the editor can refresh.
            return new LucidPushRulesResponse { Success = false, Message = validationError, Rules = options.Rules };
        }

        if (string.IsNullOrWhiteSpace(incoming.Id))
        {
            // Format "N" gives 32 hex digits without hyphens.
            incoming.Id = Guid.NewGuid().ToString("N");
        }

        var index = options.Rules.FindIndex(r => string.Equals(r.Id, incoming.Id, StringComparison.OrdinalIgnoreCase));
        // Callers need not send a creation time. An existing rule keeps its stored CreatedUtc and
        // a new rule gets the current time. If the stored rule also holds DateTime.MinValue, the
        // current time is used instead.
        if (incoming.CreatedUtc == DateTime.MinValue)
        {
            incoming.CreatedUtc = index >= 0 ? options.Rules[index].CreatedUtc : DateTime.UtcNow;
            if (incoming.CreatedUtc == DateTime.MinValue)
            {
                incoming.CreatedUtc = DateTime.UtcNow;
            }
        }

        if (index >= 0)
        {
            // Replaces the whole stored rule with the incoming object, so every field comes from
            // the request.
            options.Rules[index] = incoming;
        }
        else
        {
            options.Rules.Add(incoming);
        }

        // Options are written back only after the list has been changed, and the response carries
        // the list as stored.
        SetOptions(options);
        return new LucidPushRulesResponse { Success = true, Message = Lang.S.LucidPushRuleSaved, Rules = options.Rules };
    }

    public LucidPushRulesResponse Post(LucidPushDeleteRuleRequest request)
    {
        EnsureAdmin();
        var options = GetOptions();
        if (options == null)
        {
            return new LucidPushRulesResponse { Success = false, Message = Lang.S.LucidPushRuleNotFound };
        }

        // Removes every rule whose id matches without regard to case. A blank id normally matches
        // nothing and gives the not-found message.
        var removed = options.Rules.RemoveAll(r => string.Equals(r.Id, request.Id, StringComparison.OrdinalIgnoreCase));
        // The options are written back whether or not anything was removed. The engine's per-rule
        // data is dropped only when at least one rule matched.
        SetOptions(options);
        if (removed > 0)
        {
            Plugin.Instance?.LucidPushEngine?.DeleteRuleData(request.Id);
        }

        return new LucidPushRulesResponse { Success = removed > 0, Message = removed > 0 ? Lang.S.LucidPushRuleDeleted : Lang.S.LucidPushApiRuleNotFound, Rules = options.Rules };
    }

    /// <summary>
    /// Requires a logged-in administrator, never the API key, because the popup goes to the
    /// caller's own user. The rule is normalized but not validated, so unsaved or disabled editor
    /// content can still be tested.
    /// </summary>
    public LucidPushSimpleResult Post(LucidPushTestRequest request)
    {
        var user = GetCurrentUserOrThrow();
        var engine = Plugin.Instance?.LucidPushEngine;
        if (engine == null || request.Rule == null || user == null)
        {
            return new LucidPushSimpleResult { Success = false, Message = Lang.S.LucidPushInvalidRequest };
        }

        NormalizeRule(request.Rule);
        // The context holds only base values and the calling user. Item- or session-specific
        // fields used by conditions or templates have no values here.
        var ctx = LucidPushContextFactory.BuildBase();
        LucidPushContextFactory.AddUser(ctx, user);
        engine.TestFire(request.Rule, user.InternalId, ctx);
        return new LucidPushSimpleResult { Success = true, Message = Lang.S.LucidPushTestSent + user.Name };
    }

    public LucidPushHistoryResponse Get(LucidPushHistoryRequest request)
    {
        EnsureAdmin();
        var engine = Plugin.Instance?.LucidPushEngine;
        // For example, Skip -5 and Take 0 become skip 0 and take 25, and Take 500 becomes 100.
        var skip = Math.Max(0, request.Skip);
        var take = request.Take > 0 ? Math.Min(request.Take, 100) : 25;
        // When the engine is unavailable the page is empty with a total of zero instead of an
        // error.
        var (total, rows) = engine?.GetHistoryPage(skip, take) ?? (0L, new List<LucidPushEngine.HistoryEntry>());
        return new LucidPushHistoryResponse
        {
            Total = total,
            Skip = skip,
            Entries = rows.Select(r => new LucidPushHistoryItem
            {
                At = r.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                RuleId = r.RuleId,
                RuleName = r.RuleName,
                UserName = r.UserName,
                Title = r.Title,
                SessionCount = r.SessionCount
            }).ToList()
        };
    }

    public LucidPushSimpleResult Post(LucidPushClearHistoryRequest request)
    {
        EnsureAdmin();
        Plugin.Instance?.LucidPushEngine?.ClearHistory();
        return new LucidPushSimpleResult { Success = true, Message = Lang.S.LucidPushHistoryCleared };
    }

    public LucidPushFieldsResponse Get(LucidPushFieldsRequest request)
    {
        // Lists option values for the editor. Enum.GetNames returns names ordered by their
        // underlying values.
        EnsureAdmin();
        return new LucidPushFieldsResponse
        {
            Fields = ConditionFieldCatalog.All.ToList(),
            Operators = Enum.GetNames(typeof(MidaRa.Models.ConditionOperator)).ToList(),
            Triggers = Enum.GetNames(typeof(MidaRa.Models.LucidPushTrigger)).ToList(),
            Levels = Enum.GetNames(typeof(MediaBrowser.Model.Notifications.NotificationLevel)).ToList(),
            TriggerInfos = LucidPushTriggerCatalog.All.ToList()
        };
    }

    public LucidPushUsersResponse Get(LucidPushUsersRequest request)
    {
        EnsureAdmin();
        // A default UserQuery is passed, so the list includes disabled users and marks them with
        // IsDisabled.
        var users = _userManager.GetUsers(new MediaBrowser.Model.Querying.UserQuery());
        return new LucidPushUsersResponse
        {
            Users = users.Items.Select(u => new LucidPushUserItem
            {
                InternalId = u.InternalId,
                Name = u.Name,
                IsAdmin = u.Policy?.IsAdministrator ?? false,
                IsDisabled = u.Policy?.IsDisabled ?? false
            }).ToList()
        };
    }

    public LucidPushSessionsResponse Get(LucidPushSessionsRequest request)
    {
        EnsureAdmin();
        // Lists the session manager's current sessions so the editor can choose devices.
        // LastActivity uses the same invariant format as history.
        return new LucidPushSessionsResponse
        {
            Sessions = _sessionManager.Sessions.Select(s => new LucidPushSessionItem
            {
                Id = s.Id,
                UserName = s.UserName,
                DeviceName = s.DeviceName,
                DeviceId = s.DeviceId,
                Client = s.Client,
                LastActivity = s.LastActivityDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            }).ToList()
        };
    }

    public LucidPushRegenerateKeyResponse Post(LucidPushRegenerateKeyRequest request)
    {
        // Only a logged-in administrator may rotate the key; the current key is not accepted. The
        // return value is discarded because the call exists only to throw on failure.
        GetCurrentUserOrThrow();
        var options = GetOptions();
        if (options == null)
        {
            return new LucidPushRegenerateKeyResponse { Success = false };
        }

        // Random bytes from a cryptographic generator, hex-encoded. Saving replaces the old key at
        // once, so later calls that send the old header fail.
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        var key = Convert.ToHexString(bytes);
        options.ApiKey = key;
        SetOptions(options);
        _logger.Info("LucidPush api key regenerated");

        return new LucidPushRegenerateKeyResponse { Success = true, ApiKey = key };
    }

    /// <summary>
    /// Replaces null strings and lists with empty values so later code can read them without null
    /// checks. Negative limits and timeouts are raised to zero, so a CooldownMinutes of -5 is
    /// stored as 0. The name is also trimmed.
    /// </summary>
    private static void NormalizeRule(MidaRa.Models.LucidPushRule rule)
    {
        rule.Name = rule.Name?.Trim() ?? Lang.S.Empty;
        rule.TitleTemplate ??= Lang.S.Empty;
        rule.BodyTemplate ??= Lang.S.Empty;
        rule.Url ??= Lang.S.Empty;
        rule.ScheduleTime ??= Lang.S.Empty;
        rule.ScheduleDays ??= Lang.S.Empty;
        rule.Conditions ??= new List<MidaRa.Models.LucidPushCondition>();
        rule.TargetUserIds ??= new List<long>();
        rule.TargetDevices ??= new List<string>();
        foreach (var condition in rule.Conditions)
        {
            condition.Field ??= Lang.S.Empty;
            condition.Value ??= Lang.S.Empty;
        }

        rule.CooldownMinutes = Math.Max(0, rule.CooldownMinutes);
        rule.MaxFiresPerUser = Math.Max(0, rule.MaxFiresPerUser);
        rule.MaxFiresPerDay = Math.Max(0, rule.MaxFiresPerDay);
        rule.AutoDeleteAfterDays = Math.Max(0, rule.AutoDeleteAfterDays);
        rule.PopupTimeoutMs = Math.Max(0, rule.PopupTimeoutMs);
    }

    /// <summary>
    /// Returns an error message for a rule that can't fire as configured, or null. Disabled
    /// rules are only checked for a known trigger and target.
    /// </summary>
    internal static string? ValidateRule(MidaRa.Models.LucidPushRule rule)
    {
        if (!Enum.IsDefined(typeof(MidaRa.Models.LucidPushTrigger), rule.Trigger))
        {
            return Lang.S.LucidPushRuleTriggerUnknown;
        }

        if (!Enum.IsDefined(typeof(MidaRa.Models.LucidPushTarget), rule.Target))
        {
            return Lang.S.LucidPushRuleTargetUnknown;
        }

        if (!rule.Enabled)
        {
            return null;
        }

        // These triggers are treated as needing a client user, so they may not target Devices and
        // may not carry a device list.
        var requiresClient = rule.Trigger is MidaRa.Models.LucidPushTrigger.DeviceInactive
            or MidaRa.Models.LucidPushTrigger.ItemDownloaded
            or MidaRa.Models.LucidPushTrigger.SubtitleDownloaded;
        if (requiresClient && rule.Target == MidaRa.Models.LucidPushTarget.Devices)
        {
            return Lang.S.LucidPushRuleNeedsTarget;
        }

        // Checked separately from Target, so a device list left over under another target still
        // rejects the rule.
        if (requiresClient && rule.TargetDevices.Count > 0)
        {
            return Lang.S.LucidPushRuleNoDevices;
        }

        // SpecificUsers needs at least one user id. An empty list returns the same needs-target
        // message as the device case.
        if (rule.Target == MidaRa.Models.LucidPushTarget.SpecificUsers && rule.TargetUserIds.Count == 0)
        {
            return Lang.S.LucidPushRuleNeedsTarget;
        }

        if (rule.Trigger == MidaRa.Models.LucidPushTrigger.Scheduled)
        {
            // An empty ScheduleTime is allowed and not parsed. ScheduleDays is always parsed, so
            // its parser decides whether an empty value is valid.
            if (!string.IsNullOrWhiteSpace(rule.ScheduleTime)
                && !LucidPushScheduledTask.TryParseScheduleTime(rule.ScheduleTime, out _))
            {
                return Lang.S.LucidPushRuleScheduleTimeInvalid;
            }

            if (!LucidPushScheduledTask.TryParseScheduleDays(rule.ScheduleDays, out _))
            {
                return Lang.S.LucidPushRuleScheduleDaysInvalid;
            }
        }

        return null;
    }

    private LucidPushOptions? GetOptions()
    {
        // Returns null when the plugin is not loaded, and every handler treats that as a failure
        // or an empty result.
        return Plugin.Instance?.GetOptionsStore().GetLucidPushOptions();
    }

    private void SetOptions(LucidPushOptions options)
    {
        Plugin.Instance?.GetOptionsStore().SetLucidPushOptions(options);
    }

    private bool IsApiKeyValid()
    {
        var options = GetOptions();
        // No stored key means an empty expected value, and the Length check below then rejects
        // every key until one is generated.
        var expected = options?.ApiKey ?? Lang.S.Empty;
        // Read from the X-LucidPush-Key request header. A missing header gives null and fails the
        // check.
        var provided = Request?.Headers["X-LucidPush-Key"];

        // The lengths are compared before the byte comparison. FixedTimeEquals takes the same time
        // whatever the bytes contain, so equal-length keys that differ early and late cannot be
        // told apart by timing.
        return expected.Length > 0
               && !string.IsNullOrEmpty(provided)
               && provided.Length == expected.Length
               && CryptographicOperations.FixedTimeEquals(
                   Encoding.UTF8.GetBytes(provided),
                   Encoding.UTF8.GetBytes(expected));
    }

    /// <summary>
    /// Api key check for the external api. On rejection the warning is logged at most once per
    /// 10 minutes and the response status is set to 403.
    /// </summary>
    private bool AcceptApiKey()
    {
        if (IsApiKeyValid())
        {
            return true;
        }

        // Shares its throttle entry with no other warning, so many bad requests within ten minutes
        // produce one log line.
        if (LogThrottle.ShouldLog(ApiKeyRejection, TimeSpan.FromMinutes(10)))
        {
            _logger.Warn(Lang.S.LucidPushApiBadKeyWarn);
        }

        // Only the status is set and the method returns false. The caller still sends its own
        // failure body, unlike GetCurrentUserOrThrow, which throws.
        if (Request?.Response != null)
        {
            Request.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            Request.Response.StatusDescription = Lang.S.UnauthorizedInvalidApiKey;
        }

        return false;
    }

    private MediaBrowser.Controller.Entities.User GetCurrentUserOrThrow()
    {
        try
        {
            // Any exception while resolving the user is logged and treated like a missing or
            // non-admin user.
            var user = Plugin.Instance?.Resolve<ISessionContext>()?.GetUser(Request);
            if (user?.Policy?.IsAdministrator == true)
            {
                return user;
            }
        }
        catch (Exception ex)
        {
            _logger.ErrorException("Failed to resolve the calling user", ex);
        }

        // The ":user" suffix gives this warning its own ten-minute throttle, apart from the
        // API-key warning.
        if (LogThrottle.ShouldLog(ApiKeyRejection + ":user", TimeSpan.FromMinutes(10)))
        {
            _logger.Warn(Lang.S.LucidPushApiNoUserWarn);
        }

        // Sets 403 on the response and then throws, so callers never get past this method without
        // an administrator.
        Request.Response.StatusCode = (int)HttpStatusCode.Forbidden;
        Request.Response.StatusDescription = Lang.S.UnauthorizedAdminOnly;
        throw new HttpException(Lang.S.UnauthorizedAdminOnly) { StatusCode = HttpStatusCode.Forbidden };
    }

    /// <summary>
    /// Failure result used by the Fire handler, with Sent fixed at zero and RuleName left empty.
    /// </summary>
    internal static LucidPushFireResponse Fail(string message)
    {
        return new LucidPushFireResponse { Success = false, Message = message, Sent = 0 };
    }
}
