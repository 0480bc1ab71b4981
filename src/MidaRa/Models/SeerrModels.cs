using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MidaRa.Models;

public class SeerrRequestDetails
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("profileId")]
    public int? ProfileId { get; set; }
    [JsonPropertyName("languageProfileId")]
    public int? LanguageProfileId { get; set; }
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
