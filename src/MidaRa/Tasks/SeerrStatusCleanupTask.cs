/*
 * Runs a daily job that asks the Seerr status tracker to evict its expired entries, then logs how
 * many were removed, how many remain and the elapsed time. The task is shown and enabled only
 * while the Seerr connection is enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Services.Seerr;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;

namespace MidaRa.Tasks;

/// <summary>
/// Periodic cleanup of the Seerr status cache : delegates the TTL-based eviction to
/// SeerrStatusTracker.Cleanup(). TTL management is delegated entirely to Cleanup ; no
/// threshold is passed here. Only enabled when the Seerr connection is enabled.
/// </summary>
public class SeerrStatusCleanupTask : IScheduledTask, IConfigurableScheduledTask
{
    readonly ILogger _logger;

    public SeerrStatusCleanupTask(ILogManager logManager)
    {
        _logger = logManager.GetLogger(LucidTag.PluginName);
    }

    public string Name => $"{LucidTag.PluginPrefix}{Localization.SeerrStatusCleanupTaskName}";
    public string Description => Localization.SeerrStatusCleanupTaskDescription;
    public string Category => LucidTag.PluginName;
    public string Key => LucidTag.TaskKeySeerrStatusCleanup;
    // Masquee tant que la connexion Seerr est desactivee.
    public bool IsHidden => !IsFeatureActive;
    public bool IsEnabled => IsFeatureActive;
    public bool IsLogged => true;

    /// <summary>
    /// True only when the Seerr options exist and Enabled is set; a missing plugin or options
    /// object counts as disabled.
    /// </summary>
    static bool IsFeatureActive => Plugin.Instance?.GetSeerrOptions()?.Enabled ?? false;

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        return new[]
        {
            new TaskTriggerInfo
            {
                Type = TaskTriggerInfo.TriggerDaily,
                // 3 AM — cleanup of stale status cache entries.
                TimeOfDayTicks = TimeSpan.FromHours(3).Ticks
            }
        };
    }

    public async Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
    {
        // With no plugin instance the run ends as complete, logged only at debug level.
        if (Plugin.Instance is null)
        {
            _logger.Debug(Localization.SeerrStatusCleanupEngineUnavailable);
            progress.Report(100);
            return;
        }

        SeerrStatusTracker? tracker = Plugin.Instance.GetSeerrStatusTracker();
        if (tracker is null)
        {
            _logger.Warn(Localization.SeerrStatusCleanupTrackerUnavailable);
            progress.Report(100);
            return;
        }

        var sw = Stopwatch.StartNew();
        // An intermediate 10 is reported because Cleanup itself reports no progress.
        progress.Report(10);

        // Cleanup runs on the thread pool; the token only prevents it from starting if it is
        // already cancelled and is not passed into Cleanup.
        int evicted = await Task.Run(() => tracker.Cleanup(), cancellationToken);

        sw.Stop();

        // Evictions are logged at info level and an empty pass at debug; tracker.Count is read
        // after cleanup, so it shows the entries that remain.
        if (evicted > 0)
        {
            _logger.Info($"{Localization.SeerrStatusCleanupEvictedSummary(evicted, tracker.Count)} [{Localization.ElapsedSeconds(sw.Elapsed.TotalSeconds.ToString("F2"))}]");
        }
        else
        {
            _logger.Debug($"{Localization.SeerrStatusCleanupNothingExpired(tracker.Count)} [{Localization.ElapsedSeconds(sw.Elapsed.TotalSeconds.ToString("F2"))}]");
        }

        progress.Report(100);
    }
}
