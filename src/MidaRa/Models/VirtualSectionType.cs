/*
 * The kinds of virtual section: ten TMDB list variants, user recommendations and recently watched,
 * with None at ordinal zero.
 */
namespace MidaRa.Models;

// Same ordinals as MidaRa.Configuration.Options.VirtualSectionTypeOption (cast between the two).
public enum VirtualSectionType
{
    None,
    TmdbTrendingWeekly,
    TmdbTrendingDaily,
    TmdbTrendingAllWeekly,
    TmdbTrendingAllDaily,
    TmdbTrendingTvWeekly,
    TmdbTrendingTvDaily,
    TmdbPopular,
    TmdbPopularTv,
    TmdbTopRatedMovies,
    TmdbTopRatedTv,
    UserRecommendation,
    UsersRecentlyWatched
}
