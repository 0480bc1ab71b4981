// Stand-in for Seerr (Overseerr/Jellyseerr API v1, under /api/v1): login and API-key auth, users, search,
// movie/tv details, requests (create, list, read, update, approve) and the Radarr/Sonarr settings, from data.json.
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace OutsideServers;

public sealed partial class OutsideServer
{
    private readonly Dictionary<string, int> _sessions = new();
    private readonly Dictionary<(string, int), int> _mediaStatus = new();
    private readonly List<SeerrRequest> _requests = new();

    private sealed class SeerrRequest
    {
        public int Id, Status = 1, RequestedBy;
        public CatalogTitle Title = null!;
        public List<int> Seasons = new();
        public int? ProfileId, LanguageProfileId, ServerId;
        public string? RootFolder;
    }

    private static Answer NotFound(string what = "Not found") => new(404, new { message = what });

    private Answer Seerr(HttpRequest req, string route, string body)
    {
        if (route == "" && req.Method == "GET")
            return new(200, new { name = "Seerr stand-in", titles = Data.Titles.Count, users = Data.Seerr.Users.Count });
        if (route == "auth/local" && req.Method == "POST") return Login(Json(body));

        // The API key acts as the admin, or as the user named by X-Seerr-User-Id; otherwise the session cookie.
        SeerrUserData? actor = null;
        if (Data.Seerr.ApiKey != "" && req.Headers["X-Api-Key"].ToString() == Data.Seerr.ApiKey)
        {
            string? asId = req.Headers["X-Seerr-User-Id"];
            actor = asId == null ? Data.Seerr.Users.First(u => u.Admin) : Data.Seerr.Users.FirstOrDefault(u => u.Id.ToString() == asId);
            if (actor == null) return new(400, new { message = "Unknown user " + asId });
        }
        else if (req.Cookies["connect.sid"] is { } sid && _sessions.TryGetValue(sid, out var uid))
        {
            actor = Data.Seerr.Users.First(u => u.Id == uid);
        }
        if (actor == null) return new(401, new { message = "Unauthorized" });

        var seg = route.Split('/');
        int id = seg.Length > 1 && int.TryParse(seg[1], out var n) ? n : -1;
        var answer = (req.Method, seg) switch
        {
            ("GET", ["auth", "me"]) => new(200, UserJson(actor)),
            ("GET", ["search"]) => Search(req.Query["query"].ToString(), Math.Max(1, QueryInt(req, "page") ?? 1)),
            ("GET", ["movie" or "tv", _]) => Find(seg[0], id) is { } t ? new(200, Details(t)) : NotFound(),
            ("GET", ["user"]) => Paged(Data.Seerr.Users.Select(UserJson).ToList(), req),
            ("GET", ["request"]) => Paged(_requests.Select(RequestJson).ToList(), req),
            ("POST", ["request"]) => CreateRequest(Json(body), actor),
            ("GET", ["request", _]) => _requests.Find(r => r.Id == id) is { } r ? new(200, RequestJson(r)) : NotFound(),
            ("PUT", ["request", _]) => UpdateRequest(id, Json(body)),
            ("POST", ["request", _, "approve"]) => Approve(id),
            ("GET", ["settings", "radarr" or "sonarr"]) => !actor.Admin ? new(403, new { message = "Forbidden" })
                : new Answer(200, seg[1] == "radarr" ? Data.Seerr.Radarr : Data.Seerr.Sonarr),
            _ => NotFound(),
        };
        return answer with { Actor = actor.Id };
    }

    private Answer Login(JsonElement e)
    {
        var user = Data.Seerr.Users.FirstOrDefault(u => u.Password != ""
            && string.Equals(u.Email, Str(e, "email"), StringComparison.OrdinalIgnoreCase) && u.Password == Str(e, "password"));
        if (user == null) return new(401, new { message = "Unauthorized" });
        string sid = Guid.NewGuid().ToString("N");
        _sessions[sid] = user.Id;
        return new(200, UserJson(user), user.Id) { Cookie = $"connect.sid={sid}; Path=/; HttpOnly" };
    }

    private static object UserJson(SeerrUserData u) =>
        new { id = u.Id, email = u.Email, username = u.Username, jellyfinUserId = u.JellyfinUserId, plexId = u.PlexId };

    private static Answer Paged(List<object> all, HttpRequest req)
    {
        int take = Math.Max(1, QueryInt(req, "take") ?? 10), skip = Math.Max(0, QueryInt(req, "skip") ?? 0);
        var pageInfo = new { pages = Math.Max(1, (all.Count + take - 1) / take), pageSize = take, results = all.Count, page = skip / take + 1 };
        return new(200, new { pageInfo, results = all.Skip(skip).Take(take) });
    }

    /// <summary>
    /// Matches the query as a substring of the local catalogue titles only and sorts hits by name,
    /// whereas real Seerr forwards searches to TMDB and returns its ranked results.
    /// </summary>
    private Answer Search(string query, int page)
    {
        bool Has(string? s) => query != "" && s != null && s.Contains(query, StringComparison.OrdinalIgnoreCase);
        var hits = Data.Titles.Where(t => Has(t.DisplayName) || Has(t.Original))
            .OrderBy(t => t.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        return new(200, new { page, totalPages = Pages(hits.Count), totalResults = hits.Count, results = PageOf(hits, page).Select(SeerrItem) });
    }

    private Dictionary<string, object?> SeerrItem(CatalogTitle t)
    {
        var d = new Dictionary<string, object?> { ["id"] = t.TmdbId, ["mediaType"] = t.MediaType };
        if (t.MediaType == "person")
        {
            d["name"] = t.Name;
            return d;
        }
        d[t.IsMovie ? "title" : "name"] = t.DisplayName;
        d[t.IsMovie ? "originalTitle" : "originalName"] = t.Original;
        d[t.IsMovie ? "releaseDate" : "firstAirDate"] = t.Date;
        d["overview"] = t.Overview;
        d["posterPath"] = t.PosterPath;
        d["backdropPath"] = t.BackdropPath;
        if (_mediaStatus.TryGetValue((t.MediaType, t.TmdbId), out var status))
            d["mediaInfo"] = new { tmdbId = t.TmdbId, mediaType = t.MediaType, status };
        return d;
    }

    private Dictionary<string, object?> Details(CatalogTitle t)
    {
        static IEnumerable<object> Named(IEnumerable<string> names) => names.Select(name => new { name });
        var d = SeerrItem(t);
        d["originalLanguage"] = t.OriginalLanguage;
        d["status"] = t.Status;
        d["tagline"] = t.Tagline;
        d["genres"] = Named(t.Genres);
        d["keywords"] = Named(t.Keywords);
        d["productionCompanies"] = Named(t.ProductionCompanies);
        d["watchProviders"] = t.WatchProviders.Select(kv => new { iso_3166_1 = kv.Key, flatrate = Named(kv.Value) });
        if (!t.IsMovie)
        {
            d["networks"] = Named(t.Networks);
            d["seasons"] = Enumerable.Range(1, t.Seasons).Select(seasonNumber => new { seasonNumber });
        }
        return d;
    }

    private object RequestJson(SeerrRequest r) => new
    {
        id = r.Id,
        status = r.Status,
        type = r.Title.MediaType,
        profileId = r.ProfileId,
        languageProfileId = r.LanguageProfileId,
        serverId = r.ServerId,
        rootFolder = r.RootFolder,
        seasons = r.Seasons.Select(seasonNumber => new { seasonNumber }),
        requestedBy = UserJson(Data.Seerr.Users.First(u => u.Id == r.RequestedBy)),
        media = new { tmdbId = r.Title.TmdbId, mediaType = r.Title.MediaType, status = _mediaStatus[(r.Title.MediaType, r.Title.TmdbId)] },
    };

    private Answer CreateRequest(JsonElement e, SeerrUserData actor)
    {
        string? type = Str(e, "mediaType");
        if (type is not ("movie" or "tv")) return new(400, new { message = "mediaType must be movie or tv" });
        if (Find(type, Int(e, "mediaId") ?? -1) is not { } t) return NotFound("Unknown " + type);
        if (_requests.Any(r => r.Title == t && r.Status is 1 or 2)) return new(409, new { message = "Request for this media already exists" });

        // New requests always start pending (status 1), even when an admin makes them, whereas
        // real Seerr approves an admin's request automatically.
        var request = new SeerrRequest { Id = _requests.Count + 1, Title = t, RequestedBy = actor.Id, Seasons = SeasonsOf(e, t) };
        _requests.Add(request);
        _mediaStatus[(type, t.TmdbId)] = 2;
        return new(201, RequestJson(request));
    }

    private Answer UpdateRequest(int id, JsonElement e)
    {
        if (_requests.Find(x => x.Id == id) is not { } r) return NotFound();
        if (Str(e, "mediaType") != r.Title.MediaType) return new(400, new { message = "mediaType does not match the request" });
        var servers = r.Title.IsMovie ? Data.Seerr.Radarr : Data.Seerr.Sonarr;
        if (Int(e, "serverId") is not { } serverId || servers.All(s => s.Id != serverId)) return new(400, new { message = "Unknown server" });
        if (Int(e, "userId") is { } userId && Data.Seerr.Users.All(u => u.Id != userId)) return new(400, new { message = "Unknown user" });
        if (!r.Title.IsMovie && SeasonsOf(e, r.Title) is not { Count: > 0 }) return new(400, new { message = "Missing seasons" });

        r.ServerId = serverId;
        r.RootFolder = Str(e, "rootFolder");
        r.ProfileId = Int(e, "profileId");
        r.LanguageProfileId = Int(e, "languageProfileId");
        r.RequestedBy = Int(e, "userId") ?? r.RequestedBy;
        if (!r.Title.IsMovie) r.Seasons = SeasonsOf(e, r.Title);
        return new(200, RequestJson(r));
    }

    private Answer Approve(int id)
    {
        if (_requests.Find(x => x.Id == id) is not { } r) return NotFound();
        // Approval here only changes the request and media statuses. Real Seerr also sends the
        // approved title on to the chosen Radarr or Sonarr server.
        r.Status = 2;
        _mediaStatus[(r.Title.MediaType, r.Title.TmdbId)] = 3;
        return new(200, RequestJson(r));
    }

    private static List<int> SeasonsOf(JsonElement e, CatalogTitle t) =>
        t.IsMovie || !e.TryGetProperty("seasons", out var s) ? new()
        : s.ValueKind == JsonValueKind.Array ? s.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()).ToList()
        : Enumerable.Range(1, t.Seasons).ToList();

    private static JsonElement Json(string body)
    {
        try { if (JsonDocument.Parse(body).RootElement is { ValueKind: JsonValueKind.Object } e) return e; }
        catch (JsonException) { }
        return JsonDocument.Parse("{}").RootElement;
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
}
