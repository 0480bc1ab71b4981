/*
 * Small TMDB-shaped JSON classes for the names of genres, companies and networks, and per-country
 * watch providers with their flat-rate list; every field is nullable and stays null when missing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MidaRa.Models;

public class Genre
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}

public class ProductionCompany
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}

public class Network
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}

public class WatchProviderRegion
{
    [JsonPropertyName("iso_3166_1")]
    public string? Iso31661 { get; set; }

    [JsonPropertyName("flatrate")]
    public List<WatchProvider>? Flatrate { get; set; }
}

public class WatchProvider
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
