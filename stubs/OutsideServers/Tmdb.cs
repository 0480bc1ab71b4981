// Stand-in for TMDB v3 (under /3): key check, trending/popular/top-rated lists, recommendations, translations;
// and for TMDB's image server (under /t/p/{size}{path}): a JPEG/PNG of one colour at the asked width, from data.json.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using SkiaSharp;

namespace OutsideServers;

public sealed partial class OutsideServer
{
    private const int PageSize = 20;

    private static int Pages(int count) => Math.Max(1, (count + PageSize - 1) / PageSize);

    private static IEnumerable<T> PageOf<T>(IEnumerable<T> all, int page) => all.Skip((page - 1) * PageSize).Take(PageSize);

    private Answer Tmdb(HttpRequest req, string route)
    {
        if (Data.Tmdb.ApiKey == "" || req.Query["api_key"].ToString() != Data.Tmdb.ApiKey)
            return new(401, new { success = false, status_code = 7, status_message = "Invalid API key: You must be granted a valid key." });

        int page = Math.Max(1, QueryInt(req, "page") ?? 1);
        IEnumerable<CatalogTitle> Of(string type) => Data.Titles.Where(t => type == "all" || t.MediaType == type);
        switch (route.Split('/'))
        {
            case ["authentication"]:
                return new(200, new { success = true });
            case ["trending", var type and ("movie" or "tv" or "all"), var window and ("day" or "week")]:
                return List(Of(type).OrderByDescending(t => window == "day" ? t.DailyViews.FirstOrDefault() : t.DailyViews.Sum()), page, true);
            case [var type and ("movie" or "tv"), "popular"]:
                return List(Of(type).OrderByDescending(t => t.Popularity), page, false);
            case [var type and ("movie" or "tv"), "top_rated"]:
                return List(Of(type).Where(t => t.VoteCount >= 50).OrderByDescending(t => t.VoteAverage).ThenByDescending(t => t.VoteCount), page, false);
            case [var type and ("movie" or "tv"), var idText, var what and ("recommendations" or "translations")]:
                if (!int.TryParse(idText, out var id) || Find(type, id) is not { } title)
                    return new(404, new { success = false, status_code = 34, status_message = "The resource you requested could not be found." });
                if (what == "translations")
                    return new(200, new { id, translations = title.Translations.Select(kv => Translation(title, kv.Key, kv.Value)) });
                return List(Of(type).Where(t => t != title)
                    .Select(t => (t, shared: t.Genres.Intersect(title.Genres, StringComparer.OrdinalIgnoreCase).Count()))
                    .Where(x => x.shared > 0).OrderByDescending(x => x.shared).ThenByDescending(x => x.t.Popularity).Select(x => x.t), page, true);
        }
        return new(404, new { success = false, status_code = 34, status_message = "The resource you requested could not be found." });
    }

    private static Answer List(IEnumerable<CatalogTitle> ranked, int page, bool withType)
    {
        var all = ranked.ToList();
        return new(200, new { page, results = PageOf(all, page).Select(t => TmdbItem(t, withType)), total_pages = Pages(all.Count), total_results = all.Count });
    }

    private static Dictionary<string, object?> TmdbItem(CatalogTitle t, bool withType)
    {
        var d = new Dictionary<string, object?> { ["id"] = t.TmdbId };
        if (withType) d["media_type"] = t.MediaType;
        d["popularity"] = t.Popularity;
        if (t.MediaType == "person")
        {
            d["name"] = t.Name;
            return d;
        }
        d[t.IsMovie ? "title" : "name"] = t.DisplayName;
        d[t.IsMovie ? "original_title" : "original_name"] = t.Original;
        d[t.IsMovie ? "release_date" : "first_air_date"] = t.Date;
        d["original_language"] = t.OriginalLanguage;
        d["overview"] = t.Overview;
        d["poster_path"] = t.PosterPath;
        d["backdrop_path"] = t.BackdropPath;
        d["vote_average"] = t.VoteAverage;
        d["vote_count"] = t.VoteCount;
        return d;
    }

    /// <summary>One entry of TMDB's translations list, from a language tag ("fr-FR" or "fr") and the title in it.</summary>
    private static object Translation(CatalogTitle t, string tag, string text)
    {
        var parts = tag.Split('-');
        // Both names repeat the language code and the overview is empty, whereas TMDB gives the
        // language's names and the translated overview.
        return new
        {
            iso_3166_1 = parts.Length > 1 ? parts[1] : "",
            iso_639_1 = parts[0],
            name = parts[0],
            english_name = parts[0],
            data = new Dictionary<string, string> { [t.IsMovie ? "title" : "name"] = text, ["overview"] = "" },
        };
    }

    private Answer Image(string rest)
    {
        int slash = rest.IndexOf('/');
        string size = slash > 0 ? rest[..slash] : "", path = slash > 0 ? rest[slash..] : "";
        var title = path == "" ? null : Data.Titles.FirstOrDefault(t => t.PosterPath == path || t.BackdropPath == path);
        bool poster = title?.PosterPath == path;
        int width = size == "original" ? (poster ? 1000 : 1920)
            : size.StartsWith('w') && int.TryParse(size[1..], out var w) && w is > 0 and <= 4000 ? w : 0;
        if (title == null || width == 0) return NotFound();

        // Each image is one flat colour taken from the first three bytes of the SHA-256 of its
        // path, sized 2:3 for posters and 16:9 for backdrops, instead of the real artwork TMDB
        // serves.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(path));
        bool png = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        using var bitmap = new SKBitmap(width, poster ? width * 3 / 2 : width * 9 / 16);
        bitmap.Erase(new SKColor(hash[0], hash[1], hash[2]));
        using var encoded = bitmap.Encode(png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 85);
        return new(200, null) { Bytes = encoded.ToArray(), ContentType = png ? "image/png" : "image/jpeg" };
    }
}
