/*
 * Exercises LucidPush both through a running in-process Emby host and by calling its helper
 * classes directly. Host tests call Start to boot the host on a copy of the default library with
 * LucidPush switched on. They then log users in and call the REST endpoints with either a session
 * token or the X-LucidPush-Key header, and read delivered popups back from the lines the host
 * prints. The remaining tests call ConditionEvaluator, LucidPushContextFactory,
 * LucidPushFireStore, LucidPushScheduledTask and LucidPushService.ValidateRule with fixed inputs.
 * xUnit builds a new instance for every test, so each test gets its own temp folder and host, and
 * Dispose tears both down.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using EmbyHost;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Entities;
using MidaRa.Api;
using MidaRa.Configuration.Options;
using MidaRa.EntryPoints;
using MidaRa.Models;
using MidaRa.Services.License;
using MidaRa.Services.LucidPush;
using MidaRa.Tasks;
using Xunit;

namespace MidaRa.Tests;

/// <summary>LucidPush: REST jobs, server-event popups, the scheduled task, and the rules they rest on.</summary>
public class LucidPushTests : IDisposable
{
    /// <summary>
    /// One temp folder per test instance holds the library copy, the host's run folder, each
    /// engine's folder and the fire store's folder, so Dispose can delete everything at once.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("midara-push-").FullName;
    /// <summary>
    /// Stays null in tests that never call Start, such as the pure evaluator and fire-store tests,
    /// which is why Dispose uses the null-conditional call.
    /// </summary>
    private Host _host;

    /// <summary>
    /// The cast goes through _host, so this property works only after Start has run.
    /// </summary>
    private Plugin Plugin => (Plugin)_host.Plugin;

    public void Dispose()
    {
        // The host is stopped before its folder is removed.
        _host?.Stop();
        // Only IOException from the delete is swallowed, so a leftover file handle cannot fail the
        // test; any other exception still propagates.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    // ---- host set-up ----

    /// <summary>
    /// Starts the host on its library file (admin = administrator, kid = regular user) with LucidPush switched on.
    /// Behind the gate: the entry point is rebuilt after the plug-in got an engine whose activity switch is on,
    /// so its own Run() reuses that engine.
    /// </summary>
    private void Start(bool behindGate, Action<JsonArray>? editItems = null)
    {
        // Each test edits its own copy, so changes made through editItems never reach
        // Host.DefaultLibraryPath or other tests.
        var file = Path.Combine(_dir, "library.json");
        File.Copy(Host.DefaultLibraryPath, file, true);
        _host = Host.Start(-1, Path.Combine(_dir, "run"), file);
        var config = Plugin.Configuration;
        config.General.EnableLucidPush = true;
        Plugin.UpdateConfiguration(config);
        // The edit is written after the host has already started on the file, so new items only
        // appear once something reloads the library; the ItemAdded test calls /Library/Refresh for
        // that.
        if (editItems != null)
        {
            var json = JsonNode.Parse(File.ReadAllText(file))!;
            editItems(json["Items"]!.AsArray());
            File.WriteAllText(file, json.ToJsonString());
        }

        // Without the gate, the entry point the host built on start-up stays in place; the refusal
        // test relies on it to show that nothing fires.
        if (!behindGate) return;
        // The old entry point is disposed and replaced in the same slot of the host's list. The
        // new engine (always active, options read live from the options store) must be installed
        // before the replacement is created and run, so that its Run picks up this engine.
        var i = _host.EntryPoints.FindIndex(e => e is LucidPushEntryPoint);
        _host.EntryPoints[i].Dispose();
        Plugin.SetLucidPushEngine(NewEngine(() => true, () => Plugin.GetOptionsStore().GetLucidPushOptions()));
        _host.EntryPoints[i] = (IServerEntryPoint)_host.Create(typeof(LucidPushEntryPoint));
        _host.EntryPoints[i].Run();
    }

    /// <summary>
    /// Every engine gets a fresh folder named by a 32-hex-digit GUID, so two engines made in one
    /// test never share a folder.
    /// </summary>
    private LucidPushEngine NewEngine(Func<bool> active, Func<LucidPushOptions> options) =>
        new(_host.Users, _host.Sessions, _host.LogManager, Path.Combine(_dir, Guid.NewGuid().ToString("N")), active, options);

    /// <summary>The licence as its verified path installs it: a ticket handed to the same member.</summary>
    private void GrantTicket()
    {
        var licence = Plugin.LicenseManager!;
        // Polls up to 300 times at 50 ms, about 15 s, until the licence status carries a non-empty
        // message, and only then accepts the ticket. The ticket expires one hour from now.
        for (var i = 0; i < 300 && licence.GetStatus().Message.Length == 0; i++) Thread.Sleep(50);
        licence.Accept(new LicenseTicket { TierId = "std", Tier = "Standard", Version = 1, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() });
    }

    private string ApiKey => Plugin.GetOptionsStore().GetLucidPushOptions().ApiKey;

    /// <summary>
    /// The key header is added only when a key is passed; a null key sends the request with no such
    /// header, which the key test counts as an invalid key.
    /// </summary>
    private Task<Reply> Send(string verb, string path, string? token = null, object? body = null, string? key = null) =>
        _host.Send(verb, path, token, body, key == null ? null : new Dictionary<string, string> { ["X-LucidPush-Key"] = key });

    private async Task<(string Token, string Session)> Login(string user, string device = "Console")
    {
        // The password equals the user name. The device name goes into both Device and DeviceId,
        // and DeviceId also carries the user, so the same user on "TV" and "Phone" logs in as two
        // distinct devices.
        var reply = await _host.Send("POST", "/Users/AuthenticateByName", body: new { Username = user, Pw = user },
            headers: new Dictionary<string, string> { ["X-Emby-Authorization"] = $"Emby Device=\"{device}\", DeviceId=\"{device}-{user}\"" });
        Assert.Equal(200, reply.Status);
        return (reply.Json.GetProperty("AccessToken").GetString()!, reply.Json.GetProperty("SessionInfo").GetProperty("Id").GetString()!);
    }

    private async Task<string> SaveRule(string token, object rule)
    {
        // The rule is wrapped in a Rule property. Success is asserted with the raw reply text as
        // the failure message, so a rejection shows why.
        var reply = await Send("POST", "/LucidPush/Rules", token, new { Rule = rule });
        Assert.True(reply.Json.GetProperty("Success").GetBoolean(), reply.Text);
        // Returns the Id of the last rule in the returned list, which assumes a newly saved rule
        // is listed last.
        return reply.Json.GetProperty("Rules").EnumerateArray().Last().GetProperty("Id").GetString()!;
    }

    /// <summary>Popups the host printed whose text holds <paramref name="text"/>, waiting up to 5 s for <paramref name="count"/>.</summary>
    private string[] Popups(string text, int count = 0)
    {
        // Only printed lines containing ") message: " count as popups, filtered by the caller's
        // text with a case-sensitive match.
        string[] Now() => _host.Output.Where(l => l.Contains(") message: ") && l.Contains(text)).ToArray();
        // Polls up to 100 times at 50 ms, about 5 s, and stops as soon as at least count matching
        // lines exist.
        for (var i = 0; i < 100 && Now().Length < count; i++) Thread.Sleep(50);
        // With the default count of 0 there is no polling; a fixed 700 ms wait lets late popups
        // arrive, so callers can assert an exact total or an empty result. For example,
        // Popups("Hello kid") after a one-popup wait shows whether a second one followed.
        if (count == 0) Thread.Sleep(700);
        return Now();
    }

    /// <summary>
    /// SessionStarted is read by reflection as a non-public instance field of SessionManager, and
    /// the host raises that delegate with the session manager as sender. This lets a test fire the
    /// event for any SessionInfo without a real login.
    /// </summary>
    private void RaiseSessionStarted(SessionInfo session) =>
        _host.Raise((EventHandler<SessionEventArgs>)typeof(SessionManager).GetField("SessionStarted", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(_host.Sessions)!, _host.Sessions, new SessionEventArgs { SessionInfo = session });

    /// <summary>
    /// Builds an in-memory rule whose name and title template are both the given title; with no
    /// conditions passed, the list is empty.
    /// </summary>
    private static LucidPushRule Rule(LucidPushTrigger trigger, string title, LucidPushTarget target = LucidPushTarget.AllUsers,
        params LucidPushCondition[] conditions) =>
        new() { Name = title, Trigger = trigger, Target = target, TitleTemplate = title, Conditions = conditions.ToList() };

    /// <summary>
    /// Value defaults to empty for operators that take no operand, such as IsTrue and IsFalse.
    /// </summary>
    private static LucidPushCondition If(string field, ConditionOperator op, string value = "") => new() { Field = field, Operator = op, Value = value };

    // ---- one test a job ----

    [Fact]
    public async Task Notify_WithKey_PopsUpOnEverySession()
    {
        Start(behindGate: true);
        await Login("admin");
        await Login("kid");
        // Two logged-in users give two sessions, so Sent is expected to be 2.
        var reply = await Send("POST", "/LucidPush/Notify", body: new { Title = "Maintenance", Body = "Restart at 22:00" }, key: ApiKey);
        Assert.Equal(2, reply.Json.GetProperty("Sent").GetInt32());
        Assert.Equal(Lang.S.LucidPushNotifyOk, reply.Json.GetProperty("Message").GetString());
        // The printed popup joins title and body with an em dash and ends with a zero timeout; one
        // line is expected per session.
        Assert.Equal(2, Popups("Maintenance — Restart at 22:00 [timeout 0]", 2).Length);
        var history = (await Send("GET", "/LucidPush/History", key: ApiKey)).Json.GetProperty("Entries");
        // Every history entry written by a raw notify carries the fixed rule name "API notify".
        Assert.All(history.EnumerateArray(), e => Assert.Equal("API notify", e.GetProperty("RuleName").GetString()));

        // A title of only whitespace counts as missing.
        reply = await Send("POST", "/LucidPush/Notify", body: new { Title = " " }, key: ApiKey);
        Assert.Equal(Lang.S.LucidPushApiTitleRequired, reply.Json.GetProperty("Message").GetString());
    }

    /// <summary>
    /// Without the gate and without a licence, the API refuses both notify and fire, the scheduled
    /// task stays hidden and disabled, and none of the three saved rules pops up.
    /// </summary>
    [Fact]
    public async Task Refused_WithoutLicence_NothingFires()
    {
        Start(behindGate: false);
        var (admin, _) = await Login("admin");
        var id = await SaveRule(admin, new { Name = "Ping", Trigger = "ApiPush", TitleTemplate = "Ping" });
        await SaveRule(admin, new { Name = "Welcome", Trigger = "UserLogin", TitleTemplate = "Welcome" });
        // The schedule time is five minutes in the past, so the rule would be due if the task were
        // allowed to fire.
        await SaveRule(admin, new { Name = "Soon", Trigger = "Scheduled", TitleTemplate = "Soon", ScheduleTime = DateTime.Now.AddMinutes(-5).ToString("HH:mm") });

        var notify = await Send("POST", "/LucidPush/Notify", body: new { Title = "Maintenance" }, key: ApiKey);
        var fire = await Send("POST", "/LucidPush/Fire", body: new { Id = id }, key: ApiKey);
        await Login("kid");
        var task = _host.Tasks.Tasks.OfType<LucidPushScheduledTask>().Single();
        await _host.Tasks.Run(task);

        Assert.Equal(Lang.S.LucidPushNotActive, notify.Json.GetProperty("Message").GetString());
        Assert.Equal(Lang.S.LucidPushNotActive, fire.Json.GetProperty("Message").GetString());
        Assert.True(task.IsHidden && !task.IsEnabled);
        // An empty filter matches every popup line, so this checks that the API, login and
        // scheduled rules all stayed silent during the 700 ms wait.
        Assert.Empty(Popups(""));
    }

    [Fact]
    public async Task Fire_SavedApiRule_RendersPerUser()
    {
        Start(behindGate: true);
        var (admin, _) = await Login("admin");
        await Login("kid");
        // Templates are rendered per recipient: {userName} becomes each user's own name and
        // {dayOfWeek} the DayOfWeek name of today.
        var id = await SaveRule(admin, new { Name = "Ping", Trigger = "ApiPush", Target = "AllUsers", TitleTemplate = "Hello {userName}", BodyTemplate = "Today is {dayOfWeek}" });
        var reply = await Send("POST", "/LucidPush/Fire", body: new { Id = id }, key: ApiKey);
        Assert.True(reply.Json.GetProperty("Success").GetBoolean());
        Assert.Equal("Ping", reply.Json.GetProperty("RuleName").GetString());
        Assert.Single(Popups("(admin on Console) message: Hello admin — Today is " + DateTime.Now.DayOfWeek, 1));
        Assert.Single(Popups("(kid on Console) message: Hello kid", 1));

        var login = await SaveRule(admin, new { Name = "Login", Trigger = "UserLogin", TitleTemplate = "x" });
        var off = await SaveRule(admin, new { Name = "Off", Trigger = "ApiPush", Enabled = false, TitleTemplate = "x" });
        // Fire is refused in three ways, each with its own message: a rule whose trigger is not
        // ApiPush, a disabled ApiPush rule, and an Id that matches no rule.
        foreach (var (rule, message) in new[] { (login, Lang.S.LucidPushApiFireNotApi), (off, Lang.S.LucidPushApiFireDisabled), ("nope", Lang.S.LucidPushApiRuleNotFound) })
            Assert.Equal(message, (await Send("POST", "/LucidPush/Fire", body: new { Id = rule }, key: ApiKey)).Json.GetProperty("Message").GetString());
    }

    [Fact]
    public async Task Rules_SaveListValidateDelete()
    {
        Start(behindGate: false);
        var (admin, _) = await Login("admin");
        var (kid, _) = await Login("kid");
        // An empty Id and negative CooldownMinutes and MaxFiresPerDay are sent on purpose to see
        // how saving normalises them.
        var saved = await Send("POST", "/LucidPush/Rules", admin, new { Rule = new { Id = "", Name = "Ping", Trigger = "ApiPush", TitleTemplate = "Hi", CooldownMinutes = -5, MaxFiresPerDay = -1 } });
        Assert.Equal(Lang.S.LucidPushRuleSaved, saved.Json.GetProperty("Message").GetString());
        var rule = (await Send("GET", "/LucidPush/Rules", admin)).Json.GetProperty("Rules")[0];
        var id = rule.GetProperty("Id").GetString()!;
        // The empty Id is replaced by 32 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.True(rule.GetProperty("CreatedUtc").GetDateTimeOffset() > DateTimeOffset.UtcNow.AddMinutes(-1));
        // The two limits are expected to sum to zero, which the submitted -5 and -1 would not
        // give, so neither negative value is kept as sent.
        Assert.Equal(0, rule.GetProperty("CooldownMinutes").GetInt32() + rule.GetProperty("MaxFiresPerDay").GetInt32());

        var bad = await Send("POST", "/LucidPush/Rules", admin, new { Rule = new { Name = "Late", Trigger = "Scheduled", ScheduleTime = "25:00" } });
        Assert.False(bad.Json.GetProperty("Success").GetBoolean());
        Assert.Equal(Lang.S.LucidPushRuleScheduleTimeInvalid, bad.Json.GetProperty("Message").GetString());
        // Listing rules needs an administrator; the regular user's token gets 403.
        Assert.Equal(403, (await Send("GET", "/LucidPush/Rules", kid)).Status);

        var deleted = await Send("POST", "/LucidPush/DeleteRule", admin, new { Id = id });
        Assert.Equal(Lang.S.LucidPushRuleDeleted, deleted.Json.GetProperty("Message").GetString());
        Assert.Empty((await Send("GET", "/LucidPush/Rules", admin)).Json.GetProperty("Rules").EnumerateArray());
    }

    [Fact]
    public async Task Test_PopsUpForCaller_HistoryPagesNewestFirstUntilCleared()
    {
        Start(behindGate: false);
        var (admin, session) = await Login("admin");
        await Login("kid");
        // A test send goes to the caller only; the reply message is the localized prefix followed
        // by the caller's name.
        var reply = await Send("POST", "/LucidPush/Test", admin, new { Rule = new { Name = "Try", TitleTemplate = "Hi {userName}", BodyTemplate = "{serverName}" } });
        Assert.Equal(Lang.S.LucidPushTestSent + "admin", reply.Json.GetProperty("Message").GetString());
        Assert.Single(Popups($"session {session} (admin on Console) message: Hi admin — Emby Server", 1));
        // With no count, the 700 ms wait confirms exactly one "Hi " popup in total, so the other
        // logged-in user got nothing.
        Assert.Single(Popups("Hi "));

        await Send("POST", "/LucidPush/Test", admin, new { Rule = new { Name = "Again", TitleTemplate = "Again" } });
        // The history holds two entries, newest first. Skip=1 with Take=1 therefore returns the
        // older "Try" entry, while Total still reports 2.
        var history = (await Send("GET", "/LucidPush/History?Take=1&Skip=1", admin)).Json;
        Assert.Equal(2, history.GetProperty("Total").GetInt64());
        var entry = history.GetProperty("Entries")[0];
        // Test sends are recorded under the rule name followed by " (test)", with the caller's
        // rendered title and one session.
        Assert.Equal(("Try (test)", "admin", "Hi admin", 1), (entry.GetProperty("RuleName").GetString(), entry.GetProperty("UserName").GetString(),
            entry.GetProperty("Title").GetString(), entry.GetProperty("SessionCount").GetInt32()));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", entry.GetProperty("At").GetString());

        await Send("POST", "/LucidPush/ClearHistory", admin);
        Assert.Equal(0, (await Send("GET", "/LucidPush/History", admin)).Json.GetProperty("Total").GetInt64());
    }

    [Fact]
    public async Task History_And_Sessions_PrintGregorianTimes_UnderAnyServerCulture()
    {
        Start(behindGate: false);
        var (admin, _) = await Login("admin");
        var culture = CultureInfo.CurrentCulture;
        // Thai culture's default calendar is the Thai Buddhist one, whose year numbers differ from
        // the Gregorian year. The test checks that both history and session times still start with
        // the Gregorian UTC year, and the finally block restores the previous culture.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            await Send("POST", "/LucidPush/Test", admin, new { Rule = new { Name = "Try", TitleTemplate = "Hi" } });
            var year = DateTime.UtcNow.Year + "-";
            Assert.StartsWith(year, (await Send("GET", "/LucidPush/History", admin)).Json.GetProperty("Entries")[0].GetProperty("At").GetString());
            Assert.StartsWith(year, (await Send("GET", "/LucidPush/Sessions", admin)).Json.GetProperty("Sessions")[0].GetProperty("LastActivity").GetString());
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Fields_Users_Sessions_ForTheEditor()
    {
        Start(behindGate: false);
        var (admin, session) = await Login("admin");
        var fields = (await Send("GET", "/LucidPush/Fields", admin)).Json;
        // These counts pin the editor catalogue: 66 fields, 15 operators and 10 triggers.
        Assert.Equal(66, fields.GetProperty("Fields").GetArrayLength());
        // Operators are listed by enum name, in declaration order.
        Assert.Equal(Enum.GetNames<ConditionOperator>(), fields.GetProperty("Operators").EnumerateArray().Select(o => o.GetString()!).ToArray());
        Assert.Equal(15, fields.GetProperty("Operators").GetArrayLength());
        Assert.Equal(10, fields.GetProperty("Triggers").GetArrayLength());
        // TriggerInfos must list exactly the first six triggers, in the same order.
        Assert.Equal(fields.GetProperty("Triggers").EnumerateArray().Take(6).Select(t => t.GetString()!).ToArray(),
            fields.GetProperty("TriggerInfos").EnumerateArray().Select(t => t.GetProperty("Name").GetString()!).ToArray());

        var users = (await Send("GET", "/LucidPush/Users", admin)).Json.GetProperty("Users").EnumerateArray()
            .ToDictionary(u => u.GetProperty("Name").GetString()!, u => u.GetProperty("IsAdmin").GetBoolean());
        Assert.True(users["admin"]);
        Assert.False(users["kid"]);
        var sessions = (await Send("GET", "/LucidPush/Sessions", admin)).Json.GetProperty("Sessions");
        Assert.Equal((session, "Console"), (sessions[0].GetProperty("Id").GetString(), sessions[0].GetProperty("DeviceName").GetString()));
    }

    [Fact]
    public async Task RegenerateApiKey_OldKeyStopsWorking()
    {
        Start(behindGate: true);
        var (admin, _) = await Login("admin");
        var old = ApiKey;
        // The API key alone cannot regenerate itself; this endpoint needs an administrator token.
        Assert.Equal(403, (await Send("POST", "/LucidPush/RegenerateApiKey", key: old)).Status);
        var key = (await Send("POST", "/LucidPush/RegenerateApiKey", admin)).Json.GetProperty("ApiKey").GetString()!;
        // The new key is 64 uppercase hex digits.
        Assert.Matches("^[0-9A-F]{64}$", key);

        // After regeneration the old key gets 403 with Success false, while the new key delivers
        // to the single logged-in session.
        var refused = await Send("POST", "/LucidPush/Notify", body: new { Title = "x" }, key: old);
        Assert.Equal(403, refused.Status);
        Assert.False(refused.Json.GetProperty("Success").GetBoolean());
        Assert.Equal(1, (await Send("POST", "/LucidPush/Notify", body: new { Title = "x" }, key: key)).Json.GetProperty("Sent").GetInt32());
    }

    [Fact]
    public async Task UserLogin_PopsUpOnTheNewSessionOnly()
    {
        Start(behindGate: true);
        var (admin, _) = await Login("admin");
        // The regular user is already logged in on Phone before the rule exists, so that session
        // must not get the welcome.
        await Login("kid", "Phone");
        await SaveRule(admin, new { Name = "Welcome", Trigger = "UserLogin", Target = "TriggeringUser", TitleTemplate = "Welcome {userName}", BodyTemplate = "from {deviceName}" });
        var (_, session) = await Login("kid", "TV");
        // Only the new TV session receives the popup, with {deviceName} rendered from the login's
        // device name.
        Assert.Equal(new[] { $"session {session} (kid on TV) message: Welcome kid — from TV [timeout 0]" }, Popups("Welcome", 1));
    }

    [Fact]
    public async Task PlaybackStart_MatchingGenre_PopsUpOnThePlayingSession()
    {
        Start(behindGate: true);
        var (admin, session) = await Login("admin");
        await SaveRule(admin, new { Name = "Action", Trigger = "PlaybackStart", Target = "TriggeringUser", TitleTemplate = "{itemName} ({year})",
            Conditions = new[] { new { Field = "genre", Operator = "Contains", Value = "Action" } } });
        // Two items start playing, but the single "message: " popup seen after the 700 ms wait
        // shows that only one of them satisfies the genre condition.
        await Send("POST", "/Sessions/Playing", admin, new { ItemId = "102" });
        await Send("POST", "/Sessions/Playing", admin, new { ItemId = "104" });
        Assert.Single(Popups($"session {session} (admin on Console) message: Heat (1995)", 1));
        Assert.Single(Popups("message: "));
    }

    [Fact]
    public async Task ItemAdded_NewMovie_PopsUpForEveryone_VirtualItemDoesNot()
    {
        // A non-virtual movie is added to the library copy at start-up; the refresh below brings
        // it in as a new item.
        Start(behindGate: true, items => items.Add(JsonNode.Parse("""{"Type":"Movie","Id":"a1b2c3d4-0000-4000-8000-000000000190","InternalId":190,"ParentId":2,"Name":"Ronin","Path":"/media/movies/Ronin (1998)/Ronin.mkv","ProductionYear":1998}""")));
        var (admin, _) = await Login("admin");
        await Login("kid");
        await SaveRule(admin, new { Name = "New", Trigger = "ItemAdded", TitleTemplate = "New: {itemName}",
            Conditions = new[] { new { Field = "type", Operator = "Equals", Value = "Movie" } } });
        await Send("POST", "/Library/Refresh", admin);
        // The rule targets all users, so both logged-in sessions receive the popup.
        Assert.Equal(2, Popups("message: New: Ronin", 2).Length);

        var file = Path.Combine(_dir, "library.json");
        var json = JsonNode.Parse(File.ReadAllText(file))!;
        // This second movie is marked IsVirtualItem, and the test expects no popup for it after
        // the next refresh.
        json["Items"]!.AsArray().Add(JsonNode.Parse("""{"Type":"Movie","Id":"a1b2c3d4-0000-4000-8000-000000000191","InternalId":191,"ParentId":2,"Name":"Ghost","Path":"/media/movies/Ghost.mkv","IsVirtualItem":true}"""));
        File.WriteAllText(file, json.ToJsonString());
        await Send("POST", "/Library/Refresh", admin);
        Assert.Empty(Popups("New: Ghost"));
    }

    [Fact]
    public async Task SessionConnect_OncePerSessionWithinAMinute_UserResolvedByName()
    {
        Start(behindGate: true);
        var (admin, _) = await Login("admin");
        await SaveRule(admin, new { Name = "Hello", Trigger = "SessionConnect", Target = "TriggeringUser", TitleTemplate = "Hello {userName}", BodyTemplate = "on {client}" });
        var (_, kid) = await Login("kid");
        // Logging in raises the connect event itself; {client} renders as the host's client name.
        Assert.Single(Popups($"session {kid} (kid on Console) message: Hello kid — on EmbyHost Console", 1));

        var live = _host.Sessions.Sessions.Single(s => s.Id == kid);
        // Raising the start event again for the same live session straight away adds no second
        // popup.
        RaiseSessionStarted(live);
        Assert.Single(Popups("Hello kid"));
        // A session with a new Id whose user name differs only in case still yields a popup
        // rendered with "kid", so the user is found by name regardless of case.
        RaiseSessionStarted(new SessionInfo { Id = "elsewhere", UserName = "KID" });
        Assert.Equal(2, Popups("Hello kid", 2).Length);
    }

    [Fact]
    public async Task ScheduledTask_FiresDueRuleOnce_RemovesExpiredRule()
    {
        Start(behindGate: true);
        // The licence ticket is what turns the scheduled task on and makes it visible.
        GrantTicket();
        var (admin, _) = await Login("admin");
        await Login("kid");
        await SaveRule(admin, new { Name = "Reminder", Trigger = "Scheduled", TitleTemplate = "Reminder", ScheduleTime = DateTime.Now.AddMinutes(-5).ToString("HH:mm") });
        // CreatedUtc is set two days back with a one-day limit, so this rule has expired by the
        // time the task runs.
        await SaveRule(admin, new { Name = "Old", Trigger = "ApiPush", TitleTemplate = "x", AutoDeleteAfterDays = 1, CreatedUtc = DateTime.UtcNow.AddDays(-2) });
        var task = _host.Tasks.Tasks.OfType<LucidPushScheduledTask>().Single();
        Assert.True(task.IsEnabled && !task.IsHidden);

        var run = await Send("POST", "/ScheduledTasks/Running/LucidPushScheduledRules", admin);
        Assert.Equal("Completed", run.Json.GetProperty("Status").GetString());
        // The due rule targets all users, so each of the two sessions gets one reminder.
        Assert.Equal(2, Popups("message: Reminder", 2).Length);
        await Send("POST", "/ScheduledTasks/Running/LucidPushScheduledRules", admin);
        // A second run straight after the first adds nothing; the same slot is not fired twice.
        Assert.Equal(2, Popups("message: Reminder").Length);
        var rules = (await Send("GET", "/LucidPush/Rules", admin)).Json.GetProperty("Rules");
        // Only the scheduled rule survives; the expired rule was deleted during the task run.
        Assert.Equal("Reminder", rules.EnumerateArray().Single().GetProperty("Name").GetString());
    }

    // ---- rules the jobs rest on ----

    private static readonly Dictionary<string, object> Ctx = new(StringComparer.OrdinalIgnoreCase)
    {
        ["year"] = 1995, ["genre"] = new[] { "Action", "Crime" }, ["releaseDate"] = new DateTime(2021, 5, 1, 23, 0, 0),
        ["itemName"] = "Heat", ["albumArtistIsFavorite"] = "1", ["episode.inProgress"] = "0", ["userName"] = "kid",
    };

    /// <summary>
    /// Ctx is a case-insensitive context holding an int, a string array, a DateTime and "1"/"0"
    /// strings. The cases expect lists split on commas (spaces allowed) or semicolons, array
    /// Contains matching a whole element without regard to case, "Act" not matching, and an invalid
    /// regex or a non-numeric operand giving false rather than an exception. They also expect a
    /// missing field to pass IsFalse and fail NotEquals.
    /// </summary>
    [Theory]
    [InlineData("year", ConditionOperator.GreaterThan, "1990", true)]
    [InlineData("year", ConditionOperator.In, "1980, 1995", true)]
    [InlineData("year", ConditionOperator.Equals, "abc", false)]
    [InlineData("releaseDate", ConditionOperator.Equals, "2021-05-01T01:00:00Z", true)]
    [InlineData("releaseDate", ConditionOperator.LessThan, "2021-05-01", false)]
    [InlineData("genre", ConditionOperator.Contains, "action", true)]
    [InlineData("genre", ConditionOperator.Contains, "Act", false)]
    [InlineData("genre", ConditionOperator.NotIn, "Drama;Comedy", true)]
    [InlineData("itemName", ConditionOperator.StartsWith, "he", true)]
    [InlineData("itemName", ConditionOperator.Matches, "([", false)]
    [InlineData("albumArtistIsFavorite", ConditionOperator.IsTrue, "", true)]
    [InlineData("episode.inProgress", ConditionOperator.IsFalse, "", true)]
    [InlineData("userName", ConditionOperator.In, "admin,kid", true)]
    [InlineData("missing", ConditionOperator.IsFalse, "", true)]
    [InlineData("missing", ConditionOperator.NotEquals, "x", false)]
    public void Evaluate_OperatorsByFieldType(string field, ConditionOperator op, string value, bool expected) =>
        Assert.Equal(expected, ConditionEvaluator.Evaluate(new[] { If(field, op, value) }, LucidPushLogic.And, Ctx));

    [Fact]
    public void Evaluate_EmptyListAndLogic_Render()
    {
        var yes = If("year", ConditionOperator.Equals, "1995");
        var no = If("year", ConditionOperator.Equals, "2000");
        // An empty condition list passes under And.
        Assert.True(ConditionEvaluator.Evaluate(new List<LucidPushCondition>(), LucidPushLogic.And, Ctx));
        Assert.False(ConditionEvaluator.Evaluate(new[] { yes, no }, LucidPushLogic.And, Ctx));
        Assert.True(ConditionEvaluator.Evaluate(new[] { yes, no }, LucidPushLogic.Or, Ctx));
        // Arrays render joined with ", ", a DateTime renders as its date only, and an unknown
        // placeholder renders as empty text.
        Assert.Equal("Heat (1995): Action, Crime on 2021-05-01 []", ConditionEvaluator.Render("{itemName} ({year}): {genre} on {releaseDate} [{nothing}]", Ctx));
    }

    [Fact]
    public void Catalog_TypesMatchWhatAddItemProduces()
    {
        // The context is case-insensitive, as in live use, so lookups by lowercase field names
        // succeed.
        var ctx = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        LucidPushContextFactory.AddItem(ctx, new Movie { Name = "Heat", Genres = new[] { "Action", "Crime" }, ProductionYear = 1995, CommunityRating = 7.9f,
            OfficialRating = "R", PremiereDate = new DateTimeOffset(2021, 3, 1, 0, 0, 0, TimeSpan.Zero), DateCreated = new DateTimeOffset(2024, 2, 3, 10, 0, 0, TimeSpan.Zero) });
        // Both dates render as yyyy-MM-dd, without a time part.
        Assert.Equal("added 2024-02-03, released 2021-03-01", ConditionEvaluator.Render("added {dateCreated}, released {releaseDate}", ctx));
        // Each condition is checked alone, with its field name as the assertion message. The float
        // rating 7.9f must count as equal to and at most "7.9", and at least "7".
        foreach (var c in new[] { If("year", ConditionOperator.Equals, "1995"), If("genre", ConditionOperator.Contains, "Action"),
                     If("type", ConditionOperator.Equals, "Movie"), If("communityRating", ConditionOperator.GreaterOrEqual, "7"),
                     If("communityRating", ConditionOperator.Equals, "7.9"), If("communityRating", ConditionOperator.LessOrEqual, "7.9"),
                     If("releaseDate", ConditionOperator.GreaterThan, "2020-01-01"), If("officialRating", ConditionOperator.In, "PG-13,R") })
            Assert.True(ConditionEvaluator.Evaluate(new[] { c }, LucidPushLogic.And, ctx), c.Field);
    }

    [Fact]
    public void ContextFactory_NewItemGate_Sessions_UserData()
    {
        // The baseline movie has HasPathProtocol and IsMedia set, so each case below changes
        // exactly one property from a state that counts as new.
        Movie Item(Action<Movie> edit) { var m = new Movie { HasPathProtocol = true, IsMedia = true }; edit(m); return m; }
        Assert.True(LucidPushContextFactory.IsNewLibraryItem(Item(_ => { })));
        // A series counts as new with only HasPathProtocol set.
        Assert.True(LucidPushContextFactory.IsNewLibraryItem(new Series { HasPathProtocol = true }));
        Assert.False(LucidPushContextFactory.IsNewLibraryItem(Item(m => m.IsVirtualItem = true)));
        // Setting ExtraType at all, even to the enum's default value, makes the item no longer
        // count as new.
        Assert.False(LucidPushContextFactory.IsNewLibraryItem(Item(m => m.ExtraType = default(ExtraType))));
        Assert.False(LucidPushContextFactory.IsNewLibraryItem(Item(m => m.ExternalId = "x")));
        Assert.False(LucidPushContextFactory.IsNewLibraryItem(Item(m => m.HasPathProtocol = false)));

        var ctx = new Dictionary<string, object>();
        // An IPv4-mapped IPv6 address is reported as the plain IPv4 form, and this private range
        // is treated as local.
        LucidPushContextFactory.AddSession(ctx, new SessionInfo { RemoteEndPoint = IPAddress.Parse("::ffff:192.168.1.20") });
        Assert.Equal("192.168.1.20", ctx["remoteAddress"]);
        Assert.True((bool)ctx["isLocal"]);
        // The second call overwrites the keys in the same dictionary, and a public address is not
        // local.
        LucidPushContextFactory.AddSession(ctx, new SessionInfo { RemoteEndPoint = IPAddress.Parse("8.8.8.8") });
        Assert.False((bool)ctx["isLocal"]);

        var count = ctx.Count;
        // With a user-data manager whose every call returns null, AddUserItemData adds no keys at
        // all.
        LucidPushContextFactory.AddUserItemData(ctx, DispatchProxy.Create<IUserDataManager, NoUserData>(), new User(), new Movie());
        Assert.Equal(count, ctx.Count);
    }

    public class NoUserData : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => null;
    }

    [Fact]
    public void FireStore_CooldownCapsRefundsAndHistory()
    {
        var now = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        // The clock reads the captured now variable, so later assignments move the store's time
        // forward. History is capped at two entries.
        using var store = new LucidPushFireStore(new LogManager(_ => { }).GetLogger("test"), _dir + "/store", () => now, maxHistoryEntries: 2);

        // The first reservation succeeds; an immediate second one with the same limit of 10 is
        // refused.
        Assert.True(store.TryReserveFire("r", "1", 10, 0, out var prior));
        Assert.False(store.TryReserveFire("r", "1", 10, 0, out _));
        // Refunding with the prior value from the first reservation undoes it, so the next
        // reservation succeeds again.
        store.RefundFire("r", "1", prior);
        Assert.True(store.TryReserveFire("r", "1", 10, 0, out _));
        // After 11 minutes, past the limit of 10, a reservation is allowed with a cap of 2. The
        // refunded reservation no longer counts, so only 12:00 and 12:11 remain, and a third
        // attempt is refused under that cap even with the first limit at 0.
        now = now.AddMinutes(11);
        Assert.True(store.TryReserveFire("r", "1", 10, 2, out _));
        Assert.False(store.TryReserveFire("r", "1", 0, 2, out _));

        // A daily cap of 1 admits one send and refuses the next, until refunding the returned day
        // frees the slot again.
        Assert.True(store.TryReserveDailySend("r", 1, out var day));
        Assert.False(store.TryReserveDailySend("r", 1, out _));
        store.RefundDailySend("r", day);
        Assert.True(store.TryReserveDailySend("r", 1, out _));

        // Each delivery is a minute apart, so with three entries and a cap of two, the oldest
        // ("t1") is dropped.
        for (var i = 1; i <= 3; i++) { now = now.AddMinutes(1); store.RecordDelivery("r", "R", 1, "u", "t" + i, 1); }
        var (total, page) = store.GetHistoryPage(0, 10);
        Assert.Equal(2, total);
        // Pages are newest first; skipping one and taking one yields "t2".
        Assert.Equal(new[] { "t3", "t2" }, page.Select(h => h.Title));
        Assert.Equal("t2", store.GetHistoryPage(1, 1).Items.Single().Title);

        // Deleting a rule's data clears its fire and daily reservations, so both succeed again at
        // once, but the history keeps both entries.
        store.DeleteRuleData("r");
        Assert.True(store.TryReserveFire("r", "1", 0, 1, out _));
        Assert.True(store.TryReserveDailySend("r", 1, out _));
        Assert.Equal(2, store.GetHistoryPage(0, 10).Total);
    }

    [Fact]
    public async Task Engine_GateTargetsDevicesAndCooldownRefund()
    {
        Start(behindGate: false);
        var options = new LucidPushOptions();
        // Two engines share one options object: one with its activity switch off and one with it
        // on, so the same rule can be checked under both.
        var off = NewEngine(() => false, () => options);
        var on = NewEngine(() => true, () => options);
        var (_, tv) = await Login("admin", "TV");
        var (_, phone) = await Login("admin", "Phone");
        var ctx = LucidPushContextFactory.BuildBase();
        var rule = Rule(LucidPushTrigger.ApiPush, "Ping");
        options.Rules.Add(rule);
        // The inactive engine returns 0 from each of its three send paths.
        Assert.Equal(0, off.Fire(LucidPushTrigger.ApiPush, ctx, null) + off.FireExternal("t", "b", null) + off.FireRuleNow(rule));

        // Once the rule targets the Phone device, firing it directly delivers to no one, while a
        // context whose deviceName is Phone delivers to the Phone session only.
        rule.TargetDevices = new List<string> { "Phone" };
        Assert.Equal(0, on.FireRuleNow(rule));
        var phoneCtx = new Dictionary<string, object>(ctx) { ["deviceName"] = "Phone" };
        Assert.Equal(1, on.Fire(LucidPushTrigger.ApiPush, phoneCtx, null));
        Assert.Single(Popups($"session {phone} (admin on Phone) message: Ping"));
        // This overload, given the TV session's Id, delivers to that TV session even though the
        // rule lists only Phone.
        Assert.Equal(1, on.Fire(LucidPushTrigger.ApiPush, phoneCtx, 1, tv));
        Assert.Single(Popups($"session {tv} (admin on TV) message: Ping"));

        rule.TargetDevices.Clear();
        rule.Target = LucidPushTarget.TriggeringUser;
        // TriggeringUser with no user in the context reaches no one.
        Assert.Equal(0, on.Fire(LucidPushTrigger.ApiPush, ctx, null));
        rule.Target = LucidPushTarget.SpecificUsers;
        rule.TargetUserIds = new List<long> { 4 };
        rule.CooldownMinutes = 60;
        // With specific user 4 and a 60-minute cooldown, nothing is delivered before that user has
        // a session. The later success after the regular user logs in shows the empty attempt did
        // not use up the cooldown, and the immediate repeat is then blocked by it.
        Assert.Equal(0, on.Fire(LucidPushTrigger.ApiPush, ctx, null));
        await Login("kid");
        Assert.Equal(1, on.Fire(LucidPushTrigger.ApiPush, ctx, null));
        Assert.Equal(0, on.Fire(LucidPushTrigger.ApiPush, ctx, null));

        // A controller that supports messages but reports an inactive session makes the session
        // ineligible.
        Assert.False(LucidPushEngine.CanReceiveMessages(new SessionInfo { SessionControllers = new ISessionController[] { new Idle() } }));
    }

    /// <summary>
    /// Test controller that claims support for every message type while reporting its session as
    /// inactive.
    /// </summary>
    private sealed class Idle : ISessionController
    {
        public bool IsSessionActive => false;
        public bool SupportsMessage(string messageType) => true;
    }

    [Fact]
    public async Task Engine_ConditionsPerRecipientForLogin_OnceForItemAdded()
    {
        Start(behindGate: false);
        var options = new LucidPushOptions();
        var engine = NewEngine(() => true, () => options);
        await Login("admin");
        await Login("kid");
        var onlyKid = If("userName", ConditionOperator.Contains, "kid");
        // Both rules target all users and carry the same userName condition.
        options.Rules.Add(Rule(LucidPushTrigger.UserLogin, "Login", LucidPushTarget.AllUsers, onlyKid));
        options.Rules.Add(Rule(LucidPushTrigger.ItemAdded, "Added", LucidPushTarget.AllUsers, onlyKid));
        // For a login trigger, conditions are checked per recipient, so only the regular user's
        // session receives the popup.
        Assert.Equal(1, engine.Fire(LucidPushTrigger.UserLogin, LucidPushContextFactory.BuildBase(), null));
        Assert.Single(Popups("(kid on Console) message: Login"));
        // For an added item, the same condition is checked once for the event rather than per
        // recipient, so no one receives it.
        Assert.Equal(0, engine.Fire(LucidPushTrigger.ItemAdded, LucidPushContextFactory.BuildBase(), null));
    }

    [Fact]
    public void Schedule_WindowDueAndParsing()
    {
        var now = new DateTime(2025, 6, 2, 0, 10, 0); // a Monday, just after midnight
        // A last run three hours back and a last run of now both give a window starting 15 minutes
        // before now, while a last run one hour back is used as given.
        Assert.Equal(now.AddMinutes(-15), LucidPushScheduledTask.ComputeDetectionWindowStart(now.AddHours(-3), now));
        Assert.Equal(now.AddMinutes(-15), LucidPushScheduledTask.ComputeDetectionWindowStart(now, now));
        Assert.Equal(now.AddHours(-1), LucidPushScheduledTask.ComputeDetectionWindowStart(now.AddHours(-1), now));

        bool Due(string time, string days, DateTime start) =>
            LucidPushScheduledTask.IsRuleScheduledDue(new LucidPushRule { ScheduleTime = time, ScheduleDays = days }, start, now, out _);
        // With a window from 00:05 to 00:10, a slot at exactly the window start is not due, but a
        // slot at exactly now is; a single-digit hour is accepted.
        Assert.False(Due("00:05", "", now.AddMinutes(-5)));
        Assert.True(Due("0:10", "", now.AddMinutes(-5)));
        // Just after midnight, a 23:58 slot inside a 15-minute window is due, and the slot
        // reported belongs to the previous day's date.
        Assert.True(LucidPushScheduledTask.IsRuleScheduledDue(new LucidPushRule { ScheduleTime = "23:58" }, now.AddMinutes(-15), now, out var slot));
        Assert.Equal(now.Date.AddDays(-1), slot);
        // Day lists are checked against today, Monday here; names may be any case and separated by
        // a comma and space.
        Assert.False(Due("0:10", "Tuesday", now.AddMinutes(-5)));
        Assert.True(Due("0:10", "sunday, Monday", now.AddMinutes(-5)));

        Assert.True(LucidPushScheduledTask.TryParseScheduleTime("7:05", out var t) && t == new TimeSpan(7, 5, 0));
        // Hours must be below 24 and minutes need two digits; empty text is rejected.
        Assert.All(new[] { "24:00", "7:5", "" }, v => Assert.False(LucidPushScheduledTask.TryParseScheduleTime(v, out _)));
        Assert.True(LucidPushScheduledTask.TryParseScheduleDays("monday; Friday", out var days) && days.SetEquals(new[] { DayOfWeek.Monday, DayOfWeek.Friday }));
        // Day names may be separated by ";" and any case, but abbreviations are rejected.
        Assert.False(LucidPushScheduledTask.TryParseScheduleDays("Mon", out _));
    }

    [Theory]
    [InlineData(LucidPushTrigger.ApiPush, (LucidPushTarget)99, "", "", null, Lang.S.LucidPushRuleTargetUnknown)]
    [InlineData((LucidPushTrigger)99, LucidPushTarget.AllUsers, "", "", null, Lang.S.LucidPushRuleTriggerUnknown)]
    [InlineData(LucidPushTrigger.ApiPush, LucidPushTarget.SpecificUsers, "", "", null, Lang.S.LucidPushRuleNeedsTarget)]
    [InlineData(LucidPushTrigger.Scheduled, LucidPushTarget.AllUsers, "7:5", "", null, Lang.S.LucidPushRuleScheduleTimeInvalid)]
    [InlineData(LucidPushTrigger.Scheduled, LucidPushTarget.AllUsers, "", "Mon", null, Lang.S.LucidPushRuleScheduleDaysInvalid)]
    [InlineData(LucidPushTrigger.ItemDownloaded, LucidPushTarget.Devices, "", "", null, Lang.S.LucidPushRuleNeedsTarget)]
    [InlineData(LucidPushTrigger.DeviceInactive, LucidPushTarget.AllUsers, "", "", "TV", Lang.S.LucidPushRuleNoDevices)]
    [InlineData(LucidPushTrigger.Scheduled, LucidPushTarget.SpecificUsers, "99:99", "x", "disabled", null)]
    public void ValidateRule_Branches(LucidPushTrigger trigger, LucidPushTarget target, string time, string days, string? device, string? expected)
    {
        // The device argument doubles as a switch: "disabled" turns the rule off, and "TV" is
        // added as the only target device.
        var rule = new LucidPushRule { Trigger = trigger, Target = target, ScheduleTime = time, ScheduleDays = days, Enabled = device != "disabled" };
        if (device is "TV") rule.TargetDevices.Add(device);
        // A valid rule returns null; otherwise the localized error message. The last case shows
        // that a disabled rule passes even with an invalid time, invalid days and no target users.
        Assert.Equal(expected, LucidPushService.ValidateRule(rule));
    }

    [Fact]
    public async Task Service_KeyAndAdminChecks_HistoryTakeBounds()
    {
        Start(behindGate: true);
        var (admin, _) = await Login("admin");
        var (kid, _) = await Login("kid");
        // A missing key, a short key, and a key of the right length that is not the current one
        // are all refused with 403 and the invalid-key message.
        foreach (var key in new[] { null, "ABC", new string('0', ApiKey.Length) })
        {
            var reply = await Send("POST", "/LucidPush/Notify", body: new { Title = "x" }, key: key);
            Assert.Equal((403, Lang.S.UnauthorizedInvalidApiKey), (reply.Status, reply.Json.GetProperty("Message").GetString()));
        }

        // The API key may read rules, but the Test endpoint needs an administrator token, and a
        // regular user's token is refused too.
        Assert.Equal(200, (await Send("GET", "/LucidPush/Rules", key: ApiKey)).Status);
        Assert.Equal(403, (await Send("POST", "/LucidPush/Test", body: new { Rule = new { Name = "x" } }, key: ApiKey)).Status);
        Assert.Equal(403, (await Send("POST", "/LucidPush/Test", kid, new { Rule = new { Name = "x" } })).Status);

        // 101 external sends to user 1 fill the history with more entries than the largest page.
        for (var i = 0; i < 101; i++) Plugin.LucidPushEngine!.FireExternal("t", "b", new long[] { 1 });
        // Take=0 falls back to a page of 25 entries, and Take=500 is capped at 100.
        Assert.Equal(25, (await Send("GET", "/LucidPush/History?Take=0", admin)).Json.GetProperty("Entries").GetArrayLength());
        Assert.Equal(100, (await Send("GET", "/LucidPush/History?Take=500", admin)).Json.GetProperty("Entries").GetArrayLength());
    }
}
