/*
 * Runs the MidaRa plug-in inside an in-process Emby host built from a JSON library and checks the
 * LucidTop home rows: which rows appear and where, which items each user sees in them, and how the
 * recommendation, TMDB and recently-watched tasks fill the section store. Start writes the library
 * and plug-in settings once per temp directory. It can launch a local server for TMDB paths and
 * point MIDARA_TMDB_URL at it, then starts the host and waits for the first licence check before
 * accepting a ticket. Send logs each user in once and reuses the token until the next Start.
 */
using System.Text.Json;
using EmbyHost;
using MidaRa.Helpers;
using MidaRa.Models;
using MidaRa.Services.License;
using MidaRa.Services.Recommendations;
using MidaRa.Services.VirtualSections;
using MidaRa.Tasks;
using OutsideServers;
using Xunit;

namespace MidaRa.Tests;

/// <summary>
/// The tests read Plugin.Instance and set the MIDARA_TMDB_URL environment variable, both
/// process-wide, so this collection does not run in parallel with others.
/// </summary>
[CollectionDefinition(nameof(LucidTopTests), DisableParallelization = true)]
public class LucidTopCollection { }

/// <summary>LucidTop home rows, their items, the tasks that fill them and the TMDB calls, through the host stand-in.</summary>
[Collection(nameof(LucidTopTests))]
public class LucidTopTests : IDisposable
{
    /// <summary>
    /// Carol's folder list names only this library, so she sees the movies but not the TV library.
    /// </summary>
    private const string MoviesLib = "0b1f6a7e6c2d4a4fa3c1d2e3f4a5b6c7";
    /// <summary>
    /// These are G of 902–905, the internal ids of the users created in Library, so each string
    /// equals that user's Id.
    /// </summary>
    private static readonly string Alice = G(902), Bob = G(903), Carol = G(904), Dave = G(905);
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory and therefore a
    /// fresh library, settings file and section store; Dispose deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("midara-top-").FullName;
    /// <summary>
    /// Keyed by user name; Start clears it because a restarted host issues new sessions.
    /// </summary>
    private readonly Dictionary<string, string> _tokens = new();
    private OutsideServer? _outside;
    /// <summary>
    /// Assigned by Start; Dispose uses ?. because a test can fail before the host is up.
    /// </summary>
    private Host _host = null!;

    /// <summary>
    /// The number fills the last group, zero-padded to 12 digits, e.g. G(902) gives
    /// "00000000-0000-4000-8000-000000000902".
    /// </summary>
    private static string G(long id) => $"00000000-0000-4000-8000-{id:D12}";

    /// <summary>
    /// The host is stopped before the directory is deleted, and the environment variable is cleared
    /// so a later test does not reach this test's closed TMDB server.
    /// </summary>
    public void Dispose()
    {
        _host?.Stop();
        _outside?.Dispose();
        Environment.SetEnvironmentVariable("MIDARA_TMDB_URL", null);
        Directory.Delete(_dir, true);
    }

    // ---- host with a small library: alice watched two sci-fi movies and one Dark episode; bob a romance ----

    private static object Item(string type, long id, long parent, string name, string? tmdb = null, params string[] genres)
    {
        // The path puts each item under a library location: movies under /m (Movies), everything
        // else under /t (TV). Seasons and episodes always sit below series 20's path, whatever
        // their parent argument.
        var path = type switch { "Movie" => $"/m/{id}", "Series" => $"/t/{id}", "Season" => $"/t/20/{id}", _ => $"/t/20/21/{id}" };
        // Every item shares rating, runtime and dates, so ordering differences in the tests come
        // from genres, play data and stored lists, unless a test edits the live item. Seasons and
        // episodes always get SeriesId 20.
        return new
        {
            Type = type, Id = G(id), InternalId = id, ParentId = parent, SeriesId = type is "Season" or "Episode" ? 20 : 0, Name = name, Path = path,
            ProviderIds = tmdb == null ? new Dictionary<string, string>() : new() { ["Tmdb"] = tmdb }, Genres = genres, IndexNumber = 1,
            CommunityRating = 7.5, OfficialRating = "PG-13", RunTimeTicks = 72_000_000_000L,
            PremiereDate = "2020-01-01T00:00:00Z", DateCreated = "2024-01-01T00:00:00Z",
        };
    }

    /// <summary>
    /// The password equals the name, so Send can log in with (name, name). folders null enables all
    /// folders; an empty array, as for dave, enables none.
    /// </summary>
    private static object User(long id, string name, bool admin = false, string[]? folders = null) => new
    {
        Id = G(id), InternalId = id, Name = name, Password = name,
        Policy = new { IsAdministrator = admin, EnableAllFolders = folders == null, EnabledFolders = folders ?? [], EnableMediaPlayback = true },
        Configuration = new { LatestItemsExcludes = Array.Empty<string>(), MyMediaExcludes = Array.Empty<string>() },
    };

    /// <summary>
    /// An unplayed entry has play count 0 and a 30,000,000,000-tick position (3,000 s), so it
    /// counts as started but not finished; bob's Toy Story is the only such entry.
    /// </summary>
    private static object Play(string user, long item, string date, bool played = true) =>
        new { UserId = user, ItemId = item, Played = played, PlayCount = played ? 1 : 0, PlaybackPositionTicks = played ? 0 : 30_000_000_000L, LastPlayedDate = date };

    /// <summary>
    /// Decoy (16) and Game of Thrones (23) share TMDB id 1399, and Heat is tagged Science Fiction.
    /// Alice played Matrix, Inception and the Dark episode Secrets. Bob played The Notebook and,
    /// earlier, The Matrix, and started Toy Story.
    /// </summary>
    private static readonly object Library = new
    {
        Libraries = new[] { new { Id = MoviesLib, InternalId = 2, Name = "Movies", Locations = new[] { "/m" } }, new { Id = "1c2e7b8f7d3e5b5ab4d2e3f4a5b6c7d8", InternalId = 3, Name = "TV", Locations = new[] { "/t" } } },
        Users = new[] { User(901, "admin", admin: true), User(902, "alice"), User(903, "bob"), User(904, "carol", folders: [MoviesLib]), User(905, "dave", folders: []) },
        Items = new[]
        {
            Item("Movie", 10, 2, "The Matrix", "603", "Science Fiction"), Item("Movie", 11, 2, "Inception", "27205", "Science Fiction"),
            Item("Movie", 12, 2, "Interstellar", "157336", "Science Fiction"), Item("Movie", 13, 2, "Dune", "1001", "Science Fiction"),
            Item("Movie", 14, 2, "The Notebook", "11036", "Romance"), Item("Movie", 15, 2, "Toy Story", "862", "Family"),
            Item("Movie", 16, 2, "Decoy", "1399", "Science Fiction"), Item("Movie", 17, 2, "Heat", "949", "Science Fiction"),
            Item("Series", 20, 3, "Dark", "70523", "Drama", "Science Fiction"), Item("Season", 21, 20, "Season 1"), Item("Episode", 22, 21, "Secrets"),
            Item("Series", 23, 3, "Game of Thrones", "1399", "Drama"),
        },
        UserData = new[]
        {
            Play(Alice, 10, "2025-05-01T20:00:00Z"), Play(Alice, 11, "2025-05-02T20:00:00Z"), Play(Alice, 22, "2025-05-09T20:00:00Z"),
            Play(Bob, 14, "2025-05-10T20:00:00Z"), Play(Bob, 10, "2025-04-01T20:00:00Z"), Play(Bob, 15, "2025-05-08T20:00:00Z", played: false),
        },
    };

    /// <summary>Starts the host with LucidTop switched on; <paramref name="ticket"/> null leaves the licence refused.</summary>
    private void Start(LicenseTicket? ticket, bool tmdb = false)
    {
        // The run directory and library file live under _dir, so a second Start in the same test
        // restarts on the data the plug-in already stored.
        var run = Path.Combine(_dir, "run");
        var library = Path.Combine(_dir, "library.json");
        // The library and settings are written only on the first Start. Restart tests therefore
        // keep the section store, and settings changed at runtime are not reset.
        if (!File.Exists(library))
        {
            File.WriteAllText(library, JsonSerializer.Serialize(Library));
            Directory.CreateDirectory(Path.Combine(run, "plugins", "configurations"));
            File.WriteAllText(Path.Combine(run, "plugins", "configurations", "MidaRa.json"), """{"General":{"EnableLucidTop":true}}""");
        }

        // The TMDB server is started at most once per test, so its Log counts requests across
        // restarts.
        if (tmdb && _outside == null)
        {
            _outside = OutsideServer.Start(0);
            _outside.Quiet = true;
            Environment.SetEnvironmentVariable("MIDARA_TMDB_URL", _outside.Url);
        }

        _host = Host.Start(-1, run, library);
        _tokens.Clear();
        var license = Plugin.Instance!.LicenseManager!;
        // Waits up to 5 s for the startup licence check to leave an error message (no ticket is
        // held yet), so the ticket is accepted only after that check.
        SpinWait.SpinUntil(() => license.LastErrorMessage != null, 5000);
        if (ticket != null)
        {
            license.Accept(ticket);
        }

        if (tmdb)
        {
            // The key is taken from the server's data so the plug-in's TMDB requests are answered.
            // It goes through the options store, like a settings change.
            var general = Plugin.Instance.GetGeneralOptions();
            general.TmdbApiKey = _outside!.Data.Tmdb.ApiKey;
            Plugin.Instance.GetOptionsStore().SetGeneralOptions(general);
        }
    }

    /// <summary>
    /// The defaults are unlimited rows and recommendations allowed, valid for one hour. A smaller
    /// rows value or reco false narrows the rights, as the insert-position test does with one row
    /// and no recommendations.
    /// </summary>
    private static LicenseTicket Ticket(int rows = LicenseLimits.Unlimited, bool reco = true) => new()
    {
        Tier = "Standard", Limits = new LicenseLimits { LucidTopRows = rows, LucidTopReco = reco },
        IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), Version = 1,
    };

    private static VirtualSectionDataStore Store => Plugin.Instance!.VirtualSectionDataStore!;

    /// <summary>
    /// Row hands back the entries of this list. Tests change Enabled, MaxItems, InsertPosition and
    /// MediaTypeFilter on them without saving, and rely on later requests and tasks seeing those
    /// edits.
    /// </summary>
    private static List<MidaRa.Configuration.Options.VirtualSectionConfig> Sections => Plugin.Instance!.GetOptionsStore().GetHomeSectionsOptions().Sections;

    /// <summary>
    /// First throws when no section of that type is configured.
    /// </summary>
    private static MidaRa.Configuration.Options.VirtualSectionConfig Row(VirtualSectionType type) => Sections.First(s => s.Type == type);

    /// <summary>
    /// Every call must answer 200; the reply text is the assert message, so a failure shows the
    /// body.
    /// </summary>
    private async Task<JsonElement> Send(string user, string path, string verb = "GET")
    {
        if (!_tokens.TryGetValue(user, out var token))
        {
            _tokens[user] = token = await _host.Login(user, user);
        }

        var reply = await _host.Send(verb, path, token);
        Assert.True(reply.Status == 200, reply.ToString());
        return reply.Json;
    }

    /// <summary>
    /// Starts a scheduled task by key as admin and requires the status Completed. The
    /// licence-refused test shows that tasks which skip their work still report Completed.
    /// </summary>
    private async Task RunTask(string key) =>
        Assert.Equal("Completed", (await Send("admin", "/ScheduledTasks/Running/" + key, "POST")).GetProperty("Status").GetString());

    /// <summary>
    /// The section id comes from SectionIdHelper for the type and the given user id. For
    /// TmdbPopular this is "midara_TmdbPopular_" plus the id without dashes. query is appended as
    /// is, so it must begin with "?".
    /// </summary>
    private async Task<string[]> RowItems(string user, string userId, VirtualSectionType type, string query = "")
    {
        var id = SectionIdHelper.GenerateSectionId(type, userId);
        var reply = await Send(user, $"/Users/{userId}/Sections/{id}/Items{query}");
        return reply.GetProperty("Items").EnumerateArray().Select(i => i.GetProperty("Name").GetString()!).ToArray();
    }

    private async Task<string[]> HomeRows(string user, string userId) =>
        (await Send(user, $"/Users/{userId}/HomeSections")).EnumerateArray().Select(s => s.GetProperty("Name").GetString()!).ToArray();

    // ---- one test per job ----

    [Fact]
    public async Task HomeSections_AddRowsThatHaveDataAfterTheHostRows()
    {
        Start(Ticket());
        // Only popularMovies has data, yet Top Picks for You is listed too; the other TMDB rows
        // stay hidden.
        Store.SetSectionData("popularMovies", [10]);

        var sections = (await Send("alice", $"/Users/{Alice}/HomeSections")).EnumerateArray().ToList();

        Assert.Equal(["Latest Media", "Continue Watching", "Top Picks for You", "Popular Movies"], sections.Select(s => s.GetProperty("Name").GetString()));
        var popular = sections[3];
        Assert.Equal("items", popular.GetProperty("SectionType").GetString());
        // LucidTop section ids join the prefix, the row type and the user id with its dashes
        // removed.
        Assert.Equal("midara_TmdbPopular_" + Alice.Replace("-", ""), popular.GetProperty("Id").GetString());
        Assert.Equal(["Movie", "Series"], popular.GetProperty("ItemTypes").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal("midara_UserRecommendation_" + Alice.Replace("-", ""), sections[2].GetProperty("Id").GetString());
    }

    [Fact]
    public async Task SectionItems_StoredOrderLimitedToVisibleLibrariesAndPagedWithinMaxItems()
    {
        Start(Ticket());
        // 99 matches no item and is dropped. The rest keep the stored order: alice sees all five
        // titles, while carol, limited to Movies, loses Game of Thrones and Dark.
        Store.SetSectionData("trendingAllWeekly", [23, 13, 20, 99, 12, 10]);

        Assert.Equal(["Game of Thrones", "Dune", "Dark", "Interstellar", "The Matrix"], await RowItems("alice", Alice, VirtualSectionType.TmdbTrendingAllWeekly));
        Assert.Equal(["Dune", "Interstellar", "The Matrix"], await RowItems("carol", Carol, VirtualSectionType.TmdbTrendingAllWeekly));

        // With MaxItems 4 the row is the first four visible items: Game of Thrones, Dune, Dark,
        // Interstellar. TotalRecordCount is 4, StartIndex 1 with Limit 2 yields Dune and Dark, and
        // StartIndex 3 with Limit 5 yields only Interstellar.
        Row(VirtualSectionType.TmdbTrendingAllWeekly).MaxItems = 4;
        var id = SectionIdHelper.GenerateSectionId(VirtualSectionType.TmdbTrendingAllWeekly, Alice);
        var page = await Send("alice", $"/Users/{Alice}/Sections/{id}/Items?StartIndex=1&Limit=2");
        Assert.Equal(["Dune", "Dark"], page.GetProperty("Items").EnumerateArray().Select(i => i.GetProperty("Name").GetString()));
        Assert.Equal(4, page.GetProperty("TotalRecordCount").GetInt32());
        Assert.Equal(["Interstellar"], await RowItems("alice", Alice, VirtualSectionType.TmdbTrendingAllWeekly, "?StartIndex=3&Limit=5"));
    }

    [Fact]
    public async Task Recommendations_FavourTheWatchedGenreLeaveOutStartedTitlesAndStayPrivate()
    {
        Start(Ticket());
        // Alice's watched titles are excluded from her recommendations: both sci-fi movies and the
        // series of her watched episode. The unwatched sci-fi movies Dune and Interstellar fill
        // her first two places in either order. Bob loses his two played titles and his started
        // Toy Story. Carol has no plays, so her log line reports cold-start mode.
        await RunTask(LucidTag.TaskKeyRecommendation);

        var alice = await RowItems("alice", Alice, VirtualSectionType.UserRecommendation);
        var bob = await RowItems("bob", Bob, VirtualSectionType.UserRecommendation);
        Assert.Equal(["Dune", "Interstellar"], alice.Take(2).Order());
        Assert.DoesNotContain("The Matrix", alice);
        Assert.DoesNotContain("Inception", alice);
        Assert.DoesNotContain("Dark", alice);
        Assert.DoesNotContain("The Notebook", bob);
        Assert.DoesNotContain("Toy Story", bob);
        Assert.DoesNotContain("The Matrix", bob);
        Assert.NotEqual(alice, bob);
        Assert.NotNull(Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Alice));
        Assert.Contains(_host.Output, l => l.Contains("Recommendations for carol") && l.Contains("mode cold-start"));

        // Bob asking for alice's section gets nothing, so a row is served only to its own user.
        Assert.Empty(await RowItems("bob", Alice, VirtualSectionType.UserRecommendation));
        Assert.Equal(alice, await RowItems("alice", Guid.Parse(Alice).ToString("D"), VirtualSectionType.UserRecommendation));

        // Setting a 1-tick position on alice's top title removes it at the next request, without
        // rerunning the task.
        var user = _host.Users.GetUserById(Guid.Parse(Alice));
        _host.UserData.Update(user, _host.Library.GetItemById(alice[0] == "Dune" ? 13 : 12), d => d.PlaybackPositionTicks = 1);
        Assert.Equal(alice.Skip(1), await RowItems("alice", Alice, VirtualSectionType.UserRecommendation));
    }

    [Fact]
    public async Task TmdbTask_FillsRowsInStandInOrderOncePerTtl()
    {
        Start(Ticket(), tmdb: true);
        // Popular TV is off by default here; enabling it makes the task also request
        // /3/tv/popular.
        Row(VirtualSectionType.TmdbPopularTv).Enabled = true;

        await RunTask("LucidTopTmdbSections");

        // The row lists local items in the order the TMDB server returned their ids; only titles
        // present in the library appear.
        Assert.Equal(["Dune", "Interstellar", "Inception", "The Matrix", "Toy Story", "Heat", "The Notebook"], await RowItems("alice", Alice, VirtualSectionType.TmdbPopular));
        Assert.Equal([23L, 20L], Store.GetTmdbSection(VirtualSectionType.TmdbPopularTv));
        Assert.Equal([13L, 10L, 11L, 23L, 12L, 20L, 15L, 17L, 14L], Store.GetTmdbSection(VirtualSectionType.TmdbTrendingAllWeekly));
        Assert.Single(_outside!.Log, e => e.Path == "/3/movie/popular");

        // A second run within the rows' TTL sends no new request for either list, so each path
        // appears once in the log.
        await RunTask("LucidTopTmdbSections");
        Assert.Single(_outside.Log, e => e.Path == "/3/movie/popular");
        Assert.Single(_outside.Log, e => e.Path == "/3/tv/popular");
    }

    [Fact]
    public async Task RecentlyWatched_RanksByLatestPlayAcrossUsersAndCutsAtMaxItems()
    {
        Start(Ticket());
        // Ranking is by each title's latest play over all users. Notebook (05-10), Secrets
        // (05-09), Inception (05-02), then Matrix, whose latest play is alice's 05-01. Bob's
        // unplayed Toy Story (05-08) is left out.
        Row(VirtualSectionType.UsersRecentlyWatched).Enabled = true;

        await RunTask(Lang.UsersRecentlyWatched_TaskKey);
        Assert.Equal(["The Notebook", "Secrets", "Inception", "The Matrix"], await RowItems("alice", Alice, VirtualSectionType.UsersRecentlyWatched));

        // With MaxItems 2 the stored list is cut to the first two ids, 14 and 22.
        Row(VirtualSectionType.UsersRecentlyWatched).MaxItems = 2;
        await RunTask(Lang.UsersRecentlyWatched_TaskKey);
        Assert.Equal([14L, 22L], Store.GetTmdbSection(VirtualSectionType.UsersRecentlyWatched));
    }

    [Fact]
    public async Task Restart_ServesTheListsStoredBefore()
    {
        Start(Ticket());
        var refreshed = new DateTime(2025, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        // Stores a list together with a refresh time and a shown-days map (item 12 shown 3 days);
        // all three must come back after the restart.
        Store.SetSectionData("popularMovies", [12, 10], refreshed, new Dictionary<long, int> { [12] = 3 });
        Assert.True(File.Exists(Path.Combine(_host.Paths.DataPath, "MidaRa", "virtual_sections.db")));
        _host.Stop();

        Start(Ticket());
        Assert.Equal(["Interstellar", "The Matrix"], await RowItems("alice", Alice, VirtualSectionType.TmdbPopular));
        Assert.Equal(3, Store.GetShownDays("popularMovies")![12]);
        Assert.Equal(refreshed, Store.GetLastRefreshUtc()["popularMovies"].ToUniversalTime());
        // The None type has no stored list and throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Store.GetTmdbSection(VirtualSectionType.None));
    }

    [Fact]
    public async Task Start_MovesTheSectionsFileOfAnEarlierVersionIntoTheStore()
    {
        var legacy = Path.Combine(_dir, "run", "data", "MidaRa", "virtual_sections.json");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        // A JSON sections file at the older path is read at start, its list served, and the file
        // removed.
        File.WriteAllText(legacy, """{"Sections":{"popularMovies":{"ItemIds":[12,10]}}}""");
        Start(Ticket());
        Assert.Equal(["Interstellar", "The Matrix"], await RowItems("alice", Alice, VirtualSectionType.TmdbPopular));
        Assert.False(File.Exists(legacy));
    }

    [Fact]
    public async Task Restart_WestOfUtcKeepsARowFetchedWithinItsTtl()
    {
        // The test time zone is west of UTC. Two runs with a restart between them must request the
        // daily trending list only once, so the stored refresh time keeps its meaning across the
        // restart.
        using var zone = new TimeZoneScope("America/Los_Angeles");
        for (var run = 0; run < 2; run++)
        {
            if (run > 0) _host.Stop();
            Start(Ticket(), tmdb: true);
            Row(VirtualSectionType.TmdbTrendingDaily).Enabled = true;
            await RunTask("LucidTopTmdbSections");
        }

        Assert.Single(_outside!.Log, e => e.Path == "/3/trending/movie/day");
    }

    [Fact]
    public async Task Store_ClearAllAlsoForgetsShownDays()
    {
        Start(Ticket());
        Store.SetSectionData("popularMovies", [12], DateTime.UtcNow, new Dictionary<long, int> { [12] = 3 });
        // ClearAll drops the shown-days maps as well as the item lists.
        Store.ClearAll();
        Assert.Null(Store.GetShownDays("popularMovies"));
    }

    [Fact]
    public async Task TestTmdbKey_AnswersFromTheStandIn()
    {
        // No licence is accepted, yet the key test still answers: it succeeds with the server's
        // key and fails with "wrong".
        Start(null, tmdb: true);
        var ok = await Send("admin", "/MidaRa/TestTmdbKey", "POST");
        Assert.True(ok.GetProperty("Success").GetBoolean());
        Assert.Equal("TMDb connection OK.", ok.GetProperty("Message").GetString());

        var general = Plugin.Instance!.GetGeneralOptions();
        general.TmdbApiKey = "wrong";
        Plugin.Instance.GetOptionsStore().SetGeneralOptions(general);
        var bad = await Send("admin", "/MidaRa/TestTmdbKey", "POST");
        Assert.False(bad.GetProperty("Success").GetBoolean());
        Assert.Equal("Invalid TMDb API key.", bad.GetProperty("Message").GetString());
    }

    [Fact]
    public async Task LicenceRefused_TasksStoreNothingAndRowsStayTheHosts()
    {
        // With the licence refused every task completes but stores nothing and makes no TMDB
        // request; the recommendation task logs the skip.
        Start(null, tmdb: true);
        Row(VirtualSectionType.UsersRecentlyWatched).Enabled = true;

        await RunTask(LucidTag.TaskKeyRecommendation);
        await RunTask("LucidTopTmdbSections");
        await RunTask(Lang.UsersRecentlyWatched_TaskKey);

        Assert.Empty(Store.GetLastRefreshUtc());
        Assert.Null(Store.GetSectionData("recentlyWatched"));
        Assert.Null(Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Alice));
        Assert.Empty(_outside!.Log);
        Assert.Contains(_host.Output, l => l.Contains(Localization.RecoSkippedLicense));

        // Even with stored data, only the host rows are listed and the row's items endpoint
        // returns nothing.
        Store.SetSectionData("popularMovies", [10]);
        Assert.Equal(["Latest Media", "Continue Watching"], await HomeRows("alice", Alice));
        Assert.Empty(await RowItems("alice", Alice, VirtualSectionType.TmdbPopular));
    }

    // ---- rules ----

    [Fact]
    public async Task HomeSections_InsertPositionsLicenceRightsAndLibraryAccess()
    {
        Start(Ticket());
        Store.SetSectionData("popularMovies", [10]);
        Store.SetSectionData("trendingAllWeekly", [10]);
        // Top Picks at position 0 comes first and Popular at 1 lands after Latest Media. Trending,
        // left at its default, ends up last.
        Row(VirtualSectionType.UserRecommendation).InsertPosition = 0;
        Row(VirtualSectionType.TmdbPopular).InsertPosition = 1;

        Assert.Equal(["Top Picks for You", "Latest Media", "Popular Movies", "Continue Watching", "Trending This Week"], await HomeRows("alice", Alice));
        // Dave has no enabled library and gets only the host rows.
        Assert.Equal(["Latest Media", "Continue Watching"], await HomeRows("dave", Dave));

        // One row and no recommendations leave only Trending This Week; Popular Movies disappears
        // from the home list and its items endpoint returns nothing, although it has data.
        Plugin.Instance!.LicenseManager!.Accept(Ticket(rows: 1, reco: false));
        Assert.Equal(["Latest Media", "Continue Watching", "Trending This Week"], await HomeRows("alice", Alice));
        Assert.Empty(await RowItems("alice", Alice, VirtualSectionType.TmdbPopular));
    }

    [Fact]
    public async Task HomeSections_WithoutUserIdTakeTheCallersSession()
    {
        Start(Ticket());
        Store.SetSectionData("popularMovies", [10]);
        // Only a token header is set, so ContentService must resolve the user from the session.
        var request = new HostRequest();
        request.Headers["X-Emby-Token"] = await _host.Login("alice", "alice");

        var sections = (MediaBrowser.Model.Entities.ContentSection[])new Emby.Api.UserLibrary.ContentService(_host) { Request = request }
            .Get(new Emby.Api.UserLibrary.GetHomeSections());

        Assert.Equal("midara_TmdbPopular_" + Alice.Replace("-", ""), sections.Last().Id);
    }

    [Fact]
    public async Task SectionItems_MediaFilterKeepsOnlyItsType()
    {
        Start(Ticket());
        // The popularMovies row keeps only movies by default, so [23, 13, 20] gives Dune. The
        // trending row with a Series filter gives Game of Thrones and Dark.
        Store.SetSectionData("popularMovies", [23, 13, 20]);
        Store.SetSectionData("trendingAllWeekly", [23, 13, 20]);
        Row(VirtualSectionType.TmdbTrendingAllWeekly).MediaTypeFilter = TmdbMediaTypeFilter.Series;

        Assert.Equal(["Dune"], await RowItems("alice", Alice, VirtualSectionType.TmdbPopular));
        Assert.Equal(["Game of Thrones", "Dark"], await RowItems("alice", Alice, VirtualSectionType.TmdbTrendingAllWeekly));

        // The Series filter also keeps episodes: of [14, 22, 11] only the episode Secrets remains.
        Store.SetSectionData("recentlyWatched", [14, 22, 11]);
        Row(VirtualSectionType.UsersRecentlyWatched).Enabled = true;
        Row(VirtualSectionType.UsersRecentlyWatched).MediaTypeFilter = TmdbMediaTypeFilter.Series;
        Assert.Equal(["Secrets"], await RowItems("alice", Alice, VirtualSectionType.UsersRecentlyWatched));
    }

    [Fact]
    public async Task SectionItems_ForeignIdGetsTheHostAnswer()
    {
        Start(Ticket());
        // "latest" is not a LucidTop id, so the host answers the request itself.
        var latest = await Send("alice", $"/Users/{Alice}/Sections/latest/Items");
        Assert.Equal(10, latest.GetProperty("TotalRecordCount").GetInt32());
    }

    [Fact]
    public void Impressions_AdvanceDropCooldownAndRestartAfterIt()
    {
        // Positive counts rise by one and negative ones move one toward zero; an entry that
        // reaches zero is dropped, e.g. 1:-1 goes away, 2:3 becomes 4 and 3:-5 becomes -4.
        Assert.Equal(new Dictionary<long, int> { [2] = 4, [3] = -4 }, RecommendationEngine.AdvanceImpressionDay(new Dictionary<long, int> { [1] = -1, [2] = 3, [3] = -5 }));

        // With ids 1 and 3 shown, 1 keeps its count 2. Id 2, not shown, goes from 6 to -10. Id 3,
        // shown while at -3, gets a value from 6 to 10.
        var next = RecommendationEngine.NextImpressionMap(new Dictionary<long, int> { [1] = 2, [2] = 6, [3] = -3 }, [1, 3]);
        Assert.Equal(2, next[1]);
        Assert.Equal(-10, next[2]);
        Assert.InRange(next[3], 6, 10);
    }

    [Fact]
    public async Task Recommendations_TitleShownPastItsGraceRanksBelowAnEqualFreshOne()
    {
        Start(Ticket());
        await RunTask(LucidTag.TaskKeyRecommendation);
        var key = LucidTag.SectionKeyPrefixRecommendation + Alice;
        var first = Store.GetSectionData(key)!.Take(2).ToList();
        Assert.Equal([12L, 13L], first);

        // Title 12 is marked as shown 30 days and 13 as fresh. After the next run 13 leads and 12
        // falls below Decoy (16).
        Store.SetSectionData(key, first, DateTime.UtcNow, new Dictionary<long, int> { [12] = 30, [13] = 0 });
        await RunTask(LucidTag.TaskKeyRecommendation);
        var next = Store.GetSectionData(key)!;
        Assert.Equal(13L, next[0]);
        Assert.True(next.IndexOf(12) > next.IndexOf(16), string.Join(",", next));
    }

    [Fact]
    public async Task Recommendations_SkipDisabledUsersAndUsersWithoutPlayback()
    {
        Start(Ticket());
        // A disabled user and one without media playback get no recommendation list at all.
        _host.Users.GetUserById(Guid.Parse(Bob)).Policy.IsDisabled = true;
        _host.Users.GetUserById(Guid.Parse(Carol)).Policy.EnableMediaPlayback = false;

        await RunTask(LucidTag.TaskKeyRecommendation);

        Assert.NotNull(Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Alice));
        Assert.Null(Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Bob));
        Assert.Null(Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Carol));
    }

    [Fact]
    public async Task Recommendations_TitleTmdbRecommendsForTheTopMovieMovesUp()
    {
        Start(Ticket());
        await RunTask(LucidTag.TaskKeyRecommendation);
        var plain = Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Bob)!;
        // The restart keeps the section store and adds the TMDB server. Without TMDB Heat (17)
        // ranks below Decoy (16) for bob; with TMDB it ranks above.
        _host.Stop();

        Start(Ticket(), tmdb: true);
        await RunTask(LucidTag.TaskKeyRecommendation);
        var withTmdb = Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Bob)!;

        Assert.True(plain.IndexOf(17) > plain.IndexOf(16) && withTmdb.IndexOf(17) < withTmdb.IndexOf(16), $"{string.Join(",", plain)} -> {string.Join(",", withTmdb)}");
    }

    [Fact]
    public async Task Recommendations_TasteOutweighsReleaseRecencyAndTheTmdbBonus()
    {
        Start(Ticket(), tmdb: true);
        // The Notebook becomes a 30-day-old release and Decoy gains Romance. Alice's top stays a
        // sci-fi title (12 or 13), while bob's top becomes Decoy.
        _host.Library.GetItemById(14).PremiereDate = DateTimeOffset.UtcNow.AddDays(-30);
        _host.Library.GetItemById(16).Genres = ["Science Fiction", "Romance"];
        await RunTask(LucidTag.TaskKeyRecommendation);

        Assert.Contains(Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Alice)![0], new long[] { 12, 13 });
        Assert.Equal(16L, Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Bob)![0]);
    }

    [Fact]
    public async Task Recommendations_GenreQuotaIgnoresTheCaseOfTheGenre()
    {
        Start(Ticket());
        foreach (var id in new long[] { 12, 13, 16, 17 })
        {
            // Every unwatched sci-fi movie now has the genre in lower case. With MaxItems 3 the
            // first three are 12, 13 and 16.
            _host.Library.GetItemById(id).Genres = ["science fiction"];
        }
        Row(VirtualSectionType.UserRecommendation).MaxItems = 3;
        await RunTask(LucidTag.TaskKeyRecommendation);

        Assert.Equal([12L, 13L, 16L], Store.GetSectionData(LucidTag.SectionKeyPrefixRecommendation + Alice)!.Take(3));
    }
}
