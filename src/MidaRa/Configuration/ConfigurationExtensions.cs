/*
 * Extension helpers that turn raw option values into the numbers the search code works with: a
 * percent becomes a 0–1 score, and a per-type priority becomes a multiplicative boost. A
 * null-tolerant lookup also fetches the Seerr styling options from the plugin.
 */
using MidaRa.Configuration.Options;

namespace MidaRa.Configuration;

/// <summary>
/// Extension methods for accessing configuration options from grouped structures
/// </summary>
public static class ConfigurationExtensions
{
    // ========================================
    // MidaRaTypeFiltersUI - Helper Methods
    // ========================================

    /// <summary>
    /// Gets the minimum relevance score (0.0-1.0) from percentage
    /// </summary>
    public static float GetMinimumRelevanceScore(this MidaRaTypeFiltersUI options)
        => options.MinimumRelevancePercent / 100f;

    /// <summary>
    /// Maps priority linearly so that 1 gives 1.0 and 10 gives 2.0; for example, 4 gives 1 + 3/9 ≈
    /// 1.33. There is no clamping, so 0 gives about 0.89 and values above 10 exceed 2.0.
    /// </summary>
    private static float BoostFromPriority(int priority)
        => 1.0f + (priority - 1) / 9f;

    public static float GetMovieBoost(this MidaRaTypeFiltersUI options) => BoostFromPriority(options.MoviePriority);
    public static float GetSeriesBoost(this MidaRaTypeFiltersUI options) => BoostFromPriority(options.SeriesPriority);
    public static float GetEpisodeBoost(this MidaRaTypeFiltersUI options) => BoostFromPriority(options.EpisodePriority);
    public static float GetSeasonBoost(this MidaRaTypeFiltersUI options) => BoostFromPriority(options.SeasonPriority);
    public static float GetPersonBoost(this MidaRaTypeFiltersUI options) => BoostFromPriority(options.PersonPriority);
    public static float GetBoxSetBoost(this MidaRaTypeFiltersUI options) => BoostFromPriority(options.BoxSetPriority);
    public static float GetStudioBoost(this MidaRaTypeFiltersUI options) => BoostFromPriority(options.StudioPriority);

    /// <summary>
    /// Returns SeerrStyleOptions from the plugin's configuration store.
    /// </summary>
    public static SeerrStyleOptions GetSeerrStyleOptions(this Plugin plugin)
    {
        // A null plugin, a null store or a null result all yield a fresh default instance, so
        // callers of this method never receive null.
        return plugin?.GetOptionsStore()?.GetSeerrStyleOptions() ?? new SeerrStyleOptions();
    }
}
