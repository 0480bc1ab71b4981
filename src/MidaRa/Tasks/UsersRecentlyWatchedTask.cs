using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Configuration.Options;
using MidaRa.Models;
using MidaRa.Services.VirtualSections;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Tasks;

namespace MidaRa.Tasks;

/// <summary>
/// Scheduled task that pre-computes the Users Recently Watched virtual section data.
/// Stores ranked BaseItem IDs in the VirtualSectionDataStore.
///
///   1. Iterates all users
///   2. Queries each user's recently played movies and episodes
///   3. Merges results across users, keeping the latest watch date per item
///   4. Stores ranked unique BaseItem IDs in VirtualSectionDataStore
/// </summary>
public class UsersRecentlyWatchedTask : IScheduledTask, IConfigurableScheduledTask
{
    /// <summary>
    /// MaxParallelUsers below works out as: 1 processor gives 0, raised to 1; 6 processors give 3;
    /// 16 processors are capped at 4.
    /// </summary>
    private readonly ILogger _logger;
    
    // Parallelization configuration: limit concurrent user processing to avoid overwhelming the DB,
    // default half of processors with a max of 4.
    private static readonly int MaxParallelUsers = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
    
    public UsersRecentlyWatchedTask(ILogManager logManager)
    {
        _logger = logManager.GetLogger(nameof(UsersRecentlyWatchedTask));
    }
    
    /// <inheritdoc />
    public string Name => Lang.UsersRecentlyWatched_TaskName;

    /// <inheritdoc />
    public string Description => Lang.UsersRecentlyWatched_TaskDescription;

    /// <inheritdoc />
    public string Category => nameof(UsersRecentlyWatchedTask);

    /// <inheritdoc />
    public string Key => Lang.UsersRecentlyWatched_TaskKey;

    /// <inheritdoc />
    // Invisible to end users entirely when its feature is off.
    public bool IsHidden => !IsFeatureActive;

    /// <inheritdoc />
    public bool IsEnabled => IsFeatureActive;

    /// <summary>
    /// The plugin option and the licence must both be true. A null plugin, options or licence
    /// manager counts as inactive, so IsHidden and IsEnabled always change together.
    /// </summary>
    private static bool IsFeatureActive =>
        Plugin.Instance?.GetGeneralOptions()?.EnableLucidTop == true
        && Plugin.Instance?.LicenseManager?.IsLucidTopEnabled == true;

    /// <inheritdoc />
    public bool IsLogged => true;

    /// <inheritdoc />
    public IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        return new[]
        {
            new TaskTriggerInfo
            {
                Type = TaskTriggerInfo.TriggerDaily,
                // Run at 6:00 AM every day.
                TimeOfDayTicks = TimeSpan.FromHours(6).Ticks
            }
        };
    }

    /// <inheritdoc />
    public async Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
    {
        // Do nothing when the feature isn't active.
        if (!IsFeatureActive)
        {
            // Every early exit still reports 100 so the run ends as complete. It returns before
            // SetSectionData, so stored section data is left untouched.
            _logger.Debug(Lang.UsersRecentlyWatched_TaskInactive);
            progress.Report(100);
            return;
        }

        var plugin = Plugin.Instance;
        if (plugin == null)
        {
            _logger.Warn(Lang.UsersRecentlyWatched_TaskPluginUnavailable);
            progress.Report(100);
            return;
        }

        var libraryManager = plugin.Resolve<ILibraryManager>();
        var userManager = plugin.Resolve<IUserManager>();
        var userDataManager = plugin.Resolve<IUserDataManager>();
        var dataStore = plugin.VirtualSectionDataStore;

        // If any one service is missing, nothing is queried and nothing is stored.
        if (libraryManager == null || userManager == null || userDataManager == null || dataStore == null)
        {
            _logger.Warn(Lang.UsersRecentlyWatched_TaskPluginUnavailable);
            progress.Report(100);
            return;
        }

        var sectionConfig = plugin.GetOptionsStore()?.GetHomeSectionsOptions()?.Sections
            ?.FirstOrDefault(c => c.Type == VirtualSectionType.UsersRecentlyWatched);
        // Falls back to 30 when there is no section options store or no UsersRecentlyWatched
        // section.
        var maxItems = sectionConfig?.MaxItems ?? 30;

        // Users are listed once, before the timer starts, so listing time is not in the logged
        // elapsed seconds.
        var users = userManager.GetUsers(new UserQuery()).Items.ToList();

        var stopwatch = Stopwatch.StartNew();
        var itemFailures = 0;
        var userFailures = 0;
        string? firstItemFailure = null;

        progress.Report(5);

        // Thread-safe accumulator for latest watch date per item across all users.
        var merged = new ConcurrentDictionary<long, DateTime>();

        // Configure parallel processing with cancellation support.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = MaxParallelUsers,
            CancellationToken = cancellationToken
        };

        // Process all users' recently-played movies and episodes across every library,
        // sorted by last played date descending.
        await Task.Run(() => Parallel.ForEach(users, parallelOptions, user =>
        {
            try
            {
                // Each user contributes at most maxItems * 5 played items (150 at the default 30).
                // The merged result is cut back to maxItems after deduplication across users.
                var recentPlayed = libraryManager.GetItemsResult(new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { BaseItemKind.Movie.ToString(), BaseItemKind.Episode.ToString() },
                    Recursive = true,
                    User = user,
                    IsPlayed = true,
                    OrderBy = new[] { (ItemSortBy.DatePlayed, SortOrder.Descending) },
                    Limit = maxItems * 5,
                    EnableTotalRecordCount = false
                }).Items;

                foreach (var item in recentPlayed)
                {
                    // This check sits outside the inner try, so cancellation reaches the outer
                    // rethrow instead of counting as an item failure. Execute then throws before
                    // anything is stored.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        var userData = userDataManager.GetUserData(user, item);
                        // Played items without a last played date are skipped without counting as
                        // failures.
                        if (userData?.LastPlayedDate is null)
                        {
                            continue;
                        }

                        // Keep the most recent watch date per item across users.
                        var playedAt = userData.LastPlayedDate.Value.UtcDateTime;
                        // Keyed by InternalId, so an item two users watched keeps the later date.
                        // UTC conversion makes dates with different offsets comparable. Under
                        // contention the update delegate may run more than once; it only takes the
                        // maximum, so repeats give the same result.
                        merged.AddOrUpdate(item.InternalId, playedAt, (_, existing) =>
                            playedAt > existing ? playedAt : existing);
                    }
                    catch (Exception ex)
                    {
                        // Counters are shared by parallel user bodies, hence Interlocked.
                        Interlocked.Increment(ref itemFailures);
                        // Only sets the message while it is still null, so the first failure
                        // recorded wins and later ones are only counted.
                        Interlocked.CompareExchange(ref firstItemFailure, ex.Message, null);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failed user query counts once. Items that user already merged before the
                // failure stay in the result.
                Interlocked.Increment(ref userFailures);
                _logger.Debug(Lang.UsersRecentlyWatched_TaskUserFailed + user.Name + ": " + ex.Message);
            }
        }), cancellationToken);

        // Progress goes from 5 straight to 80 with no per-user steps. If nothing was merged, an
        // empty list is still passed to SetSectionData.
        progress.Report(80);

        // Sort by last watched date (most recent first) and take top N.
        var ranked = merged
            .OrderByDescending(kvp => kvp.Value)
            .Take(maxItems)
            .Select(kvp => kvp.Key)
            .ToList();

        // Store in data store.
        dataStore.SetSectionData(
            SectionTypeMapping.ToDataStoreKey(VirtualSectionType.UsersRecentlyWatched),
            ranked
        );

        stopwatch.Stop();

        // The user figure excludes failed users: 5 users with 1 failure logs 4.
        var summary = Lang.UsersRecentlyWatched_TaskComplete + ranked.Count + Lang.UsersRecentlyWatched_TaskCollected + (users.Count - userFailures) + Lang.UsersRecentlyWatched_TaskUsers + stopwatch.Elapsed.TotalSeconds.ToString(Lang.UsersRecentlyWatched_TaskElapsedFormat) + Lang.UsersRecentlyWatched_TaskSeconds;

        // The failure counts are appended only when at least one user or item failed.
        if (userFailures > 0 || itemFailures > 0)
        {
            summary += Lang.UsersRecentlyWatched_TaskUserFailures + userFailures + Lang.UsersRecentlyWatched_TaskItemFailures + itemFailures + Lang.UsersRecentlyWatched_TaskFailures;
        }

        _logger.Info(summary + Lang.UsersRecentlyWatched_TaskFullStop);

        if (firstItemFailure != null)
        {
            // Logs the total item failure count, but only the first message captured.
            _logger.Debug(Lang.UsersRecentlyWatched_TaskFirstFailure + itemFailures + Lang.UsersRecentlyWatched_TaskItemsError + firstItemFailure + Lang.UsersRecentlyWatched_TaskFullStop);
        }

        progress.Report(100);
    }
}
