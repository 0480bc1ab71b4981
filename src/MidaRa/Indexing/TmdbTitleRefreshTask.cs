/*
 * Defines the weekly task that refreshes TMDB titles only for movies and series whose premiere
 * date falls within the worker's recent window, by calling TmdbTitleRefreshWorker with recentOnly
 * set to true. It uses the same feature check as the full-library task, which combines the
 * lucid-search option with the license manager's search flag.
 */
using MidaRa.Configuration.Options;
using MidaRa.Search;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MidaRa.Indexing
{
    /// <summary>
    /// Scheduled task that refreshes titles for recently released movies and series
    /// </summary>
    public class TmdbTitleRefreshTask : IScheduledTask, IConfigurableScheduledTask
    {
        private const string TaskCategory = "MidaRa TMDB";
        private readonly ILogger _logger;

        public TmdbTitleRefreshTask(ILogManager logManager)
        {
            _logger = logManager.GetLogger(TaskCategory);
        }

        public string Name => "TMDB Title Refresh";
        public string Description => "Refreshes TMDB titles for movies and series added since the last run.";
        public string Category => TaskCategory;
        public string Key => "MidaRaTmdbTitleRefresh";

        /// <summary>
        /// The task is hidden and disabled together whenever the option check or the license check
        /// fails; a null plugin, options object or license manager counts as inactive.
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

                return opt?.EnableLucidSearch == true &&
                       lic?.IsSearchEnabled == true;
            }
        }

        public Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
        {
            // Skips the worker entirely when inactive, while still reporting 100 percent progress.
            if (!IsFeatureActive)
            {
                progress.Report(100);
                return Task.CompletedTask;
            }

            // The worker also returns early without doing any work when TMDB titles are disabled
            // or the API key is blank, because recent-only runs need TMDB.
            return TmdbTitleRefreshWorker.Run(recentOnly: true, _logger, progress, cancellationToken);
        }

        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
        {
            // The default trigger fires once a week on Sunday, with TimeOfDayTicks set to three
            // hours past midnight.
            yield return new TaskTriggerInfo
            {
                Type = TaskTriggerInfo.TriggerWeekly,
                DayOfWeek = DayOfWeek.Sunday,
                TimeOfDayTicks = TimeSpan.FromHours(3).Ticks
            };
        }
    }
}
