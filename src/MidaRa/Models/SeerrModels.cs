/*
 * Declares data shapes for Seerr and TMDB-style JSON: request details with their seasons and
 * requesting user, media details, and Radarr and Sonarr server settings. Most properties carry
 * explicit JSON names, so renaming a C# property leaves the wire format unchanged. The two server
 * DTOs have no attributes and bind by property name, as the serializer options decide.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MidaRa.Models;

public class SeerrRequestDetails
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    /// <summary>
    /// Nullable, so a request that omits the profile leaves this null instead of 0; the same holds
    /// for the language profile.
    /// </summary>
    [JsonPropertyName("profileId")]
    public int? ProfileId { get; set; }
    [JsonPropertyName("languageProfileId")]
    public int? LanguageProfileId { get; set; }
    /// <summary>
    /// Stays null when the JSON has no seasons key, which is a different state from an empty list.
    /// </summary>
    [JsonPropertyName("seasons")]
    public List<SeerrSeason>? Seasons { get; set; }
    [JsonPropertyName("requestedBy")]
    public SeerrUser? RequestedBy { get; set; }
}

public class SeerrSeason
{
    [JsonPropertyName("seasonNumber")]
    public int SeasonNumber { get; set; }
}

public class SeerrUser
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    /// <summary>
    /// Both linked-account ids are kept as strings and stay null when absent from the JSON.
    /// </summary>
    [JsonPropertyName("jellyfinUserId")]
    public string? JellyfinUserId { get; set; }
    [JsonPropertyName("plexId")]
    public string? PlexId { get; set; }
}

public class MediaDetails
{
    [JsonPropertyName("originalTitle")]
    public string? OriginalTitle { get; set; }
    /// <summary>
    /// Title and name variants sit side by side so one class can hold either payload shape;
    /// whichever is missing stays null.
    /// </summary>
    [JsonPropertyName("originalName")]
    public string? OriginalName { get; set; }
    [JsonPropertyName("overview")]
    public string? Overview { get; set; }
    /// <summary>
    /// Dates are kept as raw strings, so a malformed or empty date cannot make deserialization
    /// fail.
    /// </summary>
    [JsonPropertyName("releaseDate")]
    public string? ReleaseDate { get; set; }
    [JsonPropertyName("firstAirDate")]
    public string? FirstAirDate { get; set; }
    [JsonPropertyName("originalLanguage")]
    public string? OriginalLanguage { get; set; }
    [JsonPropertyName("status")]
    public string? Status { get; set; }
    [JsonPropertyName("tagline")]
    public string? Tagline { get; set; }
    [JsonPropertyName("genres")]
    public List<Genre>? Genres { get; set; }
    [JsonPropertyName("productionCompanies")]
    public List<ProductionCompany>? ProductionCompanies { get; set; }
    [JsonPropertyName("networks")]
    public List<Network>? Networks { get; set; }
    [JsonPropertyName("watchProviders")]
    public List<WatchProviderRegion>? WatchProviders { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement so keywords of any shape deserialize without a fixed class;
    /// readers must check its ValueKind before walking it.
    /// </summary>
    [JsonPropertyName("keywords")]
    public System.Text.Json.JsonElement? Keywords { get; set; }
}

public class SeerrRadarrDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public int Port { get; set; }
    public string ApiKey { get; set; } = string.Empty;
    public bool UseSsl { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string ActiveDirectory { get; set; } = string.Empty;
}

public class SeerrSonarrDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public int Port { get; set; }
    public string ApiKey { get; set; } = string.Empty;
    public bool UseSsl { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string ActiveDirectory { get; set; } = string.Empty;
}
