/*
 * Runs a manual-only task that re-resolves TMDB titles for every movie and series by calling
 * TmdbTitleRefreshWorker with recentOnly set to false. Whether the task is visible, enabled and
 * allowed to run depends on one check of the general options and the license manager, read fresh
 * from Plugin.Instance on each access.
 */
using MidaRa.Configuration.Options;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MidaRa.Indexing
{
    /// <summary>
    /// Scheduled task that re-resolves titles for the entire library; not scheduled by default.
    /// </summary>
    public class TmdbTitleForceRefreshTask : IScheduledTask, IConfigurableScheduledTask
    {
        private const string TaskCategory = "MidaRa TMDB";
        private readonly ILogger _logger;

        public TmdbTitleForceRefreshTask(ILogManager logManager)
        {
            _logger = logManager.GetLogger(TaskCategory);
        }

        public string Name => "TMDB Title Force Refresh (Full Library)";
        public string Description => "Re-resolves TMDB titles for every movie and series in the library, ignoring the cooldown.";
        public string Category => TaskCategory;
        public string Key => "MidaRaTmdbTitleForceRefreshFullLibrary";

        /// <summary>
        /// Both flags are recomputed on every read, so changing the option or the license changes
        /// how the task appears without recreating it.
        /// </summary>
        public bool IsHidden => !IsFeatureActive;
        public bool IsEnabled => IsFeatureActive;
        public bool IsLogged => true;

        private static bool IsFeatureActive
        {
            get
            {
                var opt = Plugin.Instance?.GetGeneralOptions();
                var lic = Plugin.Instance?.LicenseManager;

                // A missing plugin instance, options object or license manager yields false rather
                // than throwing, because each null-conditional result is compared with true.
                return opt?.EnableLucidSearch == true &&
                       lic?.IsSearchEnabled == true;
            }
        }

        public Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
        {
            // When the feature is off, the task ends at once, reports 100 percent progress and
            // does no work.
            if (!IsFeatureActive)
            {
                progress.Report(100);
                return Task.CompletedTask;
            }

            return TmdbTitleRefreshWorker.Run(recentOnly: false, _logger, progress, cancellationToken);
        }

        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
        {
            // No default schedule; the task is run manually.
            return Array.Empty<TaskTriggerInfo>();
        }
    }
}
