/*
 * Defines the data carried by recommendations: scored items, a generation result, one user's taste
 * profile and per-series play history. UserPreferences holds weighted scores per genre, person,
 * studio and tag in case-insensitive dictionaries, and reports the top-ranked names from them.
 * PlayHistory and SeriesPlayHistory build a series-to-season tree on demand, counting played
 * episodes and tracking the latest play time at both levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MidaRa.Models;

public class RecommendedItem
{
    public Guid ItemId { get; set; }
    public long InternalId { get; set; }
    public string Name { get; set; } = string.Empty;
    public double Score { get; set; }
    public double BaseScore { get; set; }
}

/// <summary>
/// An immutable summary of one generation run: the chosen internal ids, the candidate pool size,
/// how many items were personalised, a mode label and a failure flag.
/// </summary>
public sealed record RecommendationGenerationResult(List<long> ItemIds, int CandidatePoolSize, int PersonalizedItemCount, string Mode, bool Failed);

public class UserPreferences
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public DateTime LastAnalyzed { get; set; }

    /// <summary>
    /// The collection properties are get-only but mutable, so callers fill them in place and never
    /// replace them.
    /// </summary>
    public HashSet<Guid> WatchedItemIds { get; } = new HashSet<Guid>();
    public HashSet<Guid> WatchedSeriesIds { get; } = new HashSet<Guid>();
    public HashSet<long> WatchedInternalIds { get; } = new HashSet<long>();
    public List<Guid> TopWeightedItemIds { get; set; } = new List<Guid>();
    public List<Guid> TopWeightedSeriesIds { get; set; } = new List<Guid>();

    public int TotalWatched { get; set; }
    public int TotalSeriesWatched { get; set; }
    public int TotalGenreOccurrences { get; set; }
    public int TotalRatedWatchedItems { get; set; }

    /// <summary>
    /// Case-insensitive keys make "Drama" and "drama" share one score.
    /// </summary>
    public Dictionary<string, double> GenreScores { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> ActorScores { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> DirectorScores { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> WriterScores { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> ProducerScores { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> StudioScores { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> TagScores { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> GenreWatchRatios { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> AbandonedGenreCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> OfficialRatingCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by series id, mapping each series to a season count.
    /// </summary>
    public Dictionary<Guid, int> SeriesSeasonCount { get; } = new Dictionary<Guid, int>();

    public PlayHistory? PlayHistory { get; set; }

    public IEnumerable<string> GetTopGenres(int n) => Top(GenreScores, n);
    public IEnumerable<string> GetTopActors(int n) => Top(ActorScores, n);
    public IEnumerable<string> GetTopDirectors(int n) => Top(DirectorScores, n);

    /// <summary>
    /// Sorts by score descending, keeps n names and copies them to a list. Ties keep dictionary
    /// order because OrderByDescending is stable, and n of 0 or less gives an empty list.
    /// </summary>
    private static IEnumerable<string> Top(Dictionary<string, double> scores, int n) =>
        scores.OrderByDescending(kvp => kvp.Value).Take(n).Select(kvp => kvp.Key).ToList();
}

public class PlayHistory
{
    public HashSet<long> StartedMovieIds { get; } = new HashSet<long>();
    public Dictionary<long, SeriesPlayHistory> Series { get; } = new Dictionary<long, SeriesPlayHistory>();

    /// <summary>
    /// Gets or creates the entry, so repeated calls for one series return the same instance.
    /// </summary>
    public SeriesPlayHistory StartSeries(long seriesInternalId)
    {
        if (!Series.TryGetValue(seriesInternalId, out var series))
        {
            Series[seriesInternalId] = series = new SeriesPlayHistory();
        }
        return series;
    }
}

public class SeriesPlayHistory
{
    public DateTimeOffset? LastPlayed { get; set; }
    public Dictionary<long, SeasonPlayHistory> PlayedSeasons { get; } = new Dictionary<long, SeasonPlayHistory>();

    /// <summary>
    /// Each call adds one to the season's count, so recording the same episode twice counts it
    /// twice. Both the season's and the series' LastPlayed then move to the later of the old and
    /// new times.
    /// </summary>
    public void RecordPlayedEpisode(long seasonId, DateTimeOffset? lastPlayed)
    {
        if (!PlayedSeasons.TryGetValue(seasonId, out var season))
        {
            PlayedSeasons[seasonId] = season = new SeasonPlayHistory();
        }
        season.PlayedEpisodes++;
        season.LastPlayed = Later(season.LastPlayed, lastPlayed);
        LastPlayed = Later(LastPlayed, lastPlayed);
    }

    /// <summary>
    /// A null a yields b, and a null b keeps a. Otherwise the later time wins, and equal times keep
    /// a, so a null never replaces a known time.
    /// </summary>
    private static DateTimeOffset? Later(DateTimeOffset? a, DateTimeOffset? b) => !a.HasValue || (b.HasValue && b > a) ? b : a;
}

public class SeasonPlayHistory
{
    public int PlayedEpisodes { get; set; }
    public DateTimeOffset? LastPlayed { get; set; }
}

public class PersonData
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}
