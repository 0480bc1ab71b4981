using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Configuration.Options;
using MidaRa.Models;
using MidaRa.Services.LucidPush;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;

namespace MidaRa.Tasks;

/// <summary>
///     Runs scheduled LucidPush rules on their schedule from a recurring
///     15-minute trigger, and removes rules whose auto-delete horizon has passed.
/// </summary>
public partial class LucidPushScheduledTask : IScheduledTask, IConfigurableScheduledTask
{
    private readonly ILogger _logger;

    /// <summary>
    ///     First-run lookback window. The 15-minute cadence plus this window
    ///     guards against missed runs (e.g. if the host was restarting when
    ///     a scheduled time elapsed).
    /// </summary>
    private static readonly TimeSpan FirstRunWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    ///     Upper bound for the detection window. After a longer gap (server
    ///     downtime overnight, suspend/resume) the window falls back to
    ///     FirstRunWindow instead of catching up missed runs.
    /// </summary>
    private static readonly TimeSpan MaxWindow = TimeSpan.FromHours(2);

    private static readonly string[] ScheduleTimeFormats = { @"hh\:mm", @"h\:mm" };

    /// <summary>
    /// Local time of the previous run, held in memory only. It is null after a restart, so the
    /// first run looks back FirstRunWindow.
    /// </summary>
    private DateTime? _lastRunLocal;

    /// <summary>
    ///     Firing-slot tracker: ruleId -> the local date a run was fired for,
    ///     so a timed rule fires at most once per scheduled day. In-memory only.
    /// </summary>
    private readonly Dictionary<string, string> _scheduledFiredDays = new(StringComparer.OrdinalIgnoreCase);

    public LucidPushScheduledTask(MediaBrowser.Model.Logging.ILogManager logManager)
    {
        _logger = logManager.GetLogger(LucidPushCategory);
    }

    public string Name => TaskName;
    public string Description => TaskDescription;
    public string Category => LucidPushCategory;
    public string Key => TaskKey;
    /// <summary>
    /// Hidden and enabled follow the same feature state, so turning the feature off both hides and
    /// stops the task.
    /// </summary>
    public bool IsHidden => !IsFeatureActive;
    public bool IsEnabled => IsFeatureActive;
    public bool IsLogged => true;

    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() => new[]
    {
        new TaskTriggerInfo
        {
            // The 15-minute interval matches FirstRunWindow, so a first run after a restart covers
            // one full interval.
            Type = TaskTriggerInfo.TriggerInterval,
            IntervalTicks = TimeSpan.FromMinutes(15).Ticks
        }
    };

    public Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
    {
        // Local time, because ScheduleTime is a wall-clock time and ScheduleDays compares local
        // days of the week.
        var now = DateTime.Now;
        // Compare rule times against the last time the trigger ran, capped to
        // MaxWindow; otherwise fall back to FirstRunWindow of history.
        var windowStart = ComputeDetectionWindowStart(_lastRunLocal, now);
        // Advanced before the checks below. A run that exits early because the feature is off
        // still spends its window, so slots missed while disabled never fire later.
        _lastRunLocal = now;

        try
        {
            var engine = Plugin.Instance?.LucidPushEngine;
            if (engine is null || !IsFeatureActive)
            {
                // Either the engine is unavailable or the admin disabled the
                // feature since the last trigger — flush any buffered logs and
                // exit without running anything.
                engine?.Flush();
                progress.Report(100);
                return Task.CompletedTask;
            }

            var options = Plugin.Instance?.GetOptionsStore().GetLucidPushOptions();
            if (options is null)
            {
                progress.Report(100);
                return Task.CompletedTask;
            }

            // Runs before firing. Expired rules are already gone from options.Rules and cannot
            // fire in this run.
            RemoveExpiredRules(options, engine);

            // Day-only rules have no ScheduleTime. They are due on every run on a matching day and
            // skip the once-per-day tracker.
            var fired = RunScheduledRules(engine, options.Rules, windowStart, now, cancellationToken);
            engine.Flush();

            if (fired > 0)
                _logger.Info($"Fired {fired} scheduled rule(s)");
        }
        catch (Exception ex)
        {
            // The window is not spent: the next run covers this run's slots again.
            _lastRunLocal = windowStart;
            _logger.ErrorException("LucidPush scheduled task failed", ex);
            throw;
        }

        progress.Report(100);
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Evaluates the rules against the detection window, firing due ones.
    ///     Returns the number of rules that fired.
    /// </summary>
    internal int RunScheduledRules(LucidPushEngine engine,
        IEnumerable<LucidPushRule> rules, DateTime windowStart, DateTime now,
        CancellationToken cancellationToken)
    {
        var fired = 0;

        foreach (var rule in rules)
        {
            // Cancellation surfaces through the catch in Execute, which rewinds the window. Rules
            // that already fired are not undone.
            cancellationToken.ThrowIfCancellationRequested();

            if (!rule.Enabled) continue;
            if (rule.Trigger != LucidPushTrigger.Scheduled) continue;
            if (!IsRuleScheduledDue(rule, windowStart, now, out var firedSlot))
                continue;

            if (!string.IsNullOrWhiteSpace(rule.ScheduleTime))
            {
                // Invariant culture keeps the day key independent of the host's calendar and
                // digits.
                var slotDay = firedSlot.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                lock (_scheduledFiredDays)
                {
                    // Check and record happen under one lock. The day is recorded before
                    // FireRuleNow, so a slot that fires nothing or throws is still marked for that
                    // day.
                    if (_scheduledFiredDays.TryGetValue(rule.Id, out var firedSlotDay) && firedSlotDay == slotDay)
                        continue;
                    _scheduledFiredDays[rule.Id] = slotDay;
                }
            }

            // Only counted when FireRuleNow reports more than zero.
            if (engine.FireRuleNow(rule) > 0)
                fired++;
        }

        return fired;
    }

    /// <summary>
    ///     Strips rules past their [CreatedUtc + AutoDeleteAfterDays] horizon,
    ///     deletes their data, logs each one and persists the options.
    /// </summary>
    private void RemoveExpiredRules(LucidPushOptions options, LucidPushEngine engine)
    {
        var utcNow = DateTime.UtcNow;
        // AutoDeleteAfterDays of zero or less disables expiry. A MinValue CreatedUtc never
        // expires. Example: 3 days means removal on the first run at least 72 hours after
        // CreatedUtc.
        var toRemove = options.Rules
            .Where(r => r.AutoDeleteAfterDays > 0
                        && r.CreatedUtc != DateTime.MinValue
                        && utcNow >= r.CreatedUtc.AddDays(r.AutoDeleteAfterDays)).ToList();
        if (toRemove.Count == 0)
            return;

        foreach (var rule in toRemove)
        {
            // Matching by Id ignores case, so every rule sharing that Id is removed.
            options.Rules.RemoveAll(r => string.Equals(r.Id, rule.Id, StringComparison.OrdinalIgnoreCase));
            engine.DeleteRuleData(rule.Id);
            _logger.Info(
                $"Auto-expired LucidPush rule {rule.Name} (horizon {rule.AutoDeleteAfterDays}d past CreatedUtc)");
        }

        // Options are persisted only when at least one rule was removed.
        Plugin.Instance?.GetOptionsStore().SetLucidPushOptions(options);
    }

    internal static DateTime ComputeDetectionWindowStart(DateTime? lastRunLocal, DateTime now)
    {
        // A last run at or after now (clock moved back) or older than MaxWindow is ignored.
        // Example: last 10:00, now 10:15 gives 10:00. Last 07:00, now 10:15 gives 10:00, which is
        // now minus 15 minutes.
        if (lastRunLocal is { } lastRun && lastRun < now && now - lastRun <= MaxWindow)
            return lastRun;

        return now - FirstRunWindow;
    }

    /// <summary>
    ///     True when the rule's schedule has a slot inside (windowStart, now].
    ///     <paramref name="firedSlot"/> receives the local date of that slot.
    /// </summary>
    internal static bool IsRuleScheduledDue(LucidPushRule rule, DateTime windowStart, DateTime now,
        out DateTime firedSlot)
    {
        // Day-only rules report today as their slot.
        firedSlot = now.Date;

        // An unparseable day list makes the rule never due. An empty list means every day.
        if (!TryParseScheduleDays(rule.ScheduleDays, out var days))
            return false;

        if (string.IsNullOrWhiteSpace(rule.ScheduleTime))
            return days.Count == 0 || days.Contains(now.DayOfWeek);

        if (!TryParseScheduleTime(rule.ScheduleTime, out var timeOfDay))
            return false;

        // Walks back to windowStart's date so a window crossing midnight still finds yesterday's
        // slot. Example: window 23:50 to 00:05 with time 23:55 fires with yesterday's date. The
        // exclusive start and inclusive end mean a boundary slot belongs to one run only.
        for (var day = now.Date; day >= windowStart.Date; day = day.AddDays(-1))
        {
            var slot = day + timeOfDay;
            if (slot > windowStart && slot <= now && (days.Count == 0 || days.Contains(day.DayOfWeek)))
            {
                firedSlot = day;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts "07:30" and "7:30". Anything of one day or more is rejected.
    /// </summary>
    internal static bool TryParseScheduleTime(string value, out TimeSpan timeOfDay)
    {
        timeOfDay = default;
        return !string.IsNullOrWhiteSpace(value)
               && TimeSpan.TryParseExact(value.Trim(), ScheduleTimeFormats,
                   System.Globalization.CultureInfo.InvariantCulture, out timeOfDay)
               && timeOfDay < TimeSpan.FromDays(1);
    }

    internal static bool TryParseScheduleDays(string value, out HashSet<DayOfWeek> days)
    {
        days = new HashSet<DayOfWeek>();
        if (string.IsNullOrWhiteSpace(value))
            return true;

        // Days are separated by commas or semicolons and must be full DayOfWeek names in any case,
        // such as "monday; Friday". One unknown name, like "Mon", fails the whole list. Duplicates
        // collapse in the set.
        foreach (var part in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var name = part.Trim();
            if (name.Length == 0)
                continue;

            var matches = Enum.GetValues<DayOfWeek>()
                .Where(d => string.Equals(d.ToString(), name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 0)
                return false;

            days.Add(matches[0]);
        }

        return true;
    }

    private static bool IsFeatureActive
    {
        get
        {
            var plugin = Plugin.Instance;
            var generalOptions = plugin?.GetGeneralOptions();
            var licensed = plugin?.LicenseManager?.IsLucidPushEnabled ?? false;
            // Non-short-circuit, but gives the same result as &&.
            return (generalOptions?.EnableLucidPush ?? false) & licensed;
        }
    }
}
