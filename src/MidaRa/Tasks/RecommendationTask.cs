/*
 * Runs a scheduled job that rebuilds the recommendation section of each eligible user. It filters
 * users by policy, builds a play-count cache over all users and a feature index from that cache,
 * installs the index on the engine, and reads the section limit and media filter once. Users are
 * then processed concurrently, with a semaphore capping how many run at once. Each user gets
 * preferences analysed, an impression-day map advanced when the last refresh predates today,
 * recommendations generated, and the result stored with a fresh timestamp. Once the outer try
 * block is entered, the engine's run caches are released however the run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Models;
using MidaRa.Services.Recommendations;
using MidaRa.Services.VirtualSections;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;

namespace MidaRa.Tasks;

public class RecommendationTask : IScheduledTask, IConfigurableScheduledTask
{
    /// <summary>
    /// Half the processor count, kept between 1 and 4: 6 cores give 3, 16 give 4, and 1 core gives
    /// 0, which is raised to 1.
    /// </summary>
    static readonly int MaxParallelUsers = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));

    readonly ILogger _logger;

    // Plancher garanti des spares offerts par la generation des recommandations.
    const int MinRecommendationSpares = 5;

    public RecommendationTask(ILogManager logManager)
    {
        _logger = logManager.GetLogger(LucidTag.PluginName);
    }

    public string Name => $"{LucidTag.PluginPrefix}{Localization.SuggestedForYou}";
    public string Description => Localization.RecommendationTaskDescription;
    public string Category => LucidTag.PluginName;
    public string Key => LucidTag.TaskKeyRecommendation;
    /// <summary>
    /// Recomputed on every read, so the task is shown and enabled only while both conditions below
    /// hold.
    /// </summary>
    public bool IsHidden => !IsFeatureActive;
    public bool IsEnabled => IsFeatureActive;
    public bool IsLogged => true;

    /// <summary>
    /// Both the EnableLucidTop option and the Recommendations license right must be true; a missing
    /// plugin instance, options object or license counts as off.
    /// </summary>
    static bool IsFeatureActive
    {
        get
        {
            var opts = Plugin.Instance?.GetGeneralOptions();
            var license = Plugin.Instance?.LicenseManager;
            return (opts?.EnableLucidTop ?? false) && (license?.Rights.Recommendations ?? false);
        }
    }

    /// <summary>
    /// One daily trigger, four hours into the day.
    /// </summary>
    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        return new[]
        {
            new TaskTriggerInfo
            {
                Type = TaskTriggerInfo.TriggerDaily,
                TimeOfDayTicks = TimeSpan.FromHours(4).Ticks
            }
        };
    }

    public async Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
    {
        // Reports 100 so a run skipped for this reason still appears completed.
        if (!IsFeatureActive)
        {
            _logger.Debug(Localization.RecoSkippedLicense);
            progress.Report(100);
            return;
        }

        if (Plugin.Instance is null)
        {
            _logger.Warn(Localization.RecoTaskEngineUnavailable);
            return;
        }

        var recommendationEngine = Plugin.Instance.RecommendationEngine;
        var dataStore = Plugin.Instance.VirtualSectionDataStore;
        if (recommendationEngine is null || dataStore is null)
        {
            _logger.Warn(Localization.RecoTaskEngineUnavailable);
            progress.Report(100);
            return;
        }

        try
        {
            var stopwatch = Stopwatch.StartNew();
            // The unfiltered list is kept because the global play-count cache below is built from
            // every user, including skipped ones.
            var allUsers = recommendationEngine.GetAllUsers().ToList();

            var lucidTopOpts = Plugin.Instance.GetOptionsStore()?.GetLucidTopOptions();
            // Both skip rules default to on when the options store or its options are missing.
            var skipDisabled = lucidTopOpts?.SkipDisabledUsers ?? true;
            var skipNoPlayback = lucidTopOpts?.SkipUsersWithoutPlayback ?? true;

            var users = allUsers;
            var skippedUsers = 0;
            if (skipDisabled || skipNoPlayback)
            {
                users = allUsers
                    .Where(u =>
                    {
                        // A user with no Policy is kept: the null check makes IsDisabled false,
                        // and a null EnableMediaPlayback is not equal to false.
                        if (skipDisabled && (u.Policy?.IsDisabled ?? false)) return false;
                        if (skipNoPlayback && u.Policy?.EnableMediaPlayback == false) return false;
                        return true;
                    })
                    .ToList();
                skippedUsers = allUsers.Count - users.Count;
            }

            _logger.Debug($"{Localization.RecoTaskBeginParallel(users.Count)} [{Localization.RecoTaskParallelMax(MaxParallelUsers)}]");

            // Cache global construit une seule fois avant la boucle sur les utilisateurs.
            var sharedPlayCountCache = recommendationEngine.BuildGlobalPlayCountCache(allUsers, cancellationToken);
            _logger.Debug(Localization.RecoTaskGlobalCache(sharedPlayCountCache.Count));

            // Index des features construit une seule fois en debut de tache.
            var featureIndex = recommendationEngine.BuildFeatureIndex(sharedPlayCountCache, cancellationToken);
            // Installed on the engine before any GenerateRecommendations call, so all users share
            // the same index.
            recommendationEngine.SetFeatureIndex(featureIndex);
            _logger.Debug(Localization.RecoTaskFeatureIndex(featureIndex.Genres.Count, featureIndex.People.Count, featureIndex.Tags.Count, featureIndex.Studios.Count, featureIndex.PopularCandidates.Count));

            // Une seule config HomeSections pour toute la tache (ne depend pas de l'utilisateur).
            var section = Plugin.Instance.GetOptionsStore()?.GetHomeSectionsOptions()?.Sections?
                .FirstOrDefault(b => b.Type == VirtualSectionType.UserRecommendation);
            // MaxItems defaults to 20 and is clamped to 1..100; the spares below are half of that
            // with a floor of 5, e.g. 30 gives 15 spares while 6 gives 3, raised to 5.
            var recoLimit = Math.Clamp(section?.MaxItems ?? 20, 1, 100);

            // Spares : la moitie du stock vise, plancher MinRecommendationSpares.
            var recoSpares = Math.Max(MinRecommendationSpares, recoLimit / 2);

            // Filtre media des listes recommandees.
            var recoMediaFilter = section?.MediaTypeFilter ?? TmdbMediaTypeFilter.Both;

            // Read once before any user writes, so each user is compared against the previous
            // run's refresh time.
            var lastRunBySection = dataStore.GetLastRefreshUtc();
            // Local date; the stored UTC time is converted to local before its date is compared.
            var today = DateTime.Now.Date;

            var processedCount = 0;
            var successCount = 0;
            var failCount = 0;
            var concurrencyLimiter = new SemaphoreSlim(MaxParallelUsers, MaxParallelUsers);

            // WaitAsync sits outside the try, so a cancellation while waiting throws without
            // calling Release on a slot that was never acquired.
            async Task ProcessUserAsync(User user)
            {
                await concurrencyLimiter.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var preferences = recommendationEngine.AnalyzeUserPreferences(user);
                    var sectionKey = $"{LucidTag.SectionKeyPrefixRecommendation}{user.Id}";
                    var existingShownDays = dataStore.GetShownDays(sectionKey);

                    // Avancement du jour d'impression si la derniere generation est anterieure a aujourd'hui.
                    var lastRunKnown = lastRunBySection.TryGetValue(sectionKey, out var lastGenUtc);
                    // With no stored time the day advances; a last run late yesterday also
                    // advances it; a run earlier today reuses the stored map, or an empty one if
                    // none exists.
                    var needsAdvance = !lastRunKnown || lastGenUtc.ToLocalTime().Date < today;
                    var effectiveShownDays = needsAdvance
                        ? RecommendationEngine.AdvanceImpressionDay(existingShownDays)
                        : (existingShownDays ?? new Dictionary<long, int>());

                    var result = await recommendationEngine.GenerateRecommendations(
                        user, preferences, recoLimit, sharedPlayCountCache, effectiveShownDays,
                        recoMediaFilter, recoSpares).ConfigureAwait(false);

                    // A failed result is counted, and the section data, its refresh time and the
                    // shown-days map stay as they were.
                    if (result.Failed)
                    {
                        // Echec reel : on ne persiste rien et on ne touche pas lastRefreshUtc.
                        Interlocked.Increment(ref failCount);
                        return;
                    }

                    // An empty result keeps a copy of the effective map; otherwise only the first
                    // recoLimit ids, not the spares, are passed to NextImpressionMap.
                    var finalShownDays = result.ItemIds.Count == 0
                        ? new Dictionary<long, int>(effectiveShownDays)
                        : RecommendationEngine.NextImpressionMap(effectiveShownDays, result.ItemIds.Take(recoLimit).ToList());

                    // Every returned id is stored, spares included, with the current UTC time as
                    // the new refresh time.
                    dataStore.SetSectionData(sectionKey, result.ItemIds, DateTime.UtcNow, finalShownDays);
                    Interlocked.Increment(ref successCount);
                    _logger.Debug($"{Localization.RecoTaskUserSection(user.Name)} [{Localization.RecoTaskReportWatched(preferences.TotalWatched)}, {Localization.RecoTaskReportSeries(preferences.TotalSeriesWatched)}, {Localization.RecoTaskReportPoolCandidate(result.CandidatePoolSize)}, {Localization.RecoTaskReportPersonalized(result.PersonalizedItemCount)}, {Localization.RecoTaskReportMode(result.Mode)}, {Localization.RecoTaskReportOutput(result.ItemIds.Count)}]");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so WhenAll and the task end; any other exception
                    // only counts as a failure for this user and leaves the other users running.
                    throw;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref failCount);
                    _logger.Debug(Localization.RecoTaskUserFailed + $" {user.Name} - {ex.Message}");
                }
                finally
                {
                    concurrencyLimiter.Release();
                    // Each finished user raises a shared atomic counter, e.g. the 3rd of 8 reports
                    // 37.5; with no users no task runs, so the division never happens.
                    double total = (double)Interlocked.Increment(ref processedCount) / users.Count * 100.0;
                    progress.Report(total);
                }
            }

            try
            {
                // Select invokes every local function at once; each then waits on the semaphore
                // for its turn.
                var tasks = users.Select(ProcessUserAsync).ToList();
                await Task.WhenAll(tasks).ConfigureAwait(false);
                stopwatch.Stop();
                var report = Localization.RecoTaskTimeReport(successCount, stopwatch.Elapsed.TotalSeconds, "0.00");
                // The fail and skip counts are appended only when one of them is nonzero.
                if (failCount > 0 || skippedUsers > 0)
                {
                    report += Localization.RecoTaskFailSkippedReport(failCount, skippedUsers);
                }
                _logger.Info(report + Localization.RecoTaskFooter);
                progress.Report(100);
            }
            finally
            {
                concurrencyLimiter?.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Other errors are logged and the run is reported as complete instead of failing the
            // task.
            _logger.ErrorException($"{Localization.RecoTaskException} - ", ex);
            progress.Report(100);
        }
        finally
        {
            // Also runs after cancellation or an error, so run-wide caches do not outlive the run.
            recommendationEngine.ReleaseRunCaches();
        }
    }
}
