/*
 * Maps each VirtualSectionType to a TMDB playlist type, a storage key and a default display name
 * through three switch expressions, and defines the paged TMDB list response. The two user-based
 * sections have no TMDB playlist and map to null, while each listed TMDB section maps one to one.
 * For example, TmdbTrendingWeekly yields TrendingWeek, the key "trendingWeekly" and the name
 * "Trending Movies This Week". Any value not listed in a switch throws ArgumentException, so a new
 * enum member fails in every mapping until each switch gets a case.
 */
using System;

namespace MidaRa.Models;

/// <summary>
/// Maps VirtualSectionType to TMDB and database identifiers
/// </summary>
public static class SectionTypeMapping
{
    /// <summary>
    /// Get the corresponding TMDB playlist type for TMDB sections
    /// </summary>
    public static TmdbPlaylistType? ToTmdbPlaylistType(VirtualSectionType type) => type switch
    {
        VirtualSectionType.UserRecommendation => null,
        VirtualSectionType.UsersRecentlyWatched => null,
        VirtualSectionType.TmdbTrendingWeekly => TmdbPlaylistType.TrendingWeek,
        VirtualSectionType.TmdbTrendingDaily => TmdbPlaylistType.TrendingDay,
        VirtualSectionType.TmdbPopular => TmdbPlaylistType.Popular,
        VirtualSectionType.TmdbTrendingAllWeekly => TmdbPlaylistType.TrendingAllWeek,
        VirtualSectionType.TmdbTrendingAllDaily => TmdbPlaylistType.TrendingAllDay,
        VirtualSectionType.TmdbTrendingTvWeekly => TmdbPlaylistType.TrendingTvWeek,
        VirtualSectionType.TmdbTrendingTvDaily => TmdbPlaylistType.TrendingTvDay,
        VirtualSectionType.TmdbPopularTv => TmdbPlaylistType.PopularTv,
        VirtualSectionType.TmdbTopRatedMovies => TmdbPlaylistType.TopRated,
        VirtualSectionType.TmdbTopRatedTv => TmdbPlaylistType.TopRatedTv,
        _ => throw new ArgumentException($"Unknown section type: {type}")
    };

    /// <summary>
    /// Get the database key for persisting playlists
    /// </summary>
    public static string ToDataStoreKey(VirtualSectionType type) => type switch
    {
        VirtualSectionType.UserRecommendation => "recommended",
        VirtualSectionType.UsersRecentlyWatched => "recentlyWatched",
        VirtualSectionType.TmdbTrendingWeekly => "trendingWeekly",
        VirtualSectionType.TmdbTrendingDaily => "trendingDaily",
        VirtualSectionType.TmdbPopular => "popularMovies",
        VirtualSectionType.TmdbTrendingAllWeekly => "trendingAllWeekly",
        VirtualSectionType.TmdbTrendingAllDaily => "trendingAllDaily",
        VirtualSectionType.TmdbTrendingTvWeekly => "trendingTvWeekly",
        VirtualSectionType.TmdbTrendingTvDaily => "trendingTvDaily",
        VirtualSectionType.TmdbPopularTv => "popularTv",
        VirtualSectionType.TmdbTopRatedMovies => "topRatedMovies",
        VirtualSectionType.TmdbTopRatedTv => "topRatedTv",
        _ => throw new ArgumentException($"Unknown section type: {type}")
    };

    /// <summary>
    /// Get the default display name used when persisting the section
    /// </summary>
    public static string GetDefaultDisplayName(VirtualSectionType type) => type switch
    {
        VirtualSectionType.UserRecommendation => "Recommended",
        VirtualSectionType.UsersRecentlyWatched => "Recently Watched",
        VirtualSectionType.TmdbTrendingWeekly => "Trending Movies This Week",
        VirtualSectionType.TmdbTrendingDaily => "Trending Movies Today",
        VirtualSectionType.TmdbPopular => "Popular Movies",
        VirtualSectionType.TmdbTrendingAllWeekly => "Trending All This Week",
        VirtualSectionType.TmdbTrendingAllDaily => "Trending All Today",
        VirtualSectionType.TmdbTrendingTvWeekly => "Trending TV This Week",
        VirtualSectionType.TmdbTrendingTvDaily => "Trending TV Today",
        VirtualSectionType.TmdbPopularTv => "Popular TV",
        VirtualSectionType.TmdbTopRatedMovies => "Top Rated Movies",
        VirtualSectionType.TmdbTopRatedTv => "Top Rated TV",
        _ => throw new ArgumentException($"Unknown section type: {type}")
    };
}

/// <summary>
/// Response model for TMDB API responses
/// </summary>
public class TmdbMovieListResponse
{
    /// <summary>
    /// Holds the page number returned. Together with TotalPages it tells whether more pages remain;
    /// for example, Page 3 with TotalPages 3 is the last page.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("page")]
    public int Page { get; set; }

    /// <summary>
    /// Describes the whole listing, not this page, so a caller can loop from page 1 up to this
    /// value to collect every result.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("total_pages")]
    public int TotalPages { get; set; }

    /// <summary>
    /// Counts results across all pages; it can be larger than Results.Count for this response.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("total_results")]
    public int TotalResults { get; set; }

    /// <summary>
    /// Starts as an empty list, so a response without a results key still yields an empty list
    /// instead of null. An explicit null in the JSON would still overwrite it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("results")]
    public System.Collections.Generic.List<TmdbMovie> Results { get; set; } = new();
}
