using System.Text.Json;
using EmbyHost;
using MidaRa.Configuration;
using MidaRa.Models;
using MidaRa.Services.Flow;
using MidaRa.Services.License;
using MidaRa.Services.Seerr;
using OutsideServers;
using Xunit;

// Plugin.Instance and MIDARA_TMDB_URL are process-wide, so test classes must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidaRa.Tests;

/// <summary>Admin routes for Seerr/TMDB/LucidFlow, the Seerr client, LucidFlow (Smart Sort) and its webhook.</summary>
public class AdminFlowTests : IDisposable
{
    private OutsideServer _outside = OutsideServer.Start(0);
    private readonly LogManager _logs = new(_ => { });
    private readonly string _dir = Directory.CreateTempSubdirectory("midara-flow-").FullName;
    private Host? _host;
    private Plugin _plugin = null!;
    private string _admin = "";

    public AdminFlowTests() => _outside.Quiet = true;

    public void Dispose()
    {
        _host?.Dispose();
        _outside.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>Host with the plug-in pointed at the Seerr/TMDB stand-in, after its start-up licence check.</summary>
    private async Task StartHost(bool keys = true)
    {
        Environment.SetEnvironmentVariable("MIDARA_TMDB_URL", _outside.Url);
        _host = Host.Start(-1, Path.Combine(_dir, "host"));
        _plugin = (Plugin)_host.Plugin;
        for (var i = 0; i < 200 && _plugin.LicenseManager!.GetStatus().Message.Length == 0; i++) Thread.Sleep(50);
        Configure(c =>
        {
            c.Seerr = new() { Enabled = true, BaseUrl = _outside.Url, Email = "admin@seerr.test", Password = "seerr-pass", ApiKey = keys ? ApiKey : "" };
            c.General.TmdbApiKey = keys ? _outside.Data.Tmdb.ApiKey : "";
        });
        _admin = await _host.Login("admin", "admin");
    }

    private void Configure(Action<MidaRaConfig> change)
    {
        var config = _plugin.Configuration;
        change(config);
        _plugin.UpdateConfiguration(config);
    }

    private void Licence() => _plugin.LicenseManager!.Accept(new LicenseTicket { Tier = "Standard", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() });

    private async Task<JsonElement> Call(string verb, string path, string? token = null)
    {
        var reply = await _host!.Send(verb, path, token ?? _admin);
        Assert.True(reply.Status == 200, reply.ToString());
        return reply.Json;
    }

    private static void AssertResult(JsonElement result, bool success, string message)
    {
        Assert.Equal(message, result.GetProperty("Message").GetString());
        Assert.Equal(success, result.GetProperty("Success").GetBoolean());
    }

    private Task<Reply> Webhook(string? auth, string body)
    {
        var headers = new Dictionary<string, string>();
        if (auth != null) headers["Authorization"] = auth;
        return _host!.Send("POST", "/LucidFlow/Webhook", body: body, headers: headers);
    }

    private async Task<string> Secret() => (await Call("GET", "/MidaRa/Status")).GetProperty("WebhookSecret").GetString()!;

    private const string Pending = """{"notification_type":"MEDIA_PENDING","media":{"media_type":"movie","tmdbId":"1001"},"request":{"request_id":"1"}}""";

    private bool Printed(string text, int waitMs = 5000)
    {
        for (var waited = 0; ; waited += 50)
        {
            if (_host!.Output.Any(l => l.Contains(text))) return true;
            if (waited >= waitMs) return false;
            Thread.Sleep(50);
        }
    }

    // ---- jobs (through the host, against the Seerr/TMDB stand-in) ----

    [Fact]
    public async Task A1_TestSeerr_LogsInToSeerr()
    {
        await StartHost();
        AssertResult(await Call("POST", "/MidaRa/TestSeerr"), true, "Successfully authenticated to Seerr as Unknown.");
        Assert.True(Called("GET", "/api/v1/") && Called("POST", "/api/v1/auth/local") && Called("GET", "/api/v1/user"));
    }

    [Fact]
    public async Task A2_TestTmdbKey_ChecksKeyAtTmdb()
    {
        await StartHost();
        AssertResult(await Call("POST", "/MidaRa/TestTmdbKey"), true, "TMDb connection OK.");
        Assert.True(Called("GET", "/3/authentication"));
    }

    [Fact]
    public async Task A3_TestFlowSeerr_ChecksAddressAndApiKey()
    {
        await StartHost();
        AssertResult(await Call("POST", "/MidaRa/TestFlowSeerr"), true, "Connection successful");
        Assert.Contains(_outside.Log, e => e.Path == "/api/v1/auth/me" && e.Actor == 1);
    }

    [Fact]
    public async Task A4_ImportFlowFromSeerr_SavesServers()
    {
        await StartHost();
        var result = await Call("POST", "/MidaRa/ImportFlowFromSeerr");
        AssertResult(result, true, "Imported 1 Radarr and 1 Sonarr server(s) from Seerr.");
        Assert.Equal(1, result.GetProperty("RadarrImported").GetInt32());
        Assert.Equal(1, result.GetProperty("SonarrImported").GetInt32());

        var radarr = (await Call("GET", $"/Plugins/{_host!.PluginId}/Configuration")).GetProperty("LucidFlow").GetProperty("RadarrServers")[0];
        Assert.Equal(1, radarr.GetProperty("Id").GetInt32());
        Assert.Equal("Radarr 4K", radarr.GetProperty("Name").GetString());
        Assert.Equal("/movies4k", radarr.GetProperty("RootFolder").GetString());
        Assert.True(radarr.GetProperty("Enabled").GetBoolean() && radarr.GetProperty("AutoApprove").GetBoolean());
    }

    [Fact]
    public async Task A5_A6_FlowHistory_GatedNewestFirst_ThenCleared()
    {
        await StartHost();
        var store = _plugin.ClassificationHistoryStore!;
        store.Append(new ClassificationHistoryEntry { At = new DateTime(2025, 5, 1, 10, 0, 0), Title = "Dune", MediaType = "movie", ServerName = "Radarr 4K", RootFolder = "/movies4k", AutoApproved = true });
        store.Append(new ClassificationHistoryEntry { At = new DateTime(2025, 5, 2, 11, 30, 5), Title = "Bluey", MediaType = "tv", ServerName = "Sonarr", RootFolder = "/tv" });
        Assert.Empty((await Call("GET", "/MidaRa/FlowHistory")).GetProperty("Entries").EnumerateArray());

        Licence();
        var entries = (await Call("GET", "/MidaRa/FlowHistory")).GetProperty("Entries");
        Assert.Equal(new[] { "Bluey", "Dune" }, entries.EnumerateArray().Select(e => e.GetProperty("Title").GetString()));
        Assert.Equal("2025-05-02 11:30:05", entries[0].GetProperty("At").GetString());
        Assert.Equal("/movies4k", entries[1].GetProperty("RootFolder").GetString());

        AssertResult(await Call("POST", "/MidaRa/ClearFlowHistory"), true, "History cleared.");
        Assert.Empty((await Call("GET", "/MidaRa/FlowHistory")).GetProperty("Entries").EnumerateArray());
    }

    [Fact]
    public async Task FlowHistory_TimeIsGregorianWhateverTheServerCulture()
    {
        await StartHost();
        _plugin.ClassificationHistoryStore!.Append(new ClassificationHistoryEntry { At = new DateTime(2025, 5, 2, 11, 30, 5), Title = "Dune" });
        Licence();
        var culture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try
        {
            Assert.Equal("2025-05-02 11:30:05", (await Call("GET", "/MidaRa/FlowHistory")).GetProperty("Entries")[0].GetProperty("At").GetString());
        }
        finally
        {
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        }
    }

    [Fact]
    public async Task A7_Webhook_LicenceRefused_NoSeerrCall()
    {
        await StartHost();
        var secret = await Secret();
        Assert.Equal(204, (await Webhook("Bearer " + secret, Pending)).Status);
        Assert.True(Printed("MidaRa: No license key configured"));

        Configure(c => c.General.LicenseKey = "MIDARA-TEST-KEY");
        Assert.Equal(204, (await Webhook("Bearer " + secret, Pending)).Status);
        Assert.True(Printed("MidaRa: Smart Sort is not enabled for this license."));
        Assert.DoesNotContain(_outside.Log, e => e.Path.StartsWith("/api/v1/movie"));
    }

    [Fact]
    public async Task A7_Webhook_BehindGate_FetchesDetailsButClassifierRefuses()
    {
        await StartHost();
        Configure(c => c.General.LicenseKey = "MIDARA-TEST-KEY");
        Licence();
        Assert.Equal(204, (await Webhook("Bearer " + await Secret(), Pending)).Status);

        for (var i = 0; i < 100 && !Called("GET", "/api/v1/movie/1001"); i++) Thread.Sleep(50);
        Assert.Contains(_outside.Log, e => e.Path == "/api/v1/movie/1001" && e.Actor == 1);
        Thread.Sleep(500);
        Assert.DoesNotContain(_outside.Log, e => e.Method == "PUT");
        Assert.Empty(_plugin.ClassificationHistoryStore!.GetRecent());
    }

    // ---- rules: admin gate, error branches, webhook auth ----

    [Fact]
    public async Task AdminRoutes_RefuseNonAdmin()
    {
        await StartHost();
        var kid = await _host!.Login("kid", "kid");
        Assert.Equal(403, (await _host.Send("POST", "/MidaRa/ImportFlowFromSeerr", kid)).Status);
        Assert.Empty(_outside.Log);
    }

    [Fact]
    public async Task TestRoutes_ReportWrongCredentials()
    {
        await StartHost();
        Configure(c => { c.Seerr.Password = "wrong"; c.Seerr.ApiKey = "wrong"; c.General.TmdbApiKey = "wrong"; });
        var seerr = await Call("POST", "/MidaRa/TestSeerr");
        Assert.False(seerr.GetProperty("Success").GetBoolean());
        Assert.StartsWith("Failed to authenticate to Seerr: Seerr login failed with status 401", seerr.GetProperty("Message").GetString());
        AssertResult(await Call("POST", "/MidaRa/TestFlowSeerr"), false, "Connection failed: Unauthorized");
        AssertResult(await Call("POST", "/MidaRa/TestTmdbKey"), false, "Invalid TMDb API key.");
    }

    [Fact]
    public async Task TestRoutes_ReportMissingKeys()
    {
        await StartHost(keys: false);
        AssertResult(await Call("POST", "/MidaRa/TestSeerr"), false, "Connection test failed.");
        AssertResult(await Call("POST", "/MidaRa/TestTmdbKey"), false, "TMDb API key is not configured.");
        AssertResult(await Call("POST", "/MidaRa/ImportFlowFromSeerr"), false, "Seerr URL and API key must be configured before importing.");
    }

    [Fact]
    public async Task Import_KeepsDescriptionAndApprovalOfServerMatchedByName()
    {
        await StartHost();
        var store = _plugin.GetOptionsStore();
        var flow = store.GetLucidFlowOptions();
        flow.RadarrServers = new() { new RadarrServer { Id = 7, Name = "radarr 4k", Description = "4K only", AutoApprove = false } };
        store.SetLucidFlowOptions(flow);

        await Call("POST", "/MidaRa/ImportFlowFromSeerr");
        var saved = store.GetLucidFlowOptions();
        Assert.Equal(("Radarr 4K", "4K only", false), (saved.RadarrServers[0].Name, saved.RadarrServers[0].Description, saved.RadarrServers[0].AutoApprove));
        Assert.Equal(("", true), (saved.SonarrServers[0].Description, saved.SonarrServers[0].AutoApprove));
    }

    [Fact]
    public async Task Webhook_ChecksSecretAndAcknowledgesTestNotification()
    {
        await StartHost();
        Configure(c => c.General.LicenseKey = "MIDARA-TEST-KEY");
        Licence();
        var secret = await Secret();
        const string test = """{"notification_type":"TEST_NOTIFICATION"}""";
        Assert.Equal(403, (await Webhook(null, test)).Status);
        Assert.Equal(403, (await Webhook("Bearer wrong", test)).Status);
        foreach (var auth in new[] { secret, "Bearer " + secret, "MIDARA-TEST-KEY" })
        {
            var before = _host!.Output.Count(l => l.Contains("MidaRa: Test notification received successfully!"));
            Assert.Equal(204, (await Webhook(auth, test)).Status);
            for (var i = 0; i < 100 && _host.Output.Count(l => l.Contains("Test notification received")) == before; i++) Thread.Sleep(50);
            Assert.Equal(before + 1, _host.Output.Count(l => l.Contains("MidaRa: Test notification received successfully!")));
        }
        Assert.True(Printed("matched via plugin license key (deprecated fallback)", 0));

        Assert.Equal(204, (await Webhook("Bearer " + secret, """{"media":{"media_type":"movie","tmdbId":"1001"}}""")).Status);
        Assert.True(Printed("MidaRa: Received webhook with missing notification type.", 0));
        Assert.Equal(204, (await Webhook("Bearer " + secret, Pending.Replace("\"request_id\":\"1\"", "\"request_id\":\"abc\""))).Status);
        Assert.True(Printed("MidaRa: Invalid Request ID: abc"));
        Assert.Empty(_outside.Log);
    }

    private string ApiKey => _outside.Data.Seerr.ApiKey;

    private SeerrClient Client(string password = "seerr-pass") => new(_outside.Url, "admin@seerr.test", password, ApiKey, _logs.GetLogger("Seerr"));

    private JsonElement SeerrGet(string path)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
        return JsonDocument.Parse(http.GetStringAsync($"{_outside.Url}/api/v1/{path}").Result).RootElement;
    }

    private bool Called(string method, string path) => _outside.Log.Any(e => e.Method == method && e.Path == path);

    // ---- Smart Sort after a classification (FlowSeerrService, direct, against the Seerr stand-in) ----

    [Fact]
    public async Task FlowSeerr_MovesMovieRequestToChosenServerAndApproves()
    {
        using var client = Client();
        var created = await client.CreateRequestAsync(1001, "movie", 3);
        Assert.Equal(3, SeerrGet($"request/{created.Id}").GetProperty("requestedBy").GetProperty("id").GetInt32());

        var choice = new ClassifyResponse { InstanceName = "Radarr 4K", ServerID = 1, RootFolder = "/movies4k/sci-fi", AutoApprove = true };
        await new FlowSeerrService(_logs).UpdateAndApproveRequest(created.Id, choice, "movie", _outside.Url, ApiKey);

        var request = SeerrGet($"request/{created.Id}");
        Assert.Equal(1, request.GetProperty("serverId").GetInt32());
        Assert.Equal("/movies4k/sci-fi", request.GetProperty("rootFolder").GetString());
        Assert.Equal(3, request.GetProperty("requestedBy").GetProperty("id").GetInt32());
        Assert.Equal(2, request.GetProperty("status").GetInt32());
        Assert.Equal(3, request.GetProperty("media").GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task FlowSeerr_TvSendsSeasonsBackAndWithoutAutoApproveStaysPending()
    {
        using var client = Client();
        var created = await client.CreateRequestAsync(82728, "tv");
        var choice = new ClassifyResponse { InstanceName = "Sonarr", ServerID = 2, RootFolder = "/tv/kids", AutoApprove = false };
        await new FlowSeerrService(_logs).UpdateAndApproveRequest(created.Id, choice, "tv", _outside.Url, ApiKey);

        var request = SeerrGet($"request/{created.Id}");
        Assert.Equal(2, request.GetProperty("serverId").GetInt32());
        Assert.Equal(new[] { 1, 2, 3 }, request.GetProperty("seasons").EnumerateArray().Select(s => s.GetProperty("seasonNumber").GetInt32()));
        Assert.Equal(1, request.GetProperty("status").GetInt32());
        Assert.False(Called("POST", $"/api/v1/request/{created.Id}/approve"));
    }

    [Fact]
    public async Task FlowSeerr_ReportsWhetherSeerrTookTheMove()
    {
        using var client = Client();
        var created = await client.CreateRequestAsync(1001, "movie");
        var flow = new FlowSeerrService(_logs);
        Assert.False(await flow.UpdateAndApproveRequest(created.Id, new ClassifyResponse { ServerID = 9, AutoApprove = true }, "movie", _outside.Url, ApiKey));
        Assert.True(await flow.UpdateAndApproveRequest(created.Id, new ClassifyResponse { ServerID = 1, AutoApprove = true }, "movie", _outside.Url, ApiKey));
    }

    [Fact]
    public async Task FlowSeerr_UnknownRequestOrTitleStopsQuietly()
    {
        var flow = new FlowSeerrService(_logs);
        await flow.UpdateAndApproveRequest(99, new ClassifyResponse { ServerID = 1, AutoApprove = true }, "movie", _outside.Url, ApiKey);
        Assert.True(Called("GET", "/api/v1/request/99"));
        Assert.False(Called("PUT", "/api/v1/request/99"));
        Assert.Null(await flow.FetchMediaDetails("movie", 4242, _outside.Url, ApiKey));
    }

    // ---- Seerr client (direct, against the Seerr stand-in) ----

    [Fact]
    public async Task SeerrClient_FindsLinkedUserIgnoringCase()
    {
        using var client = Client();
        Assert.Equal(2, await client.GetSeerrUserIdByEmbyUserId("5F0C1A2B3C4D4E5F8A9B0C1D2E3F4A5B"));
        Assert.Null(await client.GetSeerrUserIdByEmbyUserId("6a1d2b3c4d5e4f6a9b0c1d2e3f4a5b6c"));
    }

    [Fact]
    public async Task SeerrClient_RejectsPersonAndUnknownTitle()
    {
        using var client = Client();
        await Assert.ThrowsAsync<ArgumentException>(() => client.CreateRequestAsync(3003, "person"));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.CreateRequestAsync(4242, "movie"));
    }

    [Fact]
    public async Task SeerrClient_LogsInAgainAfterSeerrForgetsSessions()
    {
        using var client = Client();
        Assert.Equal(3, (await client.SearchAsync("dune")).Results.Count);
        var port = new Uri(_outside.Url).Port;
        _outside.Dispose();
        _outside = OutsideServer.Start(port);
        _outside.Quiet = true;

        var again = await client.SearchAsync("dune");
        Assert.Equal(new[] { "Dune", "Dune Fan", "Dune: Prophecy" }, again.Results.Select(r => r.GetDisplayName()));
        Assert.Equal(2021, again.Results[0].GetYear());
        Assert.True(Called("POST", "/api/v1/auth/local"));
    }

    // ---- classifier and history (direct) ----

    [Fact]
    public async Task Classification_UnreachableHostFails()
    {
        using var service = new ClassificationService(_logs);
        var result = await service.ClassifyRequest(new { title = "Dune" }, new LicenseHolder("server", "MIDARA-TEST-KEY"));
        Assert.Same(Classification.Failed, result);
    }

    private static ClassificationHistoryEntry Entry(int i) => new() { At = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(i), Title = "T" + i };

    [Fact]
    public void History_KeepsNewest100NewestFirstAndSurvivesReopen()
    {
        using (var store = new ClassificationHistoryStore(_logs.GetLogger("LucidFlow"), _dir))
        {
            for (var i = 1; i <= 101; i++) store.Append(Entry(i));
        }
        using var reopened = new ClassificationHistoryStore(_logs.GetLogger("LucidFlow"), _dir);
        var all = reopened.GetRecent(500);
        Assert.Equal(100, all.Count);
        Assert.Equal("T101", all[0].Title);
        Assert.Equal("T2", all[^1].Title);
        Assert.Equal(new[] { "T101", "T100" }, reopened.GetRecent(2).Select(e => e.Title));
    }

    [Fact]
    public void History_ImportsLegacyJsonOnceAndDeletesIt()
    {
        var legacy = Path.Combine(_dir, "history.json");
        File.WriteAllText(legacy, JsonSerializer.Serialize(new[] { Entry(1), Entry(2) }));
        new ClassificationHistoryStore(_logs.GetLogger("LucidFlow"), _dir).Dispose();
        Assert.False(File.Exists(legacy));
        using var store = new ClassificationHistoryStore(_logs.GetLogger("LucidFlow"), _dir);
        Assert.Equal(new[] { "T2", "T1" }, store.GetRecent().Select(e => e.Title));
    }

}
