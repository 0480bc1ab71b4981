/*
 * Tests for the plug-in's core: start-up, saving and masking configuration, status reporting,
 * licence checks and update checks. Host-level tests start a real Host in a temp folder for each
 * test, log in as admin and drive the plug-in through Send requests. Store, licence and update
 * tests build the services directly, using a fake HTTP handler so no real server is contacted. No
 * licence or update server is reachable, so the tests assert the fallback paths:
 * unreachable-server messages, rejected unsigned replies and no cached update. Every host is
 * tracked in _hosts and disposed with the temp folder in Dispose.
 */
using System.Net;
using System.Text.Json;
using EmbyHost;
using MidaRa.Configuration;
using MidaRa.Configuration.Options;
using MidaRa.Models;
using MidaRa.Security;
using MidaRa.Services.License;
using MidaRa.Services.Update;
using MidaRa.Tasks;
using Xunit;

namespace MidaRa.Tests;

/// <summary>Plug-in start, configuration, status, licence and update (core area).</summary>
public class CoreTests : IDisposable
{
    /// <summary>
    /// Licence key used by SaveKey, the stores and Ticket. Tests check that this exact text never
    /// appears in a file that should be encrypted.
    /// </summary>
    private const string Key = "MIDARA-TEST-KEY";
    /// <summary>
    /// Server id given to stores and tickets. A store opened with a different id cannot read
    /// secrets sealed under this one, as Encryption_RoundTripsAndRefusesOtherKeys shows.
    /// </summary>
    private const string SystemIdValue = "5f0c8e6a8a9b4c1d9e2f3a4b5c6d7e8f";
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own temp folder and
    /// config file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("midara-core-").FullName;
    /// <summary>
    /// The sink lambda ignores every line, so logging from the services under test produces no
    /// output.
    /// </summary>
    private readonly LogManager _logs = new(_ => { });
    /// <summary>
    /// Holds every host a test starts, so Dispose can shut each one down even when an assertion
    /// fails partway.
    /// </summary>
    private readonly List<Host> _hosts = new();

    public void Dispose()
    {
        // Hosts are disposed before the folder is deleted because they run on files inside it. An
        // IOException during the delete is swallowed so cleanup cannot fail a test.
        _hosts.ForEach(h => h.Dispose());
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Every NewStore call in a test uses this one path, so a second store reads what the first one
    /// wrote.
    /// </summary>
    private string ConfigFile => Path.Combine(_dir, "configurations", "MidaRa.json");

    private MidaRaOptionsFileStore NewStore(string? systemId)
    {
        // Store-only tests start no host, so the configurations folder is created here.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        // Passing a null systemId makes a store that writes secrets in plain text (see
        // Store_WithoutSystemId_KeepsSecretsPlain).
        return new MidaRaOptionsFileStore(ConfigFile, new Json(), new FileSystem(), _logs.GetLogger("store"), systemId);
    }

    /// <summary>Starts the host on the test's data folder and waits for the start-up licence check.</summary>
    private async Task<(Host Host, Plugin Plugin, string Admin)> StartHost()
    {
        // Host data lives under a fixed "host" subfolder, so a second StartHost in the same test
        // sees the configuration saved by the first.
        var host = Host.Start(-1, Path.Combine(_dir, "host"));
        _hosts.Add(host);
        var plugin = (Plugin)host.Plugin;
        // Polls up to 300 times, 100 ms apart (about 30 s), until the licence status message is
        // non-empty, which marks the end of the start-up check. If the wait times out, the loop
        // simply carries on.
        for (var i = 0; i < 300 && plugin.LicenseManager!.GetStatus().Message.Length == 0; i++) Thread.Sleep(100);
        // The admin token returned here is the third argument to Send in every authorised request.
        return (host, plugin, await host.Login("admin", "admin"));
    }

    private static async Task<JsonElement> Ok(Task<Reply> call)
    {
        var reply = await call;
        // Only 200 and 204 pass; the reply text goes into the failure message.
        Assert.True(reply.Status is 200 or 204, reply.ToString());
        // An empty body returns a default JsonElement, so callers must read properties only when a
        // body is expected.
        return reply.Body.Length == 0 ? default : reply.Json;
    }

    private static async Task SaveKey(Host host, string admin, string key, bool search = false)
    {
        // Reads the whole configuration, changes two fields and posts it all back, so every other
        // setting keeps the value returned by GET.
        var path = $"/Plugins/{host.PluginId}/Configuration";
        var config = JsonSerializer.Deserialize<MidaRaConfig>((await host.Send("GET", path, admin)).Text, Json.Options)!;
        config.General.LicenseKey = key;
        config.General.EnableLucidSearch = search;
        await Ok(host.Send("POST", path, admin, config));
    }

    // ---- jobs ----

    [Fact]
    public async Task Start_LoadsTasksAndEndsLicenceCheckNotValidWithReason()
    {
        // The first start has no key, so the check should end with the no-key message and must not
        // report the server as unreachable.
        var (host, plugin, admin) = await StartHost();
        Assert.Contains(host.Output, l => l.Contains("MidaRa: MidaRa 1.0.0.0 loaded"));
        Assert.Contains(host.Output, l => l.Contains("Search disabled or unlicensed"));
        var keys = (await Ok(host.Send("GET", "/ScheduledTasks", admin))).EnumerateArray().Select(t => t.GetProperty("Key").GetString()).ToList();
        Assert.Contains("MidaRaUpdateCheck", keys);
        Assert.Contains("LucidPushScheduledRules", keys);
        Assert.False(plugin.LicenseManager!.IsValid);
        Assert.Equal("No license key entered.", plugin.LicenseManager.GetStatus().Message);
        Assert.False(plugin.LicenseManager.GetStatus().ServerUnreachable);

        // With a key saved, the restart reuses the same data folder, and the start-up check tries
        // the licence server and finds it unreachable.
        await SaveKey(host, admin, Key);
        host.Dispose();
        var (_, restarted, _) = await StartHost();
        var status = restarted.LicenseManager!.GetStatus();
        Assert.True(status.ServerUnreachable);
        Assert.StartsWith("The license server could not be reached", status.Message);
        Assert.False(restarted.LicenseManager.IsValid);
    }

    [Fact]
    public async Task Configuration_SaveEncryptsKeyAndGetMasksIt()
    {
        var (host, plugin, admin) = await StartHost();
        var path = $"/Plugins/{host.PluginId}/Configuration";
        await SaveKey(host, admin, Key, search: true);
        var general = (await Ok(host.Send("GET", path, admin))).GetProperty("General");
        Assert.Equal(MidaRaOptionsFileStore.SecretMask, general.GetProperty("LicenseKey").GetString());
        // A secret that was never set comes back as an empty string, not the mask.
        Assert.Equal("", general.GetProperty("TmdbApiKey").GetString());
        Assert.True(general.GetProperty("EnableLucidSearch").GetBoolean());
        // Reads the file on disk to prove the key was stored sealed, with the enc:v1: prefix, and
        // not as plain text.
        var file = File.ReadAllText(Path.Combine(host.Paths.PluginConfigurationsPath, "MidaRa.json"));
        Assert.DoesNotContain(Key, file);
        Assert.Contains("enc:v1:", file);

        // Posting the mask back unchanged must keep the stored key, which the plug-in still
        // returns in clear internally.
        await SaveKey(host, admin, MidaRaOptionsFileStore.SecretMask, search: true);
        Assert.Equal(Key, plugin.GetGeneralOptions().LicenseKey);

        // With no token the request gets 401. A logged-in user who is not an admin, "kid", gets
        // 403.
        Assert.Equal(401, (await host.Send("GET", path)).Status);
        Assert.Equal(403, (await host.Send("GET", path, await host.Login("kid", "kid"))).Status);
    }

    [Fact]
    public async Task Status_ReportsGatesOffForAdminAndRefusesOthers()
    {
        var (host, _, admin) = await StartHost();
        var status = JsonSerializer.Deserialize<MidaRa.Api.MidaRaStatusResponse>((await Ok(host.Send("GET", "/MidaRa/Status", admin))).GetRawText(), Json.Options)!;
        Assert.Matches(@"^\d+\.\d+\.\d+$", status.Version);
        // The test expects the status report to use the plain version string as its cache token.
        Assert.Equal(status.Version, status.CacheToken);
        Assert.False(status.LicenseValid || status.LicenseKnown || status.UpdateAvailable);
        Assert.False(status.SearchLicensed || status.SeerrLicensed || status.LucidTopLicensed || status.LucidFlowLicensed || status.LucidPushLicensed);
        Assert.False(status.SearchEnabled || status.SeerrEnabled || status.LucidTopEnabled || status.LucidFlowEnabled || status.LucidPushEnabled);
        Assert.Equal("No license key entered.", status.LicenseMessage);
        // The webhook secret must be exactly 64 hex characters.
        Assert.Matches("^[0-9A-Fa-f]{64}$", status.WebhookSecret);
        Assert.Empty(status.UnreadableSettings);

        Assert.Equal(403, (await host.Send("GET", "/MidaRa/Status", await host.Login("kid", "kid"))).Status);
    }

    [Fact]
    public async Task VerifyLicense_UnreachableHostIsTheRefusal()
    {
        var (host, _, admin) = await StartHost();
        await SaveKey(host, admin, Key);
        // The endpoint answers 200 even when the check fails, so the outcome is read from Success
        // and Message.
        var result = await Ok(host.Send("POST", "/MidaRa/VerifyLicense", admin));
        Assert.False(result.GetProperty("Success").GetBoolean());
        Assert.StartsWith("The license server could not be reached", result.GetProperty("Message").GetString());
    }

    [Fact]
    public async Task UpdateCheck_UnreachableHostCachesNoUpdate()
    {
        var (host, plugin, admin) = await StartHost();
        // Runs the update task through the scheduled-task endpoint. An unreachable server is
        // logged as a warning, and the task still completes.
        Assert.Equal("Completed", (await Ok(host.Send("POST", "/ScheduledTasks/Running/MidaRaUpdateCheck", admin))).GetProperty("Status").GetString());
        Assert.Contains(host.Output, l => l.Contains("Warn MidaRa.Update: Could not check for updates"));
        Assert.Contains(host.Output, l => l.Contains("No updates available, cache initialized"));

        // Seeds a cached update so the next run can show that a failed check clears it rather than
        // keeping stale data.
        plugin.CachedUpdateInfo = new PluginUpdateInfo { HasUpdate = true };
        var progress = new List<double>();
        // Calls Execute directly with SyncProgress, so every progress value is recorded before the
        // await returns.
        await host.Tasks.Tasks.OfType<LucidUpdateCheckTask>().Single().Execute(CancellationToken.None, new SyncProgress(progress.Add));
        Assert.Null(plugin.CachedUpdateInfo);
        Assert.Equal(100, progress.Last());
        Assert.False((await Ok(host.Send("GET", "/MidaRa/Status", admin))).GetProperty("UpdateAvailable").GetBoolean());
    }

    // ---- store rules ----

    [Fact]
    public void SaveConfig_EmptyOrMaskedSecretKeepsOldValue_NewValueReplaces()
    {
        var store = NewStore(SystemIdValue);
        var config = store.GetConfigForApi();
        // Only the Seerr and LucidPush API keys are set; Seerr.Password stays unset, so a later
        // GET shows the mask only for secrets that hold a value.
        config.Seerr.ApiKey = "seerr-1";
        config.LucidPush.ApiKey = "push-1";
        store.SaveConfig(config);

        config = store.GetConfigForApi();
        Assert.Equal(MidaRaOptionsFileStore.SecretMask, config.Seerr.ApiKey);
        Assert.Equal("", config.Seerr.Password);
        // Saving an empty secret keeps the old value, just as saving the mask does. Both keys keep
        // their first values.
        config.LucidPush.ApiKey = "";
        store.SaveConfig(config);
        Assert.Equal("seerr-1", store.GetSeerrOptions().ApiKey);
        Assert.Equal("push-1", store.GetLucidPushOptions().ApiKey);

        // Any other value replaces the stored secret.
        config.Seerr.ApiKey = "seerr-2";
        store.SaveConfig(config);
        Assert.Equal("seerr-2", store.GetSeerrOptions().ApiKey);
    }

    [Fact]
    public void Encryption_RoundTripsAndRefusesOtherKeys()
    {
        var key = ConfigEncryption.DeriveKey("server-a");
        var sealedText = ConfigEncryption.Encrypt("secret", key);
        Assert.StartsWith("enc:v1:", sealedText);
        Assert.Equal("secret", ConfigEncryption.Decrypt(sealedText, key));
        // A key derived from a different server id must fail to decrypt; only "some exception" is
        // asserted.
        Assert.ThrowsAny<Exception>(() => ConfigEncryption.Decrypt(sealedText, ConfigEncryption.DeriveKey("server-b")));

        var store = NewStore(SystemIdValue);
        store.SetGeneralOptions(new MidaRaGeneralUI { LicenseKey = Key });
        // Opens the same file under another server id. The key it cannot decrypt reads as empty
        // and is listed under its section path in UnreadableSecrets.
        var other = NewStore("another-server");
        Assert.Equal("", other.GetGeneralOptions().LicenseKey);
        Assert.Contains("General.LicenseKey", other.UnreadableSecrets);
    }

    [Fact]
    public void Store_WithoutSystemId_KeepsSecretsPlain()
    {
        NewStore(null).SetGeneralOptions(new MidaRaGeneralUI { LicenseKey = Key });
        Assert.Contains(Key, File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void Load_MigratesLegacySecretsAndRewritesEncrypted()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        // Older layout: the TMDB key sits under LucidTop, and the Seerr URL and key sit under
        // LucidFlow with different property names.
        File.WriteAllText(ConfigFile, """
            {"LucidTop":{"TmdbApiKey":"tmdb-legacy"},"LucidFlow":{"SeerrUrl":"http://seerr.local","SeerrApiKey":"seerr-legacy"},"LucidPush":{"ApiKey":"push-legacy"}}
            """);
        // Loading moves these values into the General and Seerr sections, then rewrites the file
        // encrypted so no plain "legacy" text is left.
        var store = NewStore(SystemIdValue);
        Assert.Equal("tmdb-legacy", store.GetGeneralOptions().TmdbApiKey);
        Assert.Equal("http://seerr.local", store.GetSeerrOptions().BaseUrl);
        Assert.Equal("seerr-legacy", store.GetSeerrOptions().ApiKey);
        Assert.Equal("push-legacy", store.GetLucidPushOptions().ApiKey);
        var file = File.ReadAllText(ConfigFile);
        Assert.DoesNotContain("legacy", file);
        Assert.Contains("enc:v1:", file);
    }

    [Fact]
    public void SaveConfig_MapsLucidTopSectionsOntoHomeSections()
    {
        // Each option maps to the home-section type of the same name, except Disabled, which maps
        // to null.
        foreach (var option in Enum.GetValues<VirtualSectionTypeOption>())
        {
            Assert.Equal(option == VirtualSectionTypeOption.Disabled ? null : option.ToString(),
                MidaRaOptionsFileStore.MapType(option)?.ToString());
        }

        var store = NewStore(SystemIdValue);
        var config = store.GetConfigForApi();
        // The sections are saved in order. The second is disabled to check that the Enabled flag
        // is carried over.
        config.LucidTopSections.Sections = new VirtualSectionItemCollection
        {
            new() { Type = VirtualSectionTypeOption.TmdbPopularTv, MaxItems = 7 },
            new() { Type = VirtualSectionTypeOption.UserRecommendation, Enabled = false },
        };
        store.SaveConfig(config);
        var sections = store.GetHomeSectionsOptions().Sections;
        // Only the first two entries are compared; any sections after the first must be disabled.
        Assert.Equal(new[] { VirtualSectionType.TmdbPopularTv, VirtualSectionType.UserRecommendation }, sections.Take(2).Select(s => s.Type));
        Assert.True(sections[0].Enabled);
        Assert.Equal(7, sections[0].MaxItems);
        Assert.DoesNotContain(sections.Skip(1), s => s.Enabled);
    }

    [Fact]
    public async Task RefreshConfigurationIfStale_ReloadsAFileChangedOnDisk()
    {
        var (host, plugin, _) = await StartHost();
        Assert.True(plugin.GetIndexingOptions().EnableRealtimeIndexing);
        var file = Path.Combine(host.Paths.PluginConfigurationsPath, "MidaRa.json");
        // A second store writes the file, using the host's system id so the plug-in can still
        // decrypt any secrets in it.
        new MidaRaOptionsFileStore(file, new Json(), new FileSystem(), _logs.GetLogger("store"), host.AppHost.SystemId)
            .SetIndexingOptions(new MidaRaIndexingUI { EnableRealtimeIndexing = false });
        // Moves the write time a minute ahead so the staleness check sees the file as newer than
        // what the plug-in last loaded.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        plugin.RefreshConfigurationIfStale();
        Assert.False(plugin.GetIndexingOptions().EnableRealtimeIndexing);
    }

    // ---- licence rules ----

    private static LicenseTicket Ticket(long expiresIn = 3600, int seerrRequests = 0, int rows = 0, bool reco = false) => new()
    {
        ServerId = SystemIdValue,
        KeyId = LicenseTicket.KeyIdFor(Key),
        Tier = "Standard",
        TierId = "standard",
        Version = LicenseTicket.SupportedVersion,
        ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn,
        Limits = new LicenseLimits { SeerrRequests = seerrRequests, LucidTopRows = rows, LucidTopReco = reco },
    };

    private (LicenseService Service, FakeHandler Handler) NewLicenseService(string? key, HttpStatusCode code = HttpStatusCode.OK, string body = "{}")
    {
        // The fake returns the same status and body for every request and counts the calls.
        var handler = new FakeHandler(_ => new HttpResponseMessage(code) { Content = new StringContent(body) });
        var env = new LicenseEnvironment(SystemIdValue, _dir, () => key) { RefundRetryDelays = [] };
        return (new LicenseService(env, _logs.GetLogger("license"), new HttpClient(handler)), handler);
    }

    [Fact]
    public void TicketRead_RefusesUnsignedForgedOrMisdirectedReplies()
    {
        var verifier = new ResponseSignatureVerifier(_logs.GetLogger("verifier"), null);
        var holder = new LicenseHolder(SystemIdValue, Key);
        var body = JsonSerializer.Serialize(Ticket());
        // A well-formed but forged signature, so the refusals below can only come from
        // verification, the HTTP method or the path.
        var forged = Convert.ToBase64String(new byte[64]);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The attempts use, in order, no signature, a forged signature, the wrong method and the
        // wrong path; each must give null.
        Assert.Null(LicenseTicket.Read(new SignedReply("POST", LicenseTicket.ValidatePath, body, "", now), verifier, holder));
        Assert.Null(LicenseTicket.Read(new SignedReply("POST", LicenseTicket.ValidatePath, body, forged, now), verifier, holder));
        Assert.Null(LicenseTicket.Read(new SignedReply("GET", LicenseTicket.ValidatePath, body, forged, now), verifier, holder));
        Assert.Null(LicenseTicket.Read(new SignedReply("POST", "/api/v1/other", body, forged, now), verifier, holder));
    }

    [Fact]
    public async Task Validate_UnsignedOkReplyIsRejectedAndNothingSaved()
    {
        // The reply holds a valid-looking ticket with no signature, so validation is rejected
        // after one call and nothing is written.
        var (license, handler) = NewLicenseService(Key, body: JsonSerializer.Serialize(Ticket()));
        var check = await license.ValidateAsync();
        Assert.Equal(LicenseCheckStatus.Rejected, check.Status);
        Assert.Equal(1, handler.Calls);
        Assert.False(license.IsValid);
        Assert.False(license.Rights.HasTicket);
        // No *.license.json file may appear in the test folder after a rejected check.
        Assert.Empty(Directory.GetFiles(_dir, "*.license.json"));
    }

    [Fact]
    public async Task Validate_WithoutKeyMakesNoCall()
    {
        // Without a key the check ends before any HTTP call.
        var (license, handler) = NewLicenseService(null);
        Assert.Equal(LicenseCheckStatus.NoKey, (await license.ValidateAsync()).Status);
        Assert.Equal(0, handler.Calls);
    }

    [Fact]
    public void Rights_FollowTicketFreshnessAndLimits()
    {
        var none = LicenseRights.None;
        Assert.False(none.Search || none.Push || none.Seerr || none.LucidTop || none.LucidFlow || none.AutoUpdate || none.Recommendations);

        // A ticket expired by 10 s keeps Search and Push but loses Seerr, LucidTop, LucidFlow and
        // Recommendations.
        var expired = LicenseRights.At(Ticket(expiresIn: -10), DateTimeOffset.UtcNow);
        Assert.True(expired.Search && expired.Push);
        Assert.False(expired.Seerr || expired.LucidTop || expired.LucidFlow || expired.Recommendations);

        VirtualSectionConfig Row(VirtualSectionType t) => new() { Type = t };
        var rows = new[] { Row(VirtualSectionType.UserRecommendation), Row(VirtualSectionType.TmdbPopular), Row(VirtualSectionType.TmdbPopularTv) };
        // Trace: rows are [UserRecommendation, TmdbPopular, TmdbPopularTv]. With LucidTopRows 1
        // and reco false, only TmdbPopular is allowed.
        Assert.Equal(new[] { VirtualSectionType.TmdbPopular }, LicenseRights.At(Ticket(rows: 1), DateTimeOffset.UtcNow).AllowedSections(rows).Select(r => r.Type));
        // With LucidTopRows -1 and reco true, all three rows pass.
        Assert.Equal(3, LicenseRights.At(Ticket(rows: -1, reco: true), DateTimeOffset.UtcNow).AllowedSections(rows).Count);
    }

    [Fact]
    public async Task ReserveSeerrRequest_NeedsTheSeerrRight_UnlimitedIsUnmetered()
    {
        var (license, handler) = NewLicenseService(Key);
        // Before any ticket is accepted, the Seerr right is missing and the shared Unavailable
        // result comes back.
        Assert.Same(Reservation.Unavailable, await license.ReserveSeerrRequestAsync(CancellationToken.None));

        license.Accept(Ticket(seerrRequests: LicenseLimits.Unlimited));
        Assert.True(license.IsValid && license.IsSeerrEnabled);
        var reservation = await license.ReserveSeerrRequestAsync(CancellationToken.None);
        // An unlimited Seerr limit gives the shared Unmetered reservation, marked Accepted,
        // without a call to the server.
        Assert.Same(Reservation.Unmetered, reservation);
        Assert.Equal(ReservationStatus.Accepted, reservation.Status);

        license.RefundInBackground(reservation);
        // Waits 200 ms for the background refund, then confirms an unmetered reservation sends
        // nothing.
        await Task.Delay(200);
        Assert.Equal(0, handler.Calls);
    }

    [Fact]
    public async Task ReserveSeerrRequest_UnsignedGrantIsUnavailable()
    {
        // The grant body looks valid but has no signature, so after one call the reservation is
        // Unavailable.
        var (license, handler) = NewLicenseService(Key, body: """{"reservation_id":"r1","used":1,"limit":5}""");
        license.Accept(Ticket(seerrRequests: 5));
        Assert.Equal(ReservationStatus.Unavailable, (await license.ReserveSeerrRequestAsync(CancellationToken.None)).Status);
        Assert.Equal(1, handler.Calls);
    }

    // ---- update rules ----

    private UpdateService NewUpdateService(HttpStatusCode code, string body) =>
        new(null!, new Json(), null!, _logs.GetLogger("update"), new HttpClient(new FakeHandler(_ => new HttpResponseMessage(code) { Content = new StringContent(body) })));

    [Fact]
    public async Task UpdateCheck_UnsignedReplyIsNoUpdate()
    {
        // An unsigned reply, even one naming a much higher version, is treated as no update.
        var service = NewUpdateService(HttpStatusCode.OK, """{"version":"99.0.0","sha256":"00"}""");
        Assert.Null(await service.CheckForUpdateAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Download_RefusesWhatCannotBeVerified()
    {
        var info = new PluginUpdateInfo { RemoteVersion = "99.0.0", Sha256Hash = "00" };
        // With no hash, the download is flagged as unverifiable.
        var noHash = await NewUpdateService(HttpStatusCode.OK, "x").DownloadVerifiedAsync(new PluginUpdateInfo { RemoteVersion = "99.0.0" }, CancellationToken.None);
        Assert.True(noHash.CouldNotBeVerified);
        // A 404 returns no file but is not flagged as unverifiable.
        var missing = await NewUpdateService(HttpStatusCode.NotFound, "").DownloadVerifiedAsync(info, CancellationToken.None);
        Assert.Null(missing.File);
        Assert.False(missing.CouldNotBeVerified);
        // A 200 reply with an unsigned body returns no file and is flagged as unverifiable.
        var unsigned = await NewUpdateService(HttpStatusCode.OK, "dll").DownloadVerifiedAsync(info, CancellationToken.None);
        Assert.Null(unsigned.File);
        Assert.True(unsigned.CouldNotBeVerified);
    }
}

/// <summary>
/// Calls the callback directly on the reporting thread. Progress&lt;T&gt;, by contrast, posts to a
/// captured context, so values could still be arriving after Execute returns.
/// </summary>
internal sealed class SyncProgress(Action<double> report) : IProgress<double>
{
    public void Report(double value) => report(value);
}

internal sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// A public field, so Interlocked can take it by ref.
    /// </summary>
    public int Calls;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The increment is atomic, so requests made at the same time, such as background refunds,
        // are all counted.
        Interlocked.Increment(ref Calls);
        return Task.FromResult(respond(request));
    }
}

/// <summary>Runs the process in another time zone until disposed, then puts back the one it found.</summary>
internal sealed class TimeZoneScope : IDisposable
{
    /// <summary>
    /// Captures the TZ value found at construction, which may be null when the variable is not set.
    /// </summary>
    private readonly string? _zone = Environment.GetEnvironmentVariable("TZ");

    public TimeZoneScope(string zone)
    {
        Environment.SetEnvironmentVariable("TZ", zone);
        // Clears the cached time-zone data so TimeZoneInfo.Local is read again under the new TZ.
        TimeZoneInfo.ClearCachedData();
    }

    public void Dispose()
    {
        // Restoring a null value removes TZ again, so the process goes back to the state it was in
        // before the scope.
        Environment.SetEnvironmentVariable("TZ", _zone);
        TimeZoneInfo.ClearCachedData();
    }
}
