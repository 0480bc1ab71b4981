namespace MidaRa.Services.Tmdb
{
    /// <summary>TMDB API and image bases; the one reader of MIDARA_TMDB_URL.</summary>
    public static class TmdbEndpoints
    {
        /// <summary>
        /// This is read on every access, so a changed variable takes effect at once. A value that
        /// is blank or only slashes falls back to the default hosts.
        /// </summary>
        private static string? Override => Environment.GetEnvironmentVariable("MIDARA_TMDB_URL")?.Trim().TrimEnd('/') is { Length: > 0 } url ? url : null;

        public static string ApiBase => Override is { } url ? url + "/3" : "https://api.themoviedb.org/3";

        public static string ImageBase => Override is { } url ? url + "/t/p" : "https://image.tmdb.org/t/p";
    }
}
