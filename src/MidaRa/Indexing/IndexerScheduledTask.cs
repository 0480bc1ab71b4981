/*
 * Runs a full rebuild and reindex of the search index as a server scheduled task, but only while
 * the search option is on and the license allows search. A static flag stops overlapping runs of
 * this task. The shared IndexOperationGate semaphore is then held for the whole run, so other
 * index operations using it wait. Each run checks the engine and library manager, rebuilds the
 * index, and lets MediaIndexer walk the library while its 0–100 progress is mapped into this
 * task's range. It then logs the document count, elapsed time and any read failures.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;
using MidaRa.Search;

namespace MidaRa.Indexing
{
    public class IndexerScheduledTask : IScheduledTask, IConfigurableScheduledTask
    {
        /// <summary>
        /// Both fields are static, so the overlap check covers every instance of this task, not
        /// just one object, and the lock guards every read and write of the flag.
        /// </summary>
        private static readonly object _executionLock = new();
        private static bool _isRunning = false;

        private readonly ILogger _logger;

        public IndexerScheduledTask(ILogManager logManager)
        {
            _logger = logManager.GetLogger(ScheduledTaskStrings.TaskCategory);
        }

        public string Name => ScheduledTaskStrings.TaskName;
        public string Description => ScheduledTaskStrings.TaskDescription;
        public string Category => ScheduledTaskStrings.TaskCategory;
        public string Key => ScheduledTaskStrings.TaskKey;
        // Hide the scheduled task from UI when search feature is disabled
        public bool IsHidden => !IsFeatureActive;
        // Disable scheduled task when search feature is disabled
        public bool IsEnabled => IsFeatureActive;
        public bool IsLogged => true;

        /// <summary>
        /// Both the general option and the license check must be true. A missing Plugin instance,
        /// options object or license manager counts as inactive.
        /// </summary>
        private static bool IsFeatureActive
        {
            get
            {
                var generalOpts = Plugin.Instance?.GetGeneralOptions();
                var licenseManager = Plugin.Instance?.LicenseManager;
                return generalOpts?.EnableLucidSearch == true
                    && (licenseManager?.IsSearchEnabled ?? false);
            }
        }

        /// <summary>
        /// Interface entry point; it only reorders the arguments for the private overload.
        /// </summary>
        public Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
        {
            return Execute(progress, cancellationToken);
        }

        private async Task Execute(IProgress<double> progress, CancellationToken cancellationToken)
        {
            // When the feature is inactive the run ends at once and reports 100, so the host sees
            // a finished task rather than one left partway.
            if (!IsFeatureActive)
            {
                _logger.Debug(ScheduledTaskStrings.LogIndexingTaskSkippedFeatureDisabled);
                progress.Report(100);
                return;
            }

            // The check and the set happen under one lock, so two concurrent starts cannot both
            // see false; the later one returns after reporting 100.
            lock (_executionLock)
            {
                if (_isRunning)
                {
                    _logger.Debug(ScheduledTaskStrings.LogIndexingTaskAlreadyRunningSkipping);
                    progress.Report(100);
                    return;
                }
                _isRunning = true;
            }

            bool gateAcquired = false;
            bool failureAlreadyLogged = false;
            try
            {
                // Wait for exclusive access to the index, preventing concurrent scan-task runs.
                await IndexOperationGate.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                // The flag is set only after WaitAsync returns, so a wait cancelled before entry
                // never calls Release on a slot it did not take.
                gateAcquired = true;

                var startedUtc = DateTime.UtcNow;
                _logger.Info(ScheduledTaskStrings.LogBackgroundScanTaskStarted);

                if (Plugin.Instance?.SearchEngine == null)
                {
                    failureAlreadyLogged = true;
                    _logger.Error(ScheduledTaskStrings.LogSearchEngineNotAvailable);
                    throw new InvalidOperationException(ScheduledTaskStrings.SearchEngineNotAvailable);
                }

                progress.Report(5.0);

                var libraryManager = Plugin.Instance.LibraryManager;
                if (libraryManager is null)
                {
                    failureAlreadyLogged = true;
                    _logger.Error(ScheduledTaskStrings.LibraryManagerNotAvailable);
                    throw new InvalidOperationException(ScheduledTaskStrings.LibraryManagerNotAvailable);
                }

                progress.Report(10.0);

                var indexer = new MediaIndexer(libraryManager, Plugin.Instance.SearchEngine, _logger);
                progress.Report(15.0);

                // Rebuild the index so all items are reindexed
                await Plugin.Instance.SearchEngine.RebuildIndexAsync();

                progress.Report(20.0);

                // Example: an indexer report of 50 becomes 20 + 50 × 0.75 = 57.5, and 100 becomes
                // 95, which lines up with the fixed report after the scan.
                var mappedProgress = new ActionProgress(percent =>
                {
                    // Map 0-100% of indexer into 20-95% of background task progress
                    double mapped = 20.0 + (percent * 0.75);
                    progress.Report(mapped);
                });

                // Perform scan
                await indexer.IndexAllAsync(cancellationToken, mappedProgress);

                progress.Report(95.0);

                // Get final statistics
                var stats = indexer.GetStatistics();
                var elapsed = DateTime.UtcNow - startedUtc;

                // The skip count is read only after IndexAllAsync has finished, and it decides
                // whether the completion message also states how many items failed to read.
                if (indexer.LastReadFailureCount > 0)
                {
                    _logger.Info(
                        ScheduledTaskStrings.LogScanCompletedWithSkipsFormat,
                        stats.DocumentCount, elapsed.TotalSeconds, indexer.LastReadFailureCount
                    );
                }
                else
                {
                    _logger.Info(
                        ScheduledTaskStrings.LogScanCompletedStat,
                        stats.DocumentCount, elapsed.TotalSeconds
                    );
                }

                // A cancellation that arrives after the scan returns still ends the run as
                // cancelled through the catch below, instead of reporting 100.
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report(100.0);
            }
            catch (OperationCanceledException)
            {
                // This clause comes before the general catch, so cancellation is logged at Info
                // instead of as a failure, then rethrown so the host sees the task as cancelled.
                _logger.Info(ScheduledTaskStrings.LogBackgroundScanTaskCancelled);
                throw;
            }
            catch (Exception ex)
            {
                // The "scan task failed" log is suppressed when the failure path
                // already logged with Error severity (search engine or library
                // manager not available), so the same condition is not logged twice.
                if (!failureAlreadyLogged)
                {
                    _logger.ErrorException(ScheduledTaskStrings.LogBackgroundScanTaskFailed, ex);
                }
                throw;
            }
            finally
            {
                if (gateAcquired)
                {
                    IndexOperationGate.Gate.Release();
                }

                // The flag is cleared in finally, so a failed or cancelled run does not block
                // later starts.
                lock (_executionLock)
                {
                    _isRunning = false;
                }
            }
        }

        /// <summary>
        /// No trigger is set up by default, so the task does not run on a schedule unless triggers
        /// are added or it is started by hand.
        /// </summary>
        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
        {
            // Intentionally no default triggers.
            return Array.Empty<TaskTriggerInfo>();
        }

        /// <summary>
        /// Progress reporter that invokes the given callback synchronously.
        /// </summary>
        private sealed class ActionProgress : IProgress<double>
        {
            private readonly Action<double> _report;

            public ActionProgress(Action<double> report)
            {
                _report = report;
            }

            /// <summary>
            /// The callback runs directly on the reporting thread. This differs from
            /// Progress&lt;T&gt;, which posts to a captured synchronization context.
            /// </summary>
            public void Report(double value)
            {
                _report(value);
            }
        }
    }
}
