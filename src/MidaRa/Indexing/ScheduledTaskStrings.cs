/*
 * Holds the name, key and log texts of the LucidSearch index scheduled task. The format strings
 * take positional arguments: {0} the document count, {1:F1} the elapsed seconds with one decimal
 * (12.34 prints as 12.3) and {2} the number of unreadable items. The last two texts are plain
 * error messages, not log templates.
 */
namespace MidaRa.Indexing
{
    internal static class ScheduledTaskStrings
    {
        public const string TaskName = "Build LucidSearch index";
        public const string TaskDescription = "Rebuilds the LucidSearch index from the whole library.";
        public const string TaskCategory = "MidaRa";
        /// <summary>
        /// A fixed key that identifies the task, separate from its display name.
        /// </summary>
        public const string TaskKey = "MidaRaSearchIndex";

        public const string LogIndexingTaskSkippedFeatureDisabled = "LucidSearch index task skipped: search is disabled or unlicensed";
        public const string LogIndexingTaskAlreadyRunningSkipping = "LucidSearch index task already running; skipped";
        public const string LogBackgroundScanTaskStarted = "LucidSearch index task started";
        public const string LogSearchEngineNotAvailable = "LucidSearch index task: search engine not available";
        /// <summary>
        /// Needs three arguments, while LogScanCompletedStat below needs two.
        /// </summary>
        public const string LogScanCompletedWithSkipsFormat = "LucidSearch index built: {0} documents in {1:F1}s ({2} items could not be read)";
        public const string LogScanCompletedStat = "LucidSearch index built: {0} documents in {1:F1}s";
        public const string LogBackgroundScanTaskCancelled = "LucidSearch index task cancelled";
        public const string LogBackgroundScanTaskFailed = "LucidSearch index task failed";

        public const string SearchEngineNotAvailable = "Search engine not available";
        public const string LibraryManagerNotAvailable = "Library manager not available";
    }
}
