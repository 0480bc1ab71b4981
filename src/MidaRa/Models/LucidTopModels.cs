/*
 * Types for TMDB lists: which list to fetch, a minimal JSON result entry that keeps only the TMDB
 * id and media type, and a holder for a section's library item ids.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MidaRa.Models;

public enum TmdbPlaylistType
{
    TrendingWeek,
    TrendingDay,
    Popular,
    TopRated,
    TrendingAllWeek,
    TrendingAllDay,
    TrendingTvWeek,
    TrendingTvDay,
    PopularTv,
    TopRatedTv
}

public class TmdbMovie
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("media_type")]
    public string? MediaType { get; set; }
}

public class VirtualSectionData
{
    public List<long> ItemIds { get; set; } = new List<long>();
}
