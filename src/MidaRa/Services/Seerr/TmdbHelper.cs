using MidaRa.Services.Tmdb;

namespace MidaRa.Services.Seerr
{
    /// <summary>
    /// Helper for TMDB image URLs.
    /// </summary>
    public static class TmdbHelper
    {
        /// <summary>
        /// Paths are appended as is, so they must begin with '/'. A blank or whitespace path gives
        /// null rather than a bare base URL.
        /// </summary>
        private static string PosterBaseUrl => TmdbEndpoints.ImageBase + "/w342";
        private static string BackdropBaseUrl => TmdbEndpoints.ImageBase + "/w1280";

        /// <summary>
        /// Gets the full TMDB poster URL from a path.
        /// </summary>
        public static string? GetImageUrl(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            return PosterBaseUrl + path;
        }

        /// <summary>
        /// Gets the full TMDB backdrop URL from a path.
        /// </summary>
        public static string? GetBackdropUrl(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            return BackdropBaseUrl + path;
        }
    }
}
