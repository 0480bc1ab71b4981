using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;

namespace MidaRa.Tasks;

/// <summary>
///     Background task that checks for plugin updates.
///     Runs daily at 3 AM to ensure the cached
///     update info stays current.
/// </summary>
public partial class LucidUpdateCheckTask : IScheduledTask, IConfigurableScheduledTask
{
    private readonly ILogger _logger;

    public LucidUpdateCheckTask(ILogManager logManager)
    {
        _logger = logManager.GetLogger(GeneralUiCategory);
    }

    /// <inheritdoc />
    public string Name => TaskName;

    /// <inheritdoc />
    public string Description => TaskDescription;

    /// <inheritdoc />
    public string Category => GeneralUiCategory;

    /// <inheritdoc />
    public string Key => TaskKey;

    /// <inheritdoc />
    public bool IsHidden => false;

    /// <inheritdoc />
    public bool IsEnabled => true;

    /// <inheritdoc />
    public bool IsLogged => true;

    /// <inheritdoc />
    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        return new TaskTriggerInfo[]
        {
            new()
            {
                Type = MediaBrowser.Model.Tasks.TaskTriggerInfo.TriggerDaily,
                TimeOfDayTicks = TimeSpan.FromHours(3).Ticks
            }
        };
    }

    /// <summary>
    ///     Executes the update check task. Queries the update service for available updates,
    ///     caches the result, sends a notification if configured, and installs the update
    ///     if auto-update is enabled.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the task.</param>
    /// <param name="progress">Progress reporter for task completion percentage.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
    {
        // This early exit and the next one return without reporting progress or touching the
        // cache.
        if (Plugin.Instance == null)
        {
            _logger.Warn("Plugin instance not initialized, skipping update check");
            return;
        }

        var updateService = Plugin.Instance.GetUpdateService();
        if (updateService == null)
        {
            _logger.Warn("Update service unavailable — plugin instance may not be initialized");
            return;
        }

        try
        {
            progress.Report(5);

            // Check for updates
            var updateInfo = await updateService.CheckForUpdateAsync(cancellationToken)
                .ConfigureAwait(false);

            progress.Report(20);

            // Cache ALWAYS — even when there's no update — so the UI sees the
            // installed baseline and can show a correct "up to date" state.
            Plugin.Instance!.CachedUpdateInfo = updateInfo;

            // A null result also counts as "no update", and in that case the cache was just set to
            // null.
            if (updateInfo is not { HasUpdate: true })
            {
                _logger.Debug("No updates available, cache initialized");
                progress.Report(100);
                return;
            }

            // Send notification
            SendUpdateNotification(updateInfo);

            // Auto-install if enabled
            var licenseManager = Plugin.Instance!.LicenseManager;
            // A missing license manager is treated the same as auto-update being off.
            if (licenseManager == null || !licenseManager.IsAutoUpdateEnabled)
            {
                _logger.Info($"Version {updateInfo.RemoteVersion} available "
                    + $"(current: {updateInfo.LocalVersion}). Auto-update disabled, skipping install.");
                progress.Report(100);
                return;
            }

            _logger.Info($"Version {updateInfo.RemoteVersion} available "
                + $"(current: {updateInfo.LocalVersion}). Beginning auto-update...");

            // Install the update with progress forwarding
            progress.Report(30);
            // Maps the installer's progress onto the remaining 30–100 range, assuming it reports
            // 0–100; for example, an inner 50 becomes 30 + 50 × 0.7 = 65.
            var innerProgress = new Progress<double>(p => progress.Report(30 + p * 0.7));
            var success = await updateService.InstallUpdateAsync(
                updateInfo, innerProgress, cancellationToken).ConfigureAwait(false);

            // The cache is cleared only on success, so a failed install leaves the pending update
            // visible in the UI.
            if (success)
                // Clear cached update info so UI shows current version
                Plugin.Instance!.CachedUpdateInfo = null;

            progress.Report(100);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged and swallowed, so the task ends quietly. Any other exception
            // is logged and rethrown so the scheduler records the failure.
            _logger.Debug("Update check cancelled");
        }
        catch (Exception ex)
        {
            _logger.ErrorException("Update check task failed", ex);
            throw;
        }
    }

    private void SendUpdateNotification(Models.PluginUpdateInfo updateInfo)
    {
        // Any notification error is logged at debug level and swallowed, so a failed notification
        // never blocks the auto-install that follows.
        try
        {
            var notificationManager = Plugin.Instance?.Resolve<MediaBrowser.Controller.Notifications.INotificationManager>();
            // A null here means the host has no notification manager, which is not an error.
            if (notificationManager is null)
            {
                _logger.Debug(
                    "INotificationManager not registered — host is Jellyfin or EmbySDK build, skipping update notification");
                return;
            }

            var request = new Emby.Notifications.NotificationRequest
            {
                Title = "MidaRa Plugin Update Available",
                Description = $"Version {updateInfo.RemoteVersion} is available. "
                    + $"Currently installed: {updateInfo.LocalVersion}. "
                    + "Enable auto-update in the Licensing page or update manually from Plugins.",
                Date = DateTime.UtcNow,
                Url = "https://updates.example/packages"
            };

            notificationManager.SendNotification(request);
            _logger.Debug("Update notification sent for version " + updateInfo.RemoteVersion);
        }
        catch (Exception ex)
        {
            _logger.Debug("Failed to send update notification: " + ex.Message);
        }
    }
}
