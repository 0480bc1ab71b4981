namespace MidaRa.Tasks;

/// <summary>
/// These are user-facing texts for the recommendation task and the Seerr status cleanup task.
/// </summary>
public static class Localization
{
    public const string SuggestedForYou = "Suggested for you";
    public const string RecommendationTaskDescription = "Builds each user's personal recommendation row for the LucidTop home screen.";
    public const string RecoSkippedLicense = "Recommendations skipped: LucidTop is off or not licensed.";
    public const string RecoTaskEngineUnavailable = "Recommendations skipped: the recommendation engine is not available.";
    /// <summary>
    /// This holds no user name. The name has to be appended with a leading space, and
    /// RecoTaskFooter can end the line.
    /// </summary>
    public const string RecoTaskUserFailed = "Recommendations failed for";
    public const string RecoTaskFooter = ".";
    public const string RecoTaskException = "Recommendation task failed";

    public static string RecoTaskBeginParallel(int users) => $"Building recommendations for {users} users";
    /// <summary>
    /// This is a lowercase fragment, for example "up to 4 at once", to be joined to another
    /// message.
    /// </summary>
    public static string RecoTaskParallelMax(int max) => $"up to {max} at once";
    public static string RecoTaskGlobalCache(int items) => $"Play counts cached for {items} items";
    public static string RecoTaskFeatureIndex(int genres, int people, int tags, int studios, int popular) =>
        $"Feature index: {genres} genres, {people} people, {tags} tags, {studios} studios, {popular} popular titles";
    public static string RecoTaskUserSection(string userName) => $"Recommendations for {userName}";
    public static string RecoTaskReportWatched(int count) => $"watched {count}";
    public static string RecoTaskReportSeries(int count) => $"series {count}";
    public static string RecoTaskReportPoolCandidate(int count) => $"candidates {count}";
    public static string RecoTaskReportPersonalized(int count) => $"personalized {count}";
    public static string RecoTaskReportMode(string mode) => $"mode {mode}";
    public static string RecoTaskReportOutput(int count) => $"stored {count}";
    /// <summary>
    /// format goes to double.ToString under the current culture. For example, "F1" turns 12.345
    /// into 12.3, and the decimal mark follows the culture.
    /// </summary>
    public static string RecoTaskTimeReport(int success, double seconds, string format) =>
        $"Recommendations built for {success} users in {seconds.ToString(format)} s";
    /// <summary>
    /// This starts with a comma so it can be appended to RecoTaskTimeReport, giving ", 2 failed, 1
    /// skipped".
    /// </summary>
    public static string RecoTaskFailSkippedReport(int failed, int skipped) => $", {failed} failed, {skipped} skipped";

    public const string SeerrStatusCleanupTaskName = "Seerr status cleanup";
    public const string SeerrStatusCleanupTaskDescription = "Removes expired Seerr request statuses.";
    public const string SeerrStatusCleanupEngineUnavailable = "Seerr status cleanup skipped: the plugin is not loaded.";
    public const string SeerrStatusCleanupTrackerUnavailable = "Seerr status cleanup skipped: the status store is not available.";

    public static string SeerrStatusCleanupEvictedSummary(int evicted, int remaining) =>
        $"Seerr status cleanup removed {evicted} expired entries; {remaining} remain.";
    public static string SeerrStatusCleanupNothingExpired(int remaining) =>
        $"Seerr status cleanup: nothing expired; {remaining} entries kept.";
    /// <summary>
    /// This takes seconds already formatted as text, so the caller picks precision and culture.
    /// </summary>
    public static string ElapsedSeconds(string seconds) => $"{seconds} s";
}
