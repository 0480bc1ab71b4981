// Stand-in for the outside servers MidaRa calls: Seerr (Overseerr/Jellyseerr API v1, under /api/v1) and
// TMDB v3 (API under /3, image files under /t/p), on one origin. Every answer is computed from data.json.
// Run: `dotnet run --project stubs/OutsideServers -- [--port 5055] [--data file]`; tests: OutsideServer.Start(port).
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace OutsideServers;

public sealed record LogEntry(string Method, string Path, string Query, int Status, int? Actor)
{
    public override string ToString() => $"{Method} {Path}{Query} -> {Status}{(Actor is { } a ? " user=" + a : "")}";
}

public sealed partial class OutsideServer : IDisposable
{
    internal static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions WriteOptions = new(JsonSerializerDefaults.Web);
    private readonly WebApplication _app;
    private readonly List<LogEntry> _log = new();
    private readonly object _gate = new();

    public StandInData Data { get; }
    public string Url { get; }
    public bool Quiet { get; set; }

    /// <summary>Every answered call, oldest first.</summary>
    public IReadOnlyList<LogEntry> Log { get { lock (_log) return _log.ToList(); } }

    public void ClearLog() { lock (_log) _log.Clear(); }

    public static async Task Main(string[] args)
    {
        string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        using var server = Start(int.Parse(Arg("--port") ?? "5055"), Arg("--data"));
        Console.WriteLine($"Outside servers stand-in on {server.Url} (Seerr {server.Url}/api/v1, TMDB {server.Url}/3, images {server.Url}/t/p)");
        await server._app.WaitForShutdownAsync();
    }

    /// <summary>Starts the stand-in on 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static OutsideServer Start(int port = 5055, string? dataPath = null) => new(port, dataPath);

    private OutsideServer(int port, string? dataPath)
    {
        string json = dataPath != null ? File.ReadAllText(dataPath)
            : new StreamReader(typeof(OutsideServer).Assembly.GetManifestResourceStream("OutsideServers.data.json")!).ReadToEnd();
        Data = JsonSerializer.Deserialize<StandInData>(json, ReadOptions)!;
        foreach (var m in Data.Seerr.Media) _mediaStatus[(m.MediaType, m.TmdbId)] = m.Status;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.Run(Handle);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First().TrimEnd('/');
    }

    private async Task Handle(HttpContext ctx)
    {
        var req = ctx.Request;
        string body = await new StreamReader(req.Body).ReadToEndAsync();
        string path = req.Path.Value ?? "/";
        Answer answer;
        // All routes run one at a time under this lock. They share in-memory state that is rebuilt
        // from the data file on each start, whereas the real services answer calls in parallel and
        // keep their data between runs.
        lock (_gate)
        {
            answer = path.StartsWith("/api/v1") ? Seerr(req, path[7..].Trim('/'), body)
                : path.StartsWith("/3/") ? Tmdb(req, path[3..].Trim('/'))
                : path.StartsWith("/t/p/") ? Image(path[5..])
                : new Answer(404, new { message = "Not found" });
        }

        var entry = new LogEntry(req.Method, path, req.QueryString.Value ?? "", answer.Status, answer.Actor);
        lock (_log) _log.Add(entry);
        if (!Quiet) Console.WriteLine("[outside] " + entry);

        ctx.Response.StatusCode = answer.Status;
        if (answer.Cookie != null) ctx.Response.Headers.SetCookie = answer.Cookie;
        if (answer.Bytes != null)
        {
            ctx.Response.ContentType = answer.ContentType;
            await ctx.Response.Body.WriteAsync(answer.Bytes);
        }
        else if (answer.Body != null)
        {
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(JsonSerializer.Serialize(answer.Body, WriteOptions), Encoding.UTF8);
        }
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }

    private sealed record Answer(int Status, object? Body, int? Actor = null)
    {
        public string? Cookie { get; init; }
        public byte[]? Bytes { get; init; }
        public string ContentType { get; init; } = "application/json";
    }

    private CatalogTitle? Find(string mediaType, int id) => Data.Titles.FirstOrDefault(t => t.MediaType == mediaType && t.TmdbId == id);

    private static int? QueryInt(HttpRequest req, string name) => int.TryParse(req.Query[name], out var v) ? v : null;
}

public sealed class StandInData
{
    public TmdbData Tmdb { get; set; } = new();
    public SeerrData Seerr { get; set; } = new();
    public List<CatalogTitle> Titles { get; set; } = new();
}

public sealed class TmdbData { public string ApiKey { get; set; } = ""; }

public sealed class SeerrData
{
    public string ApiKey { get; set; } = "";
    public List<SeerrUserData> Users { get; set; } = new();
    public List<ServarrData> Radarr { get; set; } = new();
    public List<ServarrData> Sonarr { get; set; } = new();
    public List<MediaData> Media { get; set; } = new();
}

public sealed class SeerrUserData
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Username { get; set; } = "";
    public bool Admin { get; set; }
    public string? JellyfinUserId { get; set; }
    public string? PlexId { get; set; }
}

public sealed class ServarrData
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Hostname { get; set; } = "";
    public int Port { get; set; }
    public string ApiKey { get; set; } = "";
    public bool UseSsl { get; set; }
    public string BaseUrl { get; set; } = "";
    public string ActiveDirectory { get; set; } = "";
}

public sealed class MediaData
{
    public int TmdbId { get; set; }
    public string MediaType { get; set; } = "";
    public int Status { get; set; }
}

public sealed class CatalogTitle
{
    public int TmdbId { get; set; }
    public string MediaType { get; set; } = "movie";
    public string? Title { get; set; }
    public string? Name { get; set; }
    public string? OriginalTitle { get; set; }
    public string? OriginalName { get; set; }
    public string? Overview { get; set; }
    public string? ReleaseDate { get; set; }
    public string? FirstAirDate { get; set; }
    public string? OriginalLanguage { get; set; }
    public string? Status { get; set; }
    public string? Tagline { get; set; }
    public List<string> Genres { get; set; } = new();
    public List<string> Keywords { get; set; } = new();
    public List<string> ProductionCompanies { get; set; } = new();
    public List<string> Networks { get; set; } = new();
    public Dictionary<string, List<string>> WatchProviders { get; set; } = new();
    public string? PosterPath { get; set; }
    public string? BackdropPath { get; set; }
    public int Seasons { get; set; }
    public double Popularity { get; set; }
    public double VoteAverage { get; set; }
    public int VoteCount { get; set; }
    public int[] DailyViews { get; set; } = new int[7];
    public Dictionary<string, string> Translations { get; set; } = new();

    internal bool IsMovie => MediaType == "movie";
    internal string DisplayName => (IsMovie ? Title : Name) ?? Name ?? Title ?? "";
    internal string? Original => IsMovie ? OriginalTitle : OriginalName;
    internal string? Date => IsMovie ? ReleaseDate : FirstAirDate;
}
