using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MidaRa.Services.Seerr.Models
{
    /// <summary>
    /// Response from Seerr GET /search endpoint.
    /// </summary>
    public class SeerrSearchResponse
    {
        /// <summary>
        /// Read by the search loop as an upper bound on how many pages to request.
        /// </summary>
        [JsonPropertyName("totalPages")]
        public int TotalPages { get; set; }

        [JsonPropertyName("results")]
        public List<SeerrMediaResult> Results { get; set; } = new List<SeerrMediaResult>();
    }

    /// <summary>
    /// One search hit (movie, tv or person).
    /// </summary>
    public class SeerrMediaResult
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("mediaType")]
        public string? MediaType { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("releaseDate")]
        public string? ReleaseDate { get; set; }

        [JsonPropertyName("firstAirDate")]
        public string? FirstAirDate { get; set; }

        [JsonPropertyName("posterPath")]
        public string? PosterPath { get; set; }

        [JsonPropertyName("backdropPath")]
        public string? BackdropPath { get; set; }

        [JsonPropertyName("mediaInfo")]
        public SeerrMediaInfo? MediaInfo { get; set; }

        /// <summary>
        /// Title wins over Name. The result is never null; it is empty when both are missing.
        /// </summary>
        public string GetDisplayName() => Title ?? Name ?? string.Empty;

        public int? GetYear()
        {
            // The year comes from the first four characters, release date first: "2010-07-16"
            // gives 2010. A missing, short or non-numeric date gives null.
            var date = ReleaseDate ?? FirstAirDate;
            return date != null && date.Length >= 4 && int.TryParse(date.Substring(0, 4), out var year) ? year : null;
        }
    }

    /// <summary>
    /// Seerr's media record: "mediaInfo" of a search hit, "media" of a request.
    /// </summary>
    public class SeerrMediaInfo
    {
        [JsonPropertyName("tmdbId")]
        public int? TmdbId { get; set; }

        /// <summary>
        /// Kept as a raw int so any status Seerr sends deserializes; callers compare it with
        /// SeerrMediaStatus.Unknown.
        /// </summary>
        [JsonPropertyName("status")]
        public int Status { get; set; }
    }

    public enum SeerrMediaStatus
    {
        Unknown = 1,
    }

    /// <summary>
    /// Response from Seerr POST /request endpoint.
    /// </summary>
    public class SeerrRequestResponse
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("media")]
        public SeerrMediaInfo? Media { get; set; }
    }

    /// <summary>
    /// Response from Seerr GET /{movie|tv}/{id} endpoint.
    /// </summary>
    public class SeerrMediaDetails
    {
        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("overview")]
        public string? Overview { get; set; }

        public string GetDisplayName() => Title ?? Name ?? string.Empty;
    }
}
