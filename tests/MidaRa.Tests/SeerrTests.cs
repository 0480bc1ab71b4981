/*
 * Tests the Seerr side of the plugin. Each host-based test starts an embedded host whose Seerr
 * base URL and TMDB URL both point at a local OutsideServer. It then drives the host through HTTP
 * calls, the status tracker and the image enhancer. Assertions check replies, lines the host
 * prints, the outside server's request log and the process-wide CrossServerIndex and
 * TmdbImageCache. Start has to run first; Licence follows it whenever a test needs search hits or
 * requests that actually reach Seerr. The remaining tests call the search service, index, caches,
 * tracker and VirtualIdHelper directly, using random tags where static state is shared.
 */
using System.Text;
using System.Text.Json;
using EmbyHost;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Model.Entities;
using MidaRa.Configuration;
using MidaRa.Helpers;
using MidaRa.Patching;
using MidaRa.Search;
using MidaRa.Search.Models;
using MidaRa.Services.License;
using MidaRa.Services.Seerr;
using MidaRa.Services.Seerr.ImageOverlay;
using OutsideServers;
using SkiaSharp;
using Xunit;

namespace MidaRa.Tests;

/// <summary>Requestable Seerr titles: search hits, title page, request button, extras, posters, status icons and cleanup.</summary>
public class SeerrTests : IDisposable
{
    /// <summary>
    /// VirtualId_RoundTripsNumericIdsOnly shows this is CreateVirtualId("1001"); the outside
    /// server's data answers it as Dune, and Prophecy is a second title that also matches "dune".
    /// </summary>
    private const string Dune = "ace0ace0-ace0-ace0-ace0-0000000003e9";
    private const string Prophecy = "ace0ace0-ace0-ace0-ace0-0000000007d2";
    /// <summary>
    /// User ids used in /Users/{id} paths; Kid pairs with the "kid" login in
    /// R3_RequestBranchesBehindTheGate.
    /// </summary>
    private const string Admin = "5f0c1a2b3c4d4e5f8a9b0c1d2e3f4a5b";
    private const string Kid = "6a1d2b3c4d5e4f6a9b0c1d2e3f4a5b6c";
    /// <summary>
    /// One outside server per test instance serves both the Seerr API and the TMDB image paths, and
    /// its Log backs SeerrCalls.
    /// </summary>
    private readonly OutsideServer _outside = OutsideServer.Start(0);
    /// <summary>
    /// Per-test temp folder for host data, posters, icons and tracker files; Dispose deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("midara-seerr-").FullName;
    /// <summary>
    /// Logger factory that drops every line, for clients and trackers built outside the host.
    /// </summary>
    private readonly LogManager _logs = new(_ => { });
    private Host? _host;
    private Plugin _plugin = null!;
    /// <summary>
    /// Admin session token from Start; Send falls back to it when no token is passed.
    /// </summary>
    private string _token = "";

    public SeerrTests()
    {
        _outside.Quiet = true;
        // Set before any host starts so TMDB URLs are built on the outside server
        // (TmdbHelper_BuildsImageUrlsOnTheTmdbStandIn checks this); the variable is process-wide.
        Environment.SetEnvironmentVariable("MIDARA_TMDB_URL", _outside.Url);
    }

    public void Dispose()
    {
        // Null when a test never called Start.
        _host?.Dispose();
        _outside.Dispose();
        // A failed delete is swallowed so teardown cannot fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>Host with LucidSearch on and Seerr at the stand-in; the patches apply at start, so the host restarts after saving.</summary>
    private async Task Start()
    {
        // The first host only writes the configuration; leaving the using block disposes it before
        // the second host starts on the same folder and reads the saved settings.
        using (var first = Host.Start(-1, Path.Combine(_dir, "host")))
        {
            var plugin = (Plugin)first.Plugin;
            var config = plugin.Configuration;
            config.General.EnableLucidSearch = true;
            config.General.LicenseKey = "MIDARA-TEST-KEY";
            // The API key is copied from the outside server's data so its key check accepts the
            // plugin's calls.
            config.Seerr = new() { Enabled = true, BaseUrl = _outside.Url, Email = "admin@seerr.test", Password = "seerr-pass", ApiKey = _outside.Data.Seerr.ApiKey };
            plugin.UpdateConfiguration(config);
        }

        _host = Host.Start(-1, Path.Combine(_dir, "host"));
        _plugin = (Plugin)_host.Plugin;
        // Waits up to 300 × 50 ms = 15 s for the licence manager to report a status message;
        // nothing is asserted, so on timeout the test simply carries on.
        for (var i = 0; i < 300 && _plugin.LicenseManager!.GetStatus().Message.Length == 0; i++) Thread.Sleep(50);
        _token = await _host.Login("admin", "admin");
    }

    /// <summary>The licence granted at runtime: the ticket, then a check that raises LicenseChanged (the search index loads).</summary>
    private async Task Licence()
    {
        // Standard tier, valid for one hour, with unlimited Seerr requests.
        _plugin.LicenseManager!.Accept(new LicenseTicket
        {
            Tier = "Standard", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), Limits = { SeerrRequests = LicenseLimits.Unlimited },
        });
        await _plugin.LicenseManager.ValidateAsync();
    }

    /// <summary>
    /// Changes and saves the live configuration without a restart; the tests using it rely on the
    /// running host picking the change up.
    /// </summary>
    private void Configure(Action<MidaRaConfig> change)
    {
        var config = _plugin.Configuration;
        change(config);
        _plugin.UpdateConfiguration(config);
    }

    /// <summary>
    /// The null-forgiving operator assumes the plugin built a tracker at start.
    /// </summary>
    private SeerrStatusTracker Tracker => _plugin.GetSeerrStatusTracker()!;

    private Task<Reply> Send(string verb, string path, string? token = null) => _host!.Send(verb, path, token ?? _token);

    /// <summary>
    /// Fails with the whole reply text unless the status is 200, then returns the parsed JSON body.
    /// </summary>
    private async Task<JsonElement> Call(string verb, string path, string? token = null)
    {
        var reply = await Send(verb, path, token);
        Assert.True(reply.Status == 200, reply.ToString());
        return reply.Json;
    }

    private async Task<List<(string Id, string Name)>> Search(string term)
    {
        // Requestable is listed alongside Movie and Series so virtual Seerr titles come back with
        // library items.
        var result = await Call("GET", $"/Users/{Admin}/Items?SearchTerm={term}&IncludeItemTypes=Movie,Series,Requestable&Limit=20");
        return result.GetProperty("Items").EnumerateArray().Select(i => (i.GetProperty("Id").GetString()!, i.GetProperty("Name").GetString()!)).ToList();
    }

    /// <summary>Searches until this test's Seerr feed has answered (a search may end before its feed).</summary>
    private async Task<List<(string Id, string Name)>> SearchUntil(string term, string id)
    {
        // Waits up to 5 s for the search engine that the licence loads.
        for (var i = 0; i < 100 && _plugin.LoadedSearchEngine == null; i++) await Task.Delay(50);
        var hits = await Search(term);
        // Retries up to 50 times, 100 ms apart, while the id is missing or its cached poster URL
        // is not yet on the outside server; the last hits are returned even if neither ever
        // appears.
        for (var i = 0; i < 50 && (hits.All(h => h.Id != id) || TmdbImageCache.GetImageUrl(id, "Primary")?.StartsWith(_outside.Url) != true); i++)
        {
            await Task.Delay(100);
            hits = await Search(term);
        }

        return hits;
    }

    /// <summary>
    /// POST favourites and DELETE unfavourites; the method returns the IsFavorite flag the host
    /// answers with.
    /// </summary>
    private async Task<bool> Favourite(string verb, string id, string? token = null, string user = Admin) =>
        (await Call(verb, $"/Users/{user}/FavoriteItems/{id}", token)).GetProperty("IsFavorite").GetBoolean();

    /// <summary>
    /// Polls the host output every 50 ms and returns true once any line contains the text; waitMs
    /// counts sleeps, not wall time.
    /// </summary>
    private bool Printed(string text, int waitMs = 5000)
    {
        for (var waited = 0; waited < waitMs; waited += 50)
        {
            if (_host!.Output.Any(l => l.Contains(text))) return true;
            Thread.Sleep(50);
        }

        return false;
    }

    /// <summary>
    /// Matches the exact method and path; the query string is not compared here.
    /// </summary>
    private IEnumerable<LogEntry> SeerrCalls(string method, string path) => _outside.Log.Where(e => e.Method == method && e.Path == path);

    private static SKColor Pixel(byte[] image, int x, int y)
    {
        // Decodes the full image on every call.
        using var bitmap = SKBitmap.Decode(image);
        return bitmap.GetPixel(x, y);
    }

    /// <summary>
    /// Recognises the pending icon by colour; the default Poster fill (200, 30, 30) fails the green
    /// test, so a hit means the icon was drawn there.
    /// </summary>
    private static bool IsPendingIcon(SKColor c) => c.Red > 200 && c.Green > 150 && c.Blue < 90;

    // ---- jobs ----

    [Fact]
    public async Task R1_SearchListsSeerrTitlesOnlyBehindTheGate()
    {
        await Start();
        // Before the licence, no virtual ids come back and Seerr search is never called.
        Assert.DoesNotContain(await Search("dun"), h => VirtualIdHelper.IsVirtualId(h.Id));
        Assert.Empty(SeerrCalls("GET", "/api/v1/search"));

        await Licence();
        var hits = await SearchUntil("dun", Dune);
        Assert.Contains((Dune, "Dune [2021]"), hits);
        // Entries whose names start with "Dune Fan" stay out of the hits.
        Assert.DoesNotContain(hits, h => h.Name.StartsWith("Dune Fan"));
        Assert.Equal(_outside.Url + "/t/p/w342/dune-poster.jpg", TmdbImageCache.GetImageUrl(Dune, "Primary"));
        // Both Dune and Prophecy land in the cross-server index from the same search.
        var indexed = CrossServerIndex.FindForQuery("dune", 10).Select(r => r.Id).ToList();
        Assert.Contains(Dune, indexed);
        Assert.Contains(Prophecy, indexed);
    }

    [Fact]
    public async Task R2_TitlePageNamesTheTitleAndInvitesARequest()
    {
        await Start();
        // The title page resolves even without a licence.
        var page = await Call("GET", $"/Users/{Admin}/Items/{Dune}");
        Assert.Equal("Dune", page.GetProperty("Name").GetString());
        Assert.Equal("Person", page.GetProperty("Type").GetString());
        // The request prompt is bolded and prepended to the title's overview, separated by a line
        // break.
        Assert.Equal("<b>Select the heart to request this title.</b><br>Paul Atreides travels to the most dangerous planet in the universe.",
            page.GetProperty("Overview").GetString());
        Assert.False(page.GetProperty("UserData").GetProperty("IsFavorite").GetBoolean());
        // A 2:3 poster ratio, compared to six decimal places.
        Assert.Equal(2.0 / 3, page.GetProperty("PrimaryImageAspectRatio").GetDouble(), 6);
        // Opening the page prints a client message with a 5000 ms timeout.
        Assert.True(Printed("message: LucidSearch — Requestable [timeout 5000]"));
        // A real library id still returns its own page.
        Assert.Equal("The Matrix", (await Call("GET", $"/Users/{Admin}/Items/a1b2c3d4-0000-4000-8000-000000000100")).GetProperty("Name").GetString());
    }

    [Fact]
    public async Task R3_RequestRefusedWithoutLicenceNeverReachesSeerr()
    {
        await Start();
        // The favourite reply is true even though the request is refused.
        Assert.True(await Favourite("POST", Dune));
        Assert.True(Printed("command: GoHome"));
        // Without a licence the client is sent home and shown a zero-timeout notice.
        Assert.True(Printed("message: Request — Requests are unavailable for a moment. Please try again in a few minutes. [timeout 0]"));
        Assert.Empty(SeerrCalls("POST", "/api/v1/request"));
        // The tracked status stays at 1.
        Assert.Equal(1, Tracker.GetStatus(Dune));
    }

    [Fact]
    public async Task R3_RequestBehindTheGateIsMadeByTheLinkedSeerrUser()
    {
        await Start();
        await Licence();
        Assert.True(await Favourite("POST", Dune));
        Assert.True(Printed("message: Request — Your request was sent. [timeout 0]"));
        // Exactly one request reaches Seerr, and it is recorded with Actor 2.
        Assert.Equal(2, Assert.Single(SeerrCalls("POST", "/api/v1/request")).Actor);
        Assert.Equal(2, Tracker.GetStatus(Dune));
    }

    [Fact]
    public async Task R4_UnfavouriteAnswersWithTheRequestState()
    {
        await Start();
        // Status 2 makes DELETE answer true (the heart stays), status 6 makes it answer false, and
        // an untracked title also answers false.
        Tracker.MarkAsRequested(Dune, DateTime.UtcNow, 2);
        Assert.True(await Favourite("DELETE", Dune));
        Tracker.UpdateStatus(Dune, 6);
        Assert.False(await Favourite("DELETE", Dune));
        Assert.False(await Favourite("DELETE", Prophecy));
    }

    [Fact]
    public async Task R5_RequestableTitlesHaveNoExtras()
    {
        await Start();
        Assert.Equal(0, (await Call("GET", $"/Users/{Admin}/Items/{Dune}/SpecialFeatures")).GetArrayLength());
        Assert.Equal(0, (await Call("GET", $"/Users/{Admin}/Items/{Dune}/LocalTrailers")).GetArrayLength());
        // Virtual ids get empty arrays, while an unknown library id gets 404.
        Assert.Equal(404, (await Send("GET", $"/Users/{Admin}/Items/a1b2c3d4-0000-4000-8000-000000000999/SpecialFeatures")).Status);
    }

    [Fact]
    public async Task R6_RequestableTitlesHaveNoAdditionalParts()
    {
        await Start();
        var parts = await Call("GET", $"/Videos/{Dune}/AdditionalParts");
        Assert.Equal(0, parts.GetProperty("Items").GetArrayLength());
        Assert.Equal(0, parts.GetProperty("TotalRecordCount").GetInt32());
    }

    [Fact]
    public async Task R7_PosterIsScaledFromTmdbWithThePendingIcon()
    {
        await Start();
        await Licence();
        // A substring search for "une" also finds Dune and caches its TMDB poster URL.
        await SearchUntil("une", Dune);
        Tracker.MarkAsRequested(Dune, DateTime.UtcNow, 2);

        var get = await Send("GET", $"/Items/{Dune}/Images/Primary?MaxWidth=171");
        Assert.Equal(200, get.Status);
        Assert.Equal("image/jpeg", get.ContentType);
        // The width follows MaxWidth=171.
        using (var bitmap = SKBitmap.Decode(get.Body)) Assert.Equal(171, bitmap.Width);
        // (155, 15) falls in the top-right area where the icon is drawn on a 171-pixel poster.
        Assert.True(IsPendingIcon(Pixel(get.Body, 155, 15)));

        var head = await Send("HEAD", $"/Items/{Dune}/Images/Primary?MaxWidth=171");
        // HEAD returns the same status, content type and a Content-Length equal to the GET body,
        // but sends no body.
        Assert.Equal((200, "image/jpeg", get.Body.Length.ToString()), (head.Status, head.ContentType, head.Headers["Content-Length"]));
        Assert.Empty(head.Body);
    }

    [Fact]
    public async Task R8_CleanupTaskExpiresOldStatuses()
    {
        // The legacy tracker file is written into the host's data folder before the host starts.
        var dataDir = Directory.CreateDirectory(Path.Combine(_dir, "host", "data", "MidaRa")).FullName;
        // Dune has status 5 and is 31 days old; Prophecy has status 2 and is 1 day old.
        File.WriteAllText(Path.Combine(dataDir, "seerr_requested.json"), JsonSerializer.Serialize(new Dictionary<string, SeerrItemInfo>
        {
            [Dune] = new() { ItemId = Dune, Status = 5, LastUpdated = DateTime.UtcNow.AddDays(-31) },
            [Prophecy] = new() { ItemId = Prophecy, Status = 2, LastUpdated = DateTime.UtcNow.AddDays(-1) },
        }));
        await Start();

        // Runs the cleanup task through the scheduled-task endpoint and expects it to finish as
        // Completed.
        var run = await Call("POST", "/ScheduledTasks/Running/MidaRaSeerrStatusCleanup");
        Assert.Equal("Completed", run.GetProperty("Status").GetString());
        Assert.True(Printed("Seerr status cleanup removed 1 expired entries; 1 remain."));
        // The expired Dune entry is gone, so DELETE answers false; Prophecy kept status 2, so
        // DELETE answers true, as in R4.
        Assert.False(await Favourite("DELETE", Dune));
        Assert.True(await Favourite("DELETE", Prophecy));
    }

    [Fact]
    public async Task R9_EnhancerDrawsTheIconOnTrackedVirtualItemsOnly()
    {
        await Start();
        var enhancer = _host!.ImageEnhancers.OfType<SeerrLogoEnhancer>().Single();
        // A 200 × 300 solid red PNG as the input poster.
        var input = Poster(200, 300);
        Tracker.MarkAsRequested(Dune, DateTime.UtcNow, 2);

        var tracked = new Movie { Id = Guid.Parse(Dune), Name = "Dune" };
        Assert.True(enhancer.Supports(tracked, ImageType.Primary));
        await enhancer.EnhanceImageAsync(tracked, input, input + ".out", ImageType.Primary, 0, CancellationToken.None);
        var output = File.ReadAllBytes(input + ".out");
        // The enhanced image keeps the input size.
        using (var bitmap = SKBitmap.Decode(output)) Assert.Equal((200, 300), (bitmap.Width, bitmap.Height));
        Assert.True(IsPendingIcon(Pixel(output, 181, 19)));

        var untracked = new Movie { Id = Guid.Parse(Prophecy), Name = "Dune: Prophecy" };
        // An untracked item is not supported, and enhancing it copies the input byte for byte.
        Assert.False(enhancer.Supports(untracked, ImageType.Primary));
        await enhancer.EnhanceImageAsync(untracked, input, input + ".copy", ImageType.Primary, 0, CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(input + ".copy"));
    }

    /// <summary>
    /// Writes a solid-colour PNG at quality 100, defaulting to red and to a random file in the temp
    /// folder; it returns the path.
    /// </summary>
    private string Poster(int width, int height, SKColor? colour = null, string? path = null)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(colour ?? new SKColor(200, 30, 30));
        path ??= Path.Combine(_dir, $"poster-{Guid.NewGuid():N}.png");
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    // ---- rules and branches ----

    [Fact]
    public async Task SeerrSearch_FetchesThreePagesDropsPersonsAndPosterlessAndTracksStatus()
    {
        // Seventy movies with tmdbId 5001–5070; only "Zorbly 01" has no posterPath.
        var titles = Enumerable.Range(1, 70).Select(i =>
            $$"""{"tmdbId":{{5000 + i}},"mediaType":"movie","title":"Zorbly {{i:00}}","releaseDate":"2020-01-01"{{(i == 1 ? "" : $",\"posterPath\":\"/z{i}.jpg\"")}}}""");
        var data = Path.Combine(_dir, "zorbly.json");
        // The data has one admin user, Seerr media statuses 3 for 5002 and 1 for 5004, and a
        // person entry ahead of the titles.
        File.WriteAllText(data, $$"""
            {"seerr":{"apiKey":"k","users":[{"id":1,"email":"a@b","password":"p","username":"a","admin":true}],"media":[{"tmdbId":5002,"mediaType":"movie","status":3},{"tmdbId":5004,"mediaType":"movie","status":1}]},
             "titles":[{"tmdbId":5999,"mediaType":"person","name":"Zorbly 00 Fan"},{{string.Join(",", titles)}}]}
            """);
        await Start();
        // The tracker first says 5004 is requested; the search has to replace that with Seerr's
        // status 1.
        Tracker.MarkAsRequested(VirtualIdHelper.CreateVirtualId("5004"), DateTime.UtcNow); // declined in Seerr since
        using var zorbly = OutsideServer.Start(0, data);
        zorbly.Quiet = true;
        using var client = new SeerrClient(zorbly.Url, "a@b", "p", "k", _logs.GetLogger("Seerr"));

        // maxResults 5 with posterless items hidden.
        var results = await new SeerrSearchService(client, _logs.GetLogger("Seerr"), maxResults: 5, hideItemsWithoutPoster: true).SearchAsync("zorbly", "srv");
        // Exactly three pages are fetched, in order.
        Assert.Equal(new[] { "?query=zorbly&page=1", "?query=zorbly&page=2", "?query=zorbly&page=3" },
            zorbly.Log.Where(e => e.Path == "/api/v1/search").Select(e => e.Query));
        // Zorbly 01 (no poster) and the person are dropped, leaving titles 02–06 with the year
        // taken from releaseDate.
        Assert.Equal(new[] { "Zorbly 02 [2020]", "Zorbly 03 [2020]", "Zorbly 04 [2020]", "Zorbly 05 [2020]", "Zorbly 06 [2020]" }, results.Select(r => r.Name));
        // The index holds 58 entries, fewer than the 70 titles.
        Assert.Equal(58, CrossServerIndex.FindForQuery("zorbly", 100).Count);
        // The image tag carries the tmdb id and Seerr status, so it changes when the status does.
        Assert.Contains("tmdb:5002_status3", results[0].ImageTagsJson);
        Assert.Equal(3, Tracker.GetStatus(VirtualIdHelper.CreateVirtualId("5002")));
        Assert.Equal(1, Tracker.GetStatus(VirtualIdHelper.CreateVirtualId("5004")));

        using var wrong = new SeerrClient(zorbly.Url, "a@b", "wrong", "k", _logs.GetLogger("Seerr"));
        // A wrong password yields an empty list instead of an exception.
        Assert.Empty(await new SeerrSearchService(wrong, _logs.GetLogger("Seerr")).SearchAsync("zorbly", "srv"));
    }

    private static SearchResult Hit(string id, string name) => new() { Id = id, Name = name, Type = "Requestable" };

    [Fact]
    public void CrossServerIndex_RanksExactAbovePrefixAboveSubstring()
    {
        // A random tag keeps this test's entries apart from others in the shared static index.
        var tag = "q" + Guid.NewGuid().ToString("N")[..8];
        CrossServerIndex.AddOrUpdate(new[] { Hit(tag + "c", "The " + tag), Hit(tag + "a", tag), Hit(tag + "b", tag + " Returns"), Hit(tag + "x", "Other") });
        var found = CrossServerIndex.FindForQuery(tag.ToUpperInvariant(), 10);
        // The query is upper-cased but matches case-insensitively: exact scores 100, prefix 80,
        // substring 50, and "Other" is left out.
        Assert.Equal(new[] { (tag + "a", 100f), (tag + "b", 80f), (tag + "c", 50f) }, found.Select(f => (f.Id, f.Score)));
    }

    [Fact]
    public void CrossServerIndex_EvictsTheOldestUnlessReAdded()
    {
        var tag = "e" + Guid.NewGuid().ToString("N")[..8];
        // 2001 hits, one more than the 2000 first added.
        var hits = Enumerable.Range(0, 2001).Select(i => Hit($"{tag}-{i}", $"{tag} {i}")).ToList();
        CrossServerIndex.AddOrUpdate(hits.Take(2000));
        // Re-adding hits[0] refreshes it, so adding hits[2000] evicts hits[1], the oldest
        // untouched entry.
        CrossServerIndex.AddOrUpdate(new[] { hits[0] });
        CrossServerIndex.AddOrUpdate(new[] { hits[2000] });
        var ids = CrossServerIndex.FindForQuery(tag, 3000).Select(r => r.Id).ToHashSet();
        Assert.Contains(hits[0].Id, ids);
        Assert.DoesNotContain(hits[1].Id, ids);
        Assert.Contains(hits[2000].Id, ids);
    }

    [Fact]
    public async Task R2_StatusChangesTheOverviewAndTheImageTag()
    {
        await Start();
        var id = VirtualIdHelper.CreateVirtualId("777001");
        // Before a poster is cached, the page has no Primary image tag.
        Assert.False((await Call("GET", $"/Users/{Admin}/Items/{id}")).GetProperty("ImageTags") is { ValueKind: JsonValueKind.Object } none && none.TryGetProperty("Primary", out _));

        TmdbImageCache.AddItem(id, _outside.Url + "/t/p/w342/dune-poster.jpg");
        var open = await Call("GET", $"/Users/{Admin}/Items/{id}");
        // Status 3 swaps the overview for the processing text, nulls UserData and changes the
        // Primary tag.
        Tracker.UpdateStatus(id, 3);
        var processing = await Call("GET", $"/Users/{Admin}/Items/{id}");
        Assert.Equal("<b>Your request is being processed.</b>", processing.GetProperty("Overview").GetString());
        Assert.Equal(JsonValueKind.Null, processing.GetProperty("UserData").ValueKind);
        Assert.NotEqual(open.GetProperty("ImageTags").GetProperty("Primary").GetString(), processing.GetProperty("ImageTags").GetProperty("Primary").GetString());
    }

    [Fact]
    public async Task R2_UnknownTitleOrUnreachableSeerrStillGivesThePage()
    {
        await Start();
        // An id the outside server does not know still gets a page named "Requestable" with only
        // the prompt.
        var unknown = await Call("GET", $"/Users/{Admin}/Items/{VirtualIdHelper.CreateVirtualId("424242")}");
        Assert.Equal(("Requestable", "<b>Select the heart to request this title.</b>"), (unknown.GetProperty("Name").GetString(), unknown.GetProperty("Overview").GetString()));

        // Port 1 on localhost is unreachable, yet the page still answers 200.
        Configure(c => c.Seerr.BaseUrl = "http://127.0.0.1:1");
        var unreachable = await Call("GET", $"/Users/{Admin}/Items/{VirtualIdHelper.CreateVirtualId("777002")}");
        Assert.Equal("Requestable", unreachable.GetProperty("Name").GetString());
    }

    [Fact]
    public async Task PrefetchedDetailsAnswerThePageWithoutASecondSeerrCall()
    {
        await Start();
        var id = VirtualIdHelper.CreateVirtualId("11036");
        // The prefetch makes the movie call in the background; the test waits up to 5 s for it.
        ItemDetailsPatcher.PrefetchDetails(new[] { id });
        for (var i = 0; i < 100 && !SeerrCalls("GET", "/api/v1/movie/11036").Any(); i++) await Task.Delay(50);
        Assert.Equal("The Notebook", (await Call("GET", $"/Users/{Admin}/Items/{id}")).GetProperty("Name").GetString());
        // The page is answered from the prefetched details, so Seerr still saw one call.
        Assert.Single(SeerrCalls("GET", "/api/v1/movie/11036"));
    }

    [Fact]
    public async Task R3_RequestBranchesBehindTheGate()
    {
        await Start();
        await Licence();
        var interstellar = VirtualIdHelper.CreateVirtualId("157336");
        var inception = VirtualIdHelper.CreateVirtualId("27205");

        // Dune already at status 3: the favourite reports the request as sent, but nothing is
        // posted to Seerr.
        Tracker.MarkAsRequested(Dune, DateTime.UtcNow, 3);
        Assert.True(await Favourite("POST", Dune));
        Assert.True(Printed("message: Request — Your request was sent. [timeout 0]"));
        Assert.Empty(SeerrCalls("POST", "/api/v1/request"));

        // Requests 157336 directly on the outside server with the API key, ahead of the plugin's
        // own request.
        using (var http = new HttpClient())
        {
            http.DefaultRequestHeaders.Add("X-Api-Key", _outside.Data.Seerr.ApiKey);
            var open = await http.PostAsync(_outside.Url + "/api/v1/request", new StringContent("""{"mediaType":"movie","mediaId":157336}""", Encoding.UTF8, "application/json"));
            Assert.True(open.IsSuccessStatusCode);
        }

        Assert.True(await Favourite("POST", interstellar));
        // The plugin's request for that title then fails, and the tracker stays at 1.
        Assert.True(Printed("message: Request — Could not send your request. Please try again. [timeout 0]"));
        Assert.Equal(1, Tracker.GetStatus(interstellar));

        var kid = await _host!.Login("kid", "kid");
        Assert.True(await Favourite("POST", inception, kid, Kid));
        // A request by the kid user is recorded with Actor 1.
        Assert.Equal(1, SeerrCalls("POST", "/api/v1/request").Last().Actor);

        // With Seerr disabled, the favourite still answers true but shows the
        // contact-your-administrator message.
        Configure(c => c.Seerr.Enabled = false);
        Assert.True(await Favourite("POST", VirtualIdHelper.CreateVirtualId("949")));
        Assert.True(Printed("Requests are unavailable. Please contact your server administrator."));
    }

    [Fact]
    public async Task R7_FormatAndUnreachableTmdb()
    {
        await Start();
        await Licence();
        await SearchUntil("prophecy", Prophecy);
        var png = await Send("GET", $"/Items/{Prophecy}/Images/Primary?Format=png&MaxWidth=100");
        Assert.Equal("image/png", png.ContentType);
        // Format=png returns the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Body[..4]);
        // Prophecy is untracked, so the top-right pixel equals one from the left edge and nothing
        // is drawn over that corner.
        Assert.Equal(Pixel(png.Body, 10, 75), Pixel(png.Body, 90, 9));

        var lost = VirtualIdHelper.CreateVirtualId("1005");
        // Poster URL on an unreachable port gives 404.
        TmdbImageCache.AddItem(lost, "http://127.0.0.1:1/t/p/w342/lost.jpg");
        Assert.Equal(404, (await Send("GET", $"/Items/{lost}/Images/Primary")).Status);
    }

    [Fact]
    public void TmdbImageCache_SkipsImagesOver4MbAndEvictsTheLeastRecentlyRead()
    {
        var tag = "c" + Guid.NewGuid().ToString("N");
        // One byte over 4 MiB is not cached at all.
        TmdbImageCache.CacheImageData(tag + "big", new byte[4 * 1024 * 1024 + 1]);
        Assert.Null(TmdbImageCache.GetCachedImageData(tag + "big"));

        // Sixteen 4 MiB entries; reading entry 0 makes it most recent, so adding entry 16 evicts
        // entry 1.
        for (var i = 0; i < 16; i++) TmdbImageCache.CacheImageData(tag + i, new byte[4 * 1024 * 1024]);
        Assert.NotNull(TmdbImageCache.GetCachedImageData(tag + 0));
        TmdbImageCache.CacheImageData(tag + 16, new byte[4 * 1024 * 1024]);
        Assert.NotNull(TmdbImageCache.GetCachedImageData(tag + 0));
        Assert.Null(TmdbImageCache.GetCachedImageData(tag + 1));
    }

    [Fact]
    public void TmdbHelper_BuildsImageUrlsOnTheTmdbStandIn()
    {
        Assert.Equal(_outside.Url + "/t/p/w342/a.jpg", TmdbHelper.GetImageUrl("/a.jpg"));
        Assert.Equal(_outside.Url + "/t/p/w1280/a.jpg", TmdbHelper.GetBackdropUrl("/a.jpg"));
        Assert.Null(TmdbHelper.GetImageUrl(""));
    }

    [Fact]
    public void StatusTracker_TracksOnlyKnownStatusesAndSurvivesReopen()
    {
        using (var tracker = new SeerrStatusTracker(_logs.GetLogger("Seerr"), _dir))
        {
            // Status 1 is not counted as requested; status 4 is, and it survives a dispose and
            // reopen on the same folder.
            tracker.UpdateStatus("a", 1);
            Assert.False(tracker.IsRequested("a"));
            tracker.UpdateStatus("a", 4);
        }

        using var reopened = new SeerrStatusTracker(_logs.GetLogger("Seerr"), _dir);
        Assert.Equal(4, reopened.GetStatus("a"));
    }

    [Fact]
    public void StatusTracker_ImportsTheLegacyFileAndExpiresByStatusAndAge()
    {
        var legacy = Path.Combine(_dir, "seerr_requested.json");
        // Each status is seeded just past and just inside its age limit: 5 at 31/29 days, 6 at 8/6
        // days, 2 at 91/89 days.
        var seeded = new (string Id, int Status, int Days)[] { ("5old", 5, 31), ("5new", 5, 29), ("6old", 6, 8), ("6new", 6, 6), ("2old", 2, 91), ("2new", 2, 89) };
        File.WriteAllText(legacy, JsonSerializer.Serialize(seeded.ToDictionary(s => s.Id, s => new SeerrItemInfo { ItemId = s.Id, Status = s.Status, LastUpdated = DateTime.UtcNow.AddDays(-s.Days) })));

        using var tracker = new SeerrStatusTracker(_logs.GetLogger("Seerr"), _dir);
        // Construction imports the legacy file and deletes it.
        Assert.False(File.Exists(legacy));
        Assert.Equal(6, tracker.Count);
        // The three "old" entries are removed, leaving the three "new" ones.
        Assert.Equal(3, tracker.Cleanup());
        Assert.Equal(new[] { "2new", "5new", "6new" }, seeded.Select(s => s.Id).Where(tracker.IsRequested).Order());
    }

    [Fact]
    public void StatusTracker_WestOfUtcKeepsAFreshStatusAfterReopen()
    {
        // Sets the local time zone west of UTC; a fresh status written there must not read back as
        // hours old.
        using var zone = new TimeZoneScope("America/Los_Angeles");
        using (var tracker = new SeerrStatusTracker(_logs.GetLogger("Seerr"), _dir))
        {
            tracker.MarkAsRequested("a", DateTime.UtcNow, 5);
        }

        using var reopened = new SeerrStatusTracker(_logs.GetLogger("Seerr"), _dir);
        // With a one-hour limit, nothing is removed after reopening.
        Assert.Equal(0, reopened.Cleanup(TimeSpan.FromHours(1)));
    }

    [Fact]
    public async Task Enhancer_IconsFolderOverridesTheEmbeddedIcon()
    {
        await Start();
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "icons")).FullName;
        // A blue 64 × 64 Pending.png in the icons folder.
        Poster(64, 64, new SKColor(0, 0, 255), Path.Combine(folder, "Pending.png"));
        Configure(c => c.SeerrStyleOptions.StatusIconsPath = folder);
        Tracker.MarkAsRequested(Dune, DateTime.UtcNow, 2);
        var input = Poster(200, 300);

        await _host!.ImageEnhancers.OfType<SeerrLogoEnhancer>().Single()
            .EnhanceImageAsync(new Movie { Id = Guid.Parse(Dune) }, input, input + ".out", ImageType.Primary, 0, CancellationToken.None);
        var icon = Pixel(File.ReadAllBytes(input + ".out"), 181, 19);
        // Blue at the icon spot shows the folder's icon was used instead of the embedded one.
        Assert.True(icon.Blue > 200 && icon.Red < 60, icon.ToString());
    }

    [Fact]
    public async Task Enhancer_CacheKeyFollowsTheIconOpacityAndFolder()
    {
        await Start();
        var enhancer = _host!.ImageEnhancers.OfType<SeerrLogoEnhancer>().Single();
        var movie = new Movie { Id = Guid.Parse(Dune) };
        // The default, opacity 50 and an icons path each give a distinct key, three in all.
        var keys = new HashSet<string> { enhancer.GetConfigurationCacheKey(movie, ImageType.Primary) };
        Configure(c => c.SeerrStyleOptions.LogoOpacity = 50);
        keys.Add(enhancer.GetConfigurationCacheKey(movie, ImageType.Primary));
        Configure(c => c.SeerrStyleOptions.StatusIconsPath = _dir);
        keys.Add(enhancer.GetConfigurationCacheKey(movie, ImageType.Primary));
        Assert.Equal(3, keys.Count);
    }

    [Fact]
    public void VirtualId_RoundTripsNumericIdsOnly()
    {
        Assert.Equal(Dune, VirtualIdHelper.CreateVirtualId("1001"));
        // A numeric id round-trips to the same virtual id and back to "1001".
        Assert.True(VirtualIdHelper.TryGetRealId(Dune, out var real));
        Assert.Equal("1001", real);
        // A non-numeric id throws ArgumentException.
        Assert.Throws<ArgumentException>(() => VirtualIdHelper.CreateVirtualId("tt1001"));
    }
}
