/*
 * Exercises LucidSearch in the in-process host. Covered are index builds by the scheduled task,
 * searches through the patched /Users/{id}/Items endpoint, index updates after library refreshes
 * and restarts, TMDB title translations and the Seerr requestable merge. Alongside these run the
 * engine, metadata cache and operation gates on their own. The constructor fills _items,
 * WriteLibrary serialises them with an admin and a kid limited to Movies, and Start boots the
 * host. Tests change the library by editing _items, rewriting the file and posting
 * /Library/Refresh, then use Until to wait for background indexing.
 */
using System.Text.Json;
using EmbyHost;
using MidaRa.Configuration;
using MidaRa.Configuration.Options;
using MidaRa.Indexing;
using MidaRa.Indexing.Models;
using MidaRa.Search;
using MidaRa.Services.License;
using OutsideServers;
using Xunit;

namespace MidaRa.Tests;

/// <summary>LucidSearch: index, engine, the patched items endpoint, live updates and TMDB titles (search area).</summary>
public class SearchTests : IDisposable
{
    /// <summary>
    /// Ticket derives its KeyId from this key, and Start stores the same key in the settings.
    /// </summary>
    private const string LicenceKey = "MIDARA-SEARCH-TEST";
    /// <summary>
    /// The kid's folder list names only MoviesLib; TvLib serves as a ParentId scope in the endpoint
    /// test.
    /// </summary>
    private const string MoviesLib = "0b1f6a7e6c2d4a4fa3c1d2e3f4a5b6c7", TvLib = "1c2e7b8f7d3e5b5ab4d2e3f4a5b6c7d8";
    private readonly string _dir = Directory.CreateTempSubdirectory("midara-search-").FullName;
    private readonly Guid _adminId = Guid.NewGuid(), _kidId = Guid.NewGuid(); // fresh ids keep the static search caches apart per test
    /// <summary>
    /// Keyed by internal number, so items are written in ascending order, and Movie or Add with an
    /// existing number replaces that item.
    /// </summary>
    private readonly SortedDictionary<int, object> _items = new();
    private Host? _host;
    private OutsideServer? _outside;
    /// <summary>
    /// Session tokens from the latest Start, used by Search and RunTask.
    /// </summary>
    private string _admin = "", _kid = "";

    /// <summary>
    /// The library holds five movies, Breaking Bad with one season and two episodes (the second
    /// virtual), Itsy Spider and Game of Thrones. Heat, The Matrix and Game of Thrones carry TMDB
    /// ids.
    /// </summary>
    public SearchTests()
    {
        Movie(100, "Amélie");
        Movie(101, "Spider-Man");
        Movie(102, "Spider");
        Movie(103, "Heat", "949");
        Movie(104, "The Matrix", "603", premiereDaysAgo: 5);
        Add("Series", 200, 3, "Breaking Bad", "/media/tv/Breaking Bad");
        Add("Season", 201, 200, "Season 1", "/media/tv/Breaking Bad/Season 1");
        Add("Episode", 202, 201, "Pilot", "/media/tv/Breaking Bad/Season 1/S01E01.mkv");
        Add("Episode", 203, 201, "Lost Pilot", "/media/tv/Breaking Bad/Season 1/S01E02.mkv", isVirtual: true);
        Add("Series", 210, 3, "Itsy Spider", "/media/tv/Itsy Spider");
        Add("Series", 220, 3, "Game of Thrones", "/media/tv/Game of Thrones", "1399", premiereDaysAgo: 3 * 365);
    }

    public void Dispose()
    {
        _host?.Stop();
        _outside?.Dispose();
        Environment.SetEnvironmentVariable("MIDARA_TMDB_URL", null);
        // A failed delete is ignored, so cleanup cannot fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static string Id(int n) => $"a1b2c3d4-0000-4000-8000-{n:D12}";

    /// <summary>
    /// premiereDaysAgo is counted from the current time, so item ages stay the same whenever the
    /// test runs; null leaves no premiere date.
    /// </summary>
    private void Add(string type, int n, long parent, string name, string path, string? tmdb = null, int? premiereDaysAgo = null, bool isVirtual = false) =>
        _items[n] = new
        {
            Type = type, Id = Id(n), InternalId = n, ParentId = parent, Name = name, Path = path, IsVirtualItem = isVirtual,
            ProviderIds = tmdb == null ? new Dictionary<string, string>() : new Dictionary<string, string> { ["Tmdb"] = tmdb },
            PremiereDate = premiereDaysAgo is { } d ? DateTimeOffset.UtcNow.AddDays(-d) : (DateTimeOffset?)null,
        };

    /// <summary>
    /// The file sits under /media/movies, so the movie belongs to the Movies library (ParentId 2).
    /// </summary>
    private void Movie(int n, string name, string? tmdb = null, int? premiereDaysAgo = null) =>
        Add("Movie", n, 2, name, $"/media/movies/{name}/{name}.mkv", tmdb, premiereDaysAgo);

    private string LibraryFile => Path.Combine(_dir, "library.json");
    private string IndexFile => Path.Combine(_dir, "data", "MidaRa", "index", "metadata.bin");
    private Plugin Plugin => (Plugin)_host!.Plugin;
    private string Output => string.Join("\n", _host!.Output);

    private void WriteLibrary()
    {
        // Ids are written in "N" form without dashes; Search formats user ids the same way.
        object User(Guid id, int internalId, string name, object policy) => new
        {
            Id = id.ToString("N"), InternalId = internalId, Name = name, Password = name, Policy = policy,
            Configuration = new { LatestItemsExcludes = Array.Empty<string>(), MyMediaExcludes = Array.Empty<string>() },
        };
        File.WriteAllText(LibraryFile, JsonSerializer.Serialize(new
        {
            Libraries = new[]
            {
                new { Id = MoviesLib, InternalId = 2, Name = "Movies", Locations = new[] { "/media/movies" } },
                new { Id = TvLib, InternalId = 3, Name = "TV", Locations = new[] { "/media/tv" } },
            },
            Users = new[]
            {
                User(_adminId, 1, "admin", new { IsAdministrator = true, EnableAllFolders = true }),
                User(_kidId, 4, "kid", new { EnableAllFolders = false, EnabledFolders = new[] { MoviesLib } }),
            },
            Items = _items.Values,
        }));
    }

    /// <summary>
    /// A negative expiresIn yields an already expired ticket; the Seerr test uses -60.
    /// </summary>
    private static LicenseTicket Ticket(long expiresIn = 3600) => new()
    {
        KeyId = LicenseTicket.KeyIdFor(LicenceKey), Tier = "Standard", TierId = "standard",
        Version = LicenseTicket.SupportedVersion, ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn,
    };

    /// <summary>Starts the host with LucidSearch on; a first start saves the settings the plug-in reads at start.</summary>
    private async Task Start(bool licensed, bool startupIndexing = false)
    {
        WriteLibrary();
        // The plug-in reads these settings at start. On the first boot Configure saves them and
        // the host stops, and the boot below picks them up. Later Starts reuse the file, so
        // startupIndexing only counts the first time.
        if (!File.Exists(Path.Combine(_dir, "plugins", "configurations", "MidaRa.json")))
        {
            _host = Host.Start(-1, _dir, LibraryFile);
            Configure(c =>
            {
                c.General.EnableLucidSearch = true;
                c.General.LicenseKey = LicenceKey;
                c.Indexing.EnableIndexingAtStartup = startupIndexing;
            });
            _host.Stop();
        }

        _host = Host.Start(-1, _dir, LibraryFile);
        _admin = await _host.Login("admin", "admin");
        _kid = await _host.Login("kid", "kid");
        var license = Plugin.LicenseManager!;
        // Waits at most 300 × 50 ms = 15 s for the licence status message to be filled in before a
        // ticket is accepted.
        for (var i = 0; i < 300 && license.GetStatus().Message.Length == 0; i++) await Task.Delay(50);
        if (licensed) license.Accept(Ticket());
    }

    /// <summary>Grants the licence at runtime: the ticket, then a check that raises LicenseChanged.</summary>
    private async Task GrantAtRuntime()
    {
        Plugin.LicenseManager!.Accept(Ticket());
        await Plugin.LicenseManager.ValidateAsync();
    }

    /// <summary>
    /// Changes the plug-in's live configuration and saves it through UpdateConfiguration.
    /// </summary>
    private void Configure(Action<MidaRaConfig> change)
    {
        var plugin = (Plugin)_host!.Plugin;
        var config = plugin.Configuration;
        change(config);
        plugin.UpdateConfiguration(config);
    }

    /// <summary>
    /// Tests call this before Start, so the host boots with MIDARA_TMDB_URL already set.
    /// </summary>
    private void StartTmdb()
    {
        _outside = OutsideServer.Start(0);
        _outside.Quiet = true;
        Environment.SetEnvironmentVariable("MIDARA_TMDB_URL", _outside.Url);
    }

    private async Task RunTask(string key)
    {
        var reply = await _host!.Send("POST", "/ScheduledTasks/Running/" + key, _admin);
        Assert.Equal(200, reply.Status);
        Assert.Equal("Completed", reply.Json.GetProperty("Status").GetString());
    }

    private async Task<(string[] Names, JsonElement Items, int Total)> Search(string query, bool asKid = false)
    {
        // The user id is written in "N" form and sent with the matching session token. The tuple
        // holds the names, the raw Items array and TotalRecordCount.
        var reply = await _host!.Send("GET", $"/Users/{(asKid ? _kidId : _adminId):N}/Items?{query}", asKid ? _kid : _admin);
        Assert.Equal(200, reply.Status);
        var items = reply.Json.GetProperty("Items");
        return (items.EnumerateArray().Select(i => i.GetProperty("Name").GetString()!).ToArray(), items, reply.Json.GetProperty("TotalRecordCount").GetInt32());
    }

    private static async Task Until(Func<bool> condition, int seconds)
    {
        // The condition is checked before each 100 ms pause, and the assert fails once the
        // deadline passes.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    private async Task<HashSet<string>> IndexedIds() => (await Plugin.LoadedSearchEngine!.GetAllIndexedIdsAsync()).ToHashSet();

    // ---- jobs ----

    [Fact]
    public async Task Search_FindsInRankOrder_HidesWhatUserMayNotSee()
    {
        await Start(licensed: true);
        // The index task must build ten documents and write the index file.
        await RunTask(ScheduledTaskStrings.TaskKey);
        Assert.Contains("LucidSearch index built: 10 documents", Output);
        Assert.True(File.Exists(IndexFile));

        // Results keep rank order. The kid, without the TV library, loses Itsy Spider. "amelie"
        // finds the accented title, and "SPIDERMAN" finds Spider-Man, so case, accents and the
        // hyphen are ignored.
        Assert.Equal(new[] { "Spider", "Spider-Man", "Itsy Spider" }, (await Search("SearchTerm=spider")).Names);
        Assert.Equal(new[] { "Spider", "Spider-Man" }, (await Search("SearchTerm=spider", asKid: true)).Names);
        var amelie = await Search("SearchTerm=amelie");
        Assert.Equal("Amélie", amelie.Names[0]);
        Assert.Equal("Movie", amelie.Items[0].GetProperty("Type").GetString());
        Assert.Equal("Spider-Man", (await Search("SearchTerm=SPIDERMAN")).Names[0]);
    }

    [Fact]
    public async Task Search_LicenceRefused_EmbyAnswersAndJobsSkip()
    {
        StartTmdb();
        await Start(licensed: false, startupIndexing: true);
        Configure(c => { c.SearchTmdb.EnableTmdbTitles = true; c.SearchTmdb.ExtraTranslationLanguages = "fr"; c.General.TmdbApiKey = "k"; });
        // Unlicensed, the plug-in loads no index and subscribes to nothing, so Emby answers
        // searches. "amelie" then finds nothing, and the Spider results are compared without
        // order.
        Assert.Contains("Search disabled or unlicensed; skipping index load and live-index subscriptions", Output);

        Assert.Empty((await Search("SearchTerm=amelie")).Names);
        Assert.Equal(new[] { "Spider-Man", "Spider", "Itsy Spider" }.Order(), (await Search("SearchTerm=Spider")).Names.Order());
        Assert.Contains("LucidSearch is disabled or unlicensed; Emby answers the search", Output);

        // All three tasks complete, yet none writes an index or calls TMDB, and a library refresh
        // still succeeds.
        await RunTask(ScheduledTaskStrings.TaskKey);
        await RunTask("MidaRaTmdbTitleRefresh");
        await RunTask("MidaRaTmdbTitleForceRefreshFullLibrary");
        Assert.Contains(ScheduledTaskStrings.LogIndexingTaskSkippedFeatureDisabled, Output);
        Assert.Empty(_outside!.Log);
        Assert.Equal(200, (await _host!.Send("POST", "/Library/Refresh", _admin)).Status);
        Assert.False(File.Exists(IndexFile));
        Assert.Null(Plugin.LoadedSearchEngine);
    }

    [Fact]
    public async Task Refresh_RenameAddRemove_ChangesResults()
    {
        await Start(licensed: false);
        await GrantAtRuntime();
        await RunTask(ScheduledTaskStrings.TaskKey);
        Assert.Equal(new[] { "Breaking Bad" }, (await Search("SearchTerm=breaking")).Names);
        var saved = File.GetLastWriteTimeUtc(IndexFile);

        // Renames 101 to Venom, adds Ronin and removes the Breaking Bad series, season and both
        // episodes. Until waits for the live index to hold Ronin and no longer hold 200–202.
        Movie(101, "Venom");
        Movie(105, "Ronin");
        foreach (var n in new[] { 200, 201, 202, 203 }) _items.Remove(n);
        WriteLibrary();
        Assert.Equal(200, (await _host!.Send("POST", "/Library/Refresh", _admin)).Status);
        await Until(() => IndexedIds().Result is var ids && ids.Contains(Id(105)) && !ids.Contains(Id(200)) && !ids.Contains(Id(201)) && !ids.Contains(Id(202)), 10);

        Assert.Equal(new[] { "Venom" }, (await Search("SearchTerm=venom")).Names);
        Assert.Equal(new[] { "Spider", "Itsy Spider" }, (await Search("SearchTerm=spider")).Names);
        Assert.Equal(new[] { "Ronin" }, (await Search("SearchTerm=ronin")).Names);
        Assert.Empty((await Search("SearchTerm=pilot")).Names);
        // The index file is rewritten, and a new engine over the same directory no longer finds
        // the series, so the change reached disk.
        Assert.True(File.GetLastWriteTimeUtc(IndexFile) > saved);
        var reloaded = await new SearchEngineManager(_host.Log, Path.GetDirectoryName(IndexFile)!).GetAllIndexedIdsAsync();
        Assert.DoesNotContain(Id(200), reloaded);
    }

    [Fact]
    public async Task Restart_IndexSurvives_AndReconcileFollowsLibrary()
    {
        // Startup indexing is on but the licence is missing, so nothing is written until the
        // runtime grant. The empty index then queues a full sweep, which builds ten documents.
        await Start(licensed: false, startupIndexing: true);
        Assert.False(File.Exists(IndexFile));
        await GrantAtRuntime();
        await Until(() => Output.Contains("LucidSearch index built: 10 documents"), 40);
        Assert.Contains("Index is empty; queued a full index sweep", Output);
        Assert.Equal(new[] { "Breaking Bad" }, (await Search("SearchTerm=breaking")).Names);
        _host!.Stop();

        // While the host is down, Heat goes away, Ronin arrives and Amélie keeps its id under
        // internal id 150. The next start reconciles without a sweep: Ronin is found, Heat is not,
        // and the engine maps Amélie to 150.
        _items.Remove(103);
        Movie(105, "Ronin");
        _items.Remove(100);
        _items[150] = new { Type = "Movie", Id = Id(100), InternalId = 150, ParentId = 2, Name = "Amélie", Path = "/media/movies/Amélie/Amélie.mkv" };
        await Start(licensed: false);
        await GrantAtRuntime();
        await Until(() => Plugin.LoadedSearchEngine != null, 5);
        Assert.Equal(new[] { "Breaking Bad" }, (await Search("SearchTerm=breaking bad")).Names);
        await Until(() => Output.Contains("Finished reconciliation"), 30);
        Assert.DoesNotContain("queued a full index sweep", Output);
        Assert.Equal(new[] { "Ronin" }, (await Search("SearchTerm=ronin")).Names);
        Assert.Empty((await Search("SearchTerm=heat")).Names);
        Assert.Equal(150, Plugin.LoadedSearchEngine!.GetInternalId(Id(100)));
        _host.Stop();

        // With every movie removed, reconciliation logs the empty Movie shard, and Spider-Man's id
        // is still indexed at that point.
        foreach (var n in _items.Keys.Where(n => n < 200).ToList()) _items.Remove(n);
        await Start(licensed: false);
        await GrantAtRuntime();
        await Until(() => Output.Contains("Startup reconciliation complete"), 30);
        Assert.Contains("Empty per-type index shards vs catalog: Movie", Output);
        Assert.Contains(Id(101), await IndexedIds());
    }

    [Fact]
    public async Task TmdbTitleTasks_MakeTitlesFindable_AndRestoreEmbyTitles()
    {
        StartTmdb();
        await Start(licensed: true);
        await RunTask(ScheduledTaskStrings.TaskKey);
        Configure(c => { c.SearchTmdb.EnableTmdbTitles = true; c.SearchTmdb.ExtraTranslationLanguages = "fr"; c.General.TmdbApiKey = "k"; });

        // The refresh resolves one title, after which a query matching only its translated title
        // finds The Matrix. Game of Thrones' translation is missing until the forced full-library
        // run.
        await RunTask("MidaRaTmdbTitleRefresh");
        Assert.Matches(@"Complete: 1 resolved, 0 skipped", Output);
        Assert.Equal(new[] { "The Matrix" }, (await Search("SearchTerm=matrice")).Names);
        Assert.Empty((await Search("SearchTerm=trone")).Names);

        await RunTask("MidaRaTmdbTitleForceRefreshFullLibrary");
        Assert.Equal(new[] { "Game of Thrones" }, (await Search("SearchTerm=le trone")).Names);

        // With TMDB titles off, a forced run removes the translated titles again, so those queries
        // find nothing.
        Configure(c => c.SearchTmdb.EnableTmdbTitles = false);
        await RunTask("MidaRaTmdbTitleForceRefreshFullLibrary");
        Assert.Empty((await Search("SearchTerm=le trône de fer")).Names);
        Assert.Empty((await Search("SearchTerm=matric")).Names);
    }

    // ---- search endpoint rules ----

    [Fact]
    public async Task Endpoint_TypesScopePagingAndFallbacks()
    {
        await Start(licensed: true);
        await RunTask(ScheduledTaskStrings.TaskKey);

        // A type filter keeps the two movies and a TV ParentId keeps only the series. Paging from
        // index 1 with limit 1 gives Spider-Man with a total of 3, and a one-letter term gives a
        // total of 0.
        Assert.Equal(new[] { "Spider", "Spider-Man" }, (await Search("SearchTerm=spider&IncludeItemTypes=Movie")).Names);
        Assert.Equal(new[] { "Itsy Spider" }, (await Search($"SearchTerm=spider&ParentId={TvLib}")).Names);
        var page = await Search("SearchTerm=spider&StartIndex=1&Limit=1");
        Assert.Equal(("Spider-Man", 3), (Assert.Single(page.Names), page.Total));
        Assert.Equal(0, (await Search("SearchTerm=s")).Total);
        // An added MusicAlbum type or an item id as ParentId returns nothing, and the log shows
        // that Emby answered.
        Assert.Empty((await Search("SearchTerm=amelie&IncludeItemTypes=Movie,MusicAlbum")).Names);
        Assert.Empty((await Search($"SearchTerm=spider&ParentId={Id(101)}")).Names);
        Assert.Contains("LucidSearch could not answer the search; Emby answers it.", Output);

        // After Heat is removed from the library, its id is still in the index, yet "heat" returns
        // no results.
        _items.Remove(103);
        WriteLibrary();
        await _host!.Send("POST", "/Library/Refresh", _admin);
        Assert.Contains(Id(103), await IndexedIds());
        Assert.Empty((await Search("SearchTerm=heat")).Names);

        // With LucidSearch switched off, Emby answers and "amelie" finds nothing.
        Configure(c => c.General.EnableLucidSearch = false);
        Assert.Empty((await Search("SearchTerm=amelie&Limit=5")).Names);
    }

    [Fact]
    public async Task Endpoint_TypeNamesMatchInAnyCase()
    {
        await Start(licensed: true);
        await RunTask(ScheduledTaskStrings.TaskKey);
        Assert.Equal(new[] { "Spider", "Spider-Man" }, (await Search("SearchTerm=spider&IncludeItemTypes=movie")).Names);
    }

    [Fact]
    public async Task Endpoint_RequestableMergesSeerrHits_OnlyWithSeerrLicence()
    {
        StartTmdb();
        await Start(licensed: false);
        Configure(c =>
        {
            // Seerr points at the local server. An expired ticket gives no requestable hits.
            c.Seerr.Enabled = true;
            c.Seerr.BaseUrl = _outside!.Url;
            c.Seerr.Email = "emby-admin@seerr.test";
            c.Seerr.Password = "emby-admin-pass";
            c.Seerr.ApiKey = "seerr-api-key";
        });
        Plugin.LicenseManager!.Accept(Ticket(expiresIn: -60));
        await RunTask(ScheduledTaskStrings.TaskKey);
        Assert.Empty((await Search("SearchTerm=dun&IncludeItemTypes=Requestable")).Names);

        // After a valid ticket, the search is polled until Seerr hits appear. Each hit is shaped
        // as a Person with an id prefix and a Primary image tag.
        Plugin.LicenseManager.Accept(Ticket());
        var items = default(JsonElement);
        await Until(() => (items = Search("SearchTerm=dune&IncludeItemTypes=Requestable").Result.Items).GetArrayLength() > 0, 10);
        foreach (var item in items.EnumerateArray())
        {
            Assert.Equal("Person", item.GetProperty("Type").GetString());
            Assert.StartsWith("ace0ace0-ace0-ace0-ace0-", item.GetProperty("Id").GetString());
            Assert.True(item.GetProperty("ImageTags").TryGetProperty("Primary", out _));
        }
    }

    // ---- engine, cache and gates ----

    [Fact]
    public async Task Engine_RanksNormalisesFiltersAndHonoursOptions()
    {
        await Start(licensed: false);
        // The engine runs standalone in its own directory; only the options store comes from the
        // started plug-in.
        var engine = new SearchEngineManager(_host!.Log, Path.Combine(_dir, "engine"));
        MediaItem M(int n, string type, string name, string? original = null) =>
            new() { Id = Id(n), Type = type, Name = name, OriginalTitle = original, Path = $"/m/{n}", InternalId = n };
        await engine.IndexItemsAsync(new[]
        {
            M(1, "Movie", "My Amelie Story"), M(2, "Movie", "Amélie", "Le Fabuleux Destin d'Amélie Poulain"),
            M(3, "Movie", "Amelie Returns"), M(4, "Series", "AMÉLIE"), M(5, "Movie", "Spider-Man"),
        });
        async Task<string[]> Find(string term, params string[] types) =>
            (await engine.SearchAsync(term, 10, types.ToList(), default)).Select(r => r.Name + "/" + r.Type).ToArray();

        // "Amélie" ranks above "Amelie Returns", which ranks above "My Amelie Story". The original
        // title is searchable too ("fabuleux destin"), and a limit of 1 returns one hit.
        Assert.Equal(new[] { "Amélie/Movie", "Amelie Returns/Movie", "My Amelie Story/Movie" }, await Find("amelie", "Movie"));
        Assert.Equal(new[] { "Spider-Man/Movie" }, await Find("spiderman", "Movie", "Series"));
        Assert.Equal(new[] { "Amélie/Movie" }, await Find("fabuleux destin", "Movie"));
        Assert.Equal(new[] { "AMÉLIE/Series" }, await Find("Amélie", "Series"));
        Assert.Single(await engine.SearchAsync("amelie", 1, new() { "Movie" }, default));

        var store = Plugin.GetOptionsStore();
        // Type priorities reorder the results: SeriesPriority 10 puts the series first. With
        // MoviePriority 10 and MinimumRelevancePercent 60, "My Amelie Story" drops out and the
        // series comes last.
        store.SetTypeFiltersOptions(new MidaRaTypeFiltersUI { MoviePriority = 1, SeriesPriority = 10 });
        Assert.Equal("AMÉLIE/Series", (await Find("amelie", "Movie", "Series"))[0]);
        store.SetTypeFiltersOptions(new MidaRaTypeFiltersUI { MoviePriority = 10, SeriesPriority = 1, MinimumRelevancePercent = 60 });
        Assert.Equal(new[] { "Amélie/Movie", "Amelie Returns/Movie", "AMÉLIE/Series" }, await Find("amelie", "Movie", "Series"));

        // Of the three ids, 1 already carries 1 and 9 is not indexed, so the returned count is 1.
        // The shards then hold four movies, one series and no episodes.
        Assert.Equal(1, engine.SetInternalIds(new Dictionary<string, long> { [Id(1)] = 1, [Id(2)] = 22, [Id(9)] = 9 }));
        var shards = engine.GetShardStatistics().ToDictionary(kv => kv.Key, kv => kv.Value.DocumentCount);
        Assert.Equal((4, 1, 0), (shards["Movie"], shards["Series"], shards["Episode"]));
    }

    [Fact]
    public async Task Engine_SymbolBetweenWordsMatchesPlainWords()
    {
        var engine = new SearchEngineManager(new LogManager(_ => { }).GetLogger("test"), Path.Combine(_dir, "engine"));
        // The colon and the dash between words do not stop a plain-word query from matching.
        await engine.IndexItemAsync(new MediaItem { Id = Id(1), Type = "Movie", Name = "Mission: Impossible - Fallout" });
        Assert.Single(await engine.SearchAsync("Mission Impossible Fallout", 10, new() { "Movie" }, default));
    }

    [Fact]
    public void Cache_PersistsFormatsAndPathAndNameLookups()
    {
        var dir = Directory.CreateDirectory(Path.Combine(_dir, "cache")).FullName;
        var log = new LogManager(_ => { }).GetLogger("test");
        var cache = new MetadataCache(log);
        cache.AddOrUpdate(new MediaItem { Id = "e1", Type = "Episode", Name = "Pilot", OriginalTitle = "Piloto", Path = @"C:\TV\Show\S1\e1.mkv", InternalId = 7 });
        // e1's backslash path still matches a forward-slash directory query, while "Show 2" is not
        // inside "Show". Re-adding e2 replaces it, so its old name is no longer found.
        cache.AddOrUpdate(new MediaItem { Id = "e2", Type = "Episode", Name = "Other", Path = "C:/TV/Show 2/S1/e1.mkv" });
        cache.AddOrUpdate(new MediaItem { Id = "e2", Type = "Episode", Name = "Renamed", Path = "C:/TV/Show 2/S1/e1.mkv" });
        Assert.Equal(new[] { "e1" }, cache.GetAllItemIdsWithinDirectory("C:/TV/Show"));
        Assert.Null(cache.GetByNormalizedName("other", Array.Empty<string>()));
        Assert.Single(cache.GetByNormalizedName("renamed", Array.Empty<string>())!);
        cache.SaveToDisk(dir);

        // A save and load round trip keeps type, path, internal id, name and original title.
        var loaded = new MetadataCache(log);
        loaded.LoadFromDisk(dir);
        var e1 = (MidaRa.Services.Search.Models.SearchableContentDto)loaded.GetAll().Single(kv => kv.Key == "e1").Value;
        Assert.Equal(("Episode", @"C:\TV\Show\S1\e1.mkv", 7L, "Pilot", "Piloto"), (e1.Type, e1.Path, e1.InternalId, e1.Name, e1.OriginalTitle));

        // Writes a cache file by hand, with the negated version first. Version 3 loads without
        // internal ids (0 is returned) but keeps name lookups, and version 9 loads nothing.
        void Write(int version)
        {
            using var w = new BinaryWriter(File.Create(Path.Combine(dir, "metadata.bin")));
            w.Write(-version); w.Write(1); w.Write("m1"); w.Write("Movie"); w.Write("/m/heat.mkv"); w.Write(true); w.Write("Heat"); w.Write("");
        }
        Write(3);
        loaded.LoadFromDisk(dir);
        Assert.Equal(0, loaded.GetInternalId("m1"));
        Assert.Single(loaded.GetByNormalizedName("heat", Array.Empty<string>())!);
        Write(9);
        loaded.LoadFromDisk(dir);
        Assert.Equal(0, loaded.Count);
        // An engine over a directory holding these bytes reports zero documents.
        File.WriteAllBytes(Path.Combine(dir, "metadata.bin"), new byte[] { 0xFC, 0xFF, 0xFF, 0xFF, 5, 0, 0, 0, 2, (byte)'m' });
        Assert.Equal(0, new SearchEngineManager(log, dir).GetStatistics().DocumentCount);
    }

    [Fact]
    public async Task Gates_TitleGenerationAndSecondIndexRun()
    {
        // The generation read before the increment is stale, so that commit is refused without
        // running its callback. The current generation commits, leaving the counter at 1.
        var generation = IndexOperationGate.TitleGeneration;
        await IndexOperationGate.IncrementTitleGenerationAsync(default);
        var committed = 0;
        Assert.False(await IndexOperationGate.TryCommitTitleAsync(generation, () => Task.FromResult(committed++)));
        Assert.True(await IndexOperationGate.TryCommitTitleAsync(IndexOperationGate.TitleGeneration, () => Task.FromResult(committed++)));
        Assert.Equal(1, committed);

        await Start(licensed: true);
        var task = new IndexerScheduledTask(_host!.LogManager);
        // While the test holds the gate, the first Execute waits and a second one logs that
        // indexing is already running and skips. Releasing the gate lets the first finish the
        // build.
        await IndexOperationGate.Gate.WaitAsync();
        var first = task.Execute(default, new Progress<double>());
        await task.Execute(default, new Progress<double>());
        Assert.Contains(ScheduledTaskStrings.LogIndexingTaskAlreadyRunningSkipping, Output);
        IndexOperationGate.Gate.Release();
        await first;
        Assert.Contains("LucidSearch index built: 10 documents", Output);
    }

    [Fact]
    public async Task TitleResolver_ResolvesCachesAndReportsUnresolved()
    {
        StartTmdb();
        Movie(106, "Unknown", "424242");
        await Start(licensed: true);
        MediaItem M(int n, string type, string name) => new() { Id = Id(n), Type = type, Name = name };
        var resolver = Plugin.TmdbTitleResolver;
        var items = new List<MediaItem> { M(104, "Movie", "The Matrix"), M(100, "Movie", "Amélie"), M(106, "Movie", "Unknown"), M(202, "Episode", "Pilot") };

        // With TMDB titles off, nothing is reported and no original title is set.
        Assert.Empty(await resolver.ApplyAsync(items, default, forceRefresh: true));
        Assert.Null(items[0].OriginalTitle);
        Configure(c => { c.SearchTmdb.EnableTmdbTitles = true; c.SearchTmdb.ExtraTranslationLanguages = "de-DE; fr"; c.General.TmdbApiKey = "k"; });
        // Enabled, Amélie (no TMDB id) and Unknown (the server answers 404) are reported
        // unresolved; the episode is not listed, and The Matrix gets "Matrix" as its original
        // title.
        Assert.Equal(new[] { Id(100), Id(106) }, (await resolver.ApplyAsync(items, default, forceRefresh: true)).Order());
        Assert.Equal(("The Matrix", "Matrix"), (items[0].Name, items[0].OriginalTitle));
        Assert.Contains(_outside!.Log, e => e.Path.EndsWith("/424242/translations") && e.Status == 404);

        _outside.ClearLog();
        // Without forceRefresh a cached title makes no request. A wrong key with forceRefresh
        // reports The Matrix unresolved after a single 401.
        await resolver.ApplyAsync(items.Take(1).ToList(), default, forceRefresh: false);
        Assert.Empty(_outside.Log);
        Configure(c => c.General.TmdbApiKey = "wrong");
        Assert.Equal(new[] { Id(104) }, await resolver.ApplyAsync(items.Take(1).ToList(), default, forceRefresh: true));
        Assert.Equal(401, Assert.Single(_outside.Log).Status);
    }
}
