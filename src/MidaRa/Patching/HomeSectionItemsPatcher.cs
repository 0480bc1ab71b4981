/*
 * Hooks the server's section-items endpoint with a Harmony prefix. Rows whose id belongs to this
 * plugin are filled from the plugin's stored, ordered id lists, and other sections pass through to
 * the server. ApplyPatches resolves the target by name and installs the prefix once, and
 * RemovePatches undoes it by Harmony id. The prefix checks options, license rights and data
 * readiness, and it resolves the caller through EmbyRequestRules. It then loads the listed items
 * that the caller can see, filters and pages them, and returns DTOs wrapped for the original
 * return type.
 */
using HarmonyLib;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Services.License;
using MidaRa.Services.VirtualSections;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Querying;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Movie = MediaBrowser.Controller.Entities.Movies.Movie;
using Series = MediaBrowser.Controller.Entities.TV.Series;
using Episode = MediaBrowser.Controller.Entities.TV.Episode;
using TmdbMediaTypeFilter = MidaRa.Models.TmdbMediaTypeFilter;
using VirtualSectionType = MidaRa.Models.VirtualSectionType;

namespace MidaRa.Patching
{
    /// <summary>
    /// Answers the server's section items request for LucidTop home screen rows
    /// from the plugin's own ordered lists.
    /// </summary>
    public class HomeSectionItemsPatcher
    {
        /// <summary>
        /// Only these item kinds are loaded for a row. Any stored id of another kind is counted as
        /// unavailable.
        /// </summary>
        private static readonly string[] RowItemTypes = { "Movie", "Series", "Episode" };

        /// <summary>
        /// Also listed in EmbyPatchTargets.All. ResolveTarget finds the method by these three
        /// names.
        /// </summary>
        internal static readonly (string TypeName, string MethodName, string RequestTypeName) Target =
            ("Emby.Api.UserLibrary.ContentService",
             "Get",
             "Emby.Api.UserLibrary.GetSectionItems");

        private readonly ILogger _logger;
        private Harmony _harmony;
        /// <summary>
        /// Stops the prefix from being installed twice. It is reset only after a successful
        /// unpatch.
        /// </summary>
        private bool _isPatched = false;

        public HomeSectionItemsPatcher(ILogger logger)
        {
            _logger = logger
                ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool ApplyPatches()
        {
            try
            {
                if (_isPatched)
                {
                    _logger.Debug("LucidTop home screen row items are already enabled.");
                    return true;
                }

                // The same Harmony id is passed to UnpatchAll in RemovePatches, so removal affects
                // only the patches made under this id.
                _harmony = new Harmony("com.midara.emby.homesectionitems");

                var target = PatchingHelpers.ResolveTarget(
                    Target.TypeName,
                    Target.MethodName,
                    Target.RequestTypeName,
                    _logger);

                if (target == null)
                {
                    _logger.Error("LucidTop home screen row items are not available: this Emby version is not supported.");
                    return false;
                }

                // Prefix must stay public and static, or this lookup returns null.
                var prefix = typeof(HomeSectionItemsPatcher).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.Public);
                if (prefix == null)
                {
                    _logger.Error("LucidTop home screen row items are not available because the plugin installation is incomplete.");
                    return false;
                }

                try
                {
                    _harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                    _isPatched = true;
                    _logger.Debug("LucidTop home screen row items enabled.");
                    return true;
                }
                catch (Exception patchEx)
                {
                    _logger.ErrorException(
                        "LucidTop home screen row items could not be enabled.",
                        patchEx);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(
                    "LucidTop home screen row items could not be enabled.",
                    ex);
                return false;
            }
        }

        public void RemovePatches()
        {
            try
            {
                if (_isPatched && _harmony != null)
                {
                    _harmony.UnpatchAll("com.midara.emby.homesectionitems");
                    _isPatched = false;
                    _logger.Debug("LucidTop home screen row items disabled.");
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(
                    "LucidTop home screen row items could not be disabled.",
                    ex);
            }
        }

        /// <summary>
        /// Returning true lets the server's method run; returning false skips it and uses __result.
        /// True is returned only when the request is not for a plugin section, the plugin instance
        /// is missing, or the feature is off or unlicensed. Once the section is known to be the
        /// plugin's, every other path, including exceptions, sets __result to an empty or filled
        /// page and returns false.
        /// </summary>
        public static bool Prefix(ref object __result, object __instance, object request, MethodInfo __originalMethod)
        {
            try
            {
                var logger = Plugin.Instance?.GetLogger("LucidTop");
                var requestedSectionId = PatchingHelpers.GetPropertyValue(request, "SectionId") as string;
                if (string.IsNullOrEmpty(requestedSectionId))
                    return true;

                if (!SectionIdHelper.IsMidaRaSection(requestedSectionId))
                    return true;

                var plugin = Plugin.Instance;
                if (plugin == null)
                    return true;

                // Comparing with != true treats missing options or a missing license manager as
                // disabled.
                if (plugin.GetGeneralOptions()?.EnableLucidTop != true
                    || plugin.LicenseManager?.IsLucidTopEnabled != true)
                {
                    logger?.Debug("LucidTop is disabled or unlicensed; the home screen row was not loaded.");
                    return true;
                }

                var sectionType = SectionIdHelper.ParseSectionType(requestedSectionId);
                if (sectionType == null)
                {
                    if (LogThrottle.ShouldLog(
                            "lucidtop-row-section-id-invalid",
                            TimeSpan.FromHours(1)))
                        logger?.Warn("A LucidTop home screen row could not be loaded because its identifier is invalid.");

                    __result = CreateEmptyResult(__originalMethod);
                    return false;
                }

                var rights = plugin.LicenseManager?.Rights ?? LicenseRights.None;
                var allSections = plugin.GetOptionsStore()?.GetHomeSectionsOptions()?.Sections;
                // A section type that is missing from the options, or that the license rights do
                // not allow, gives an empty row rather than a fallback to the server.
                if (allSections == null
                    || rights.AllowedSections(allSections).All(s => s.Type != sectionType.Value))
                {
                    __result = CreateEmptyResult(__originalMethod);
                    return false;
                }

                var store = plugin.VirtualSectionDataStore;
                var libraryManager = plugin.Resolve<ILibraryManager>();
                var dtoService = plugin.Resolve<IDtoService>();
                if (store == null || libraryManager == null || dtoService == null
                    || !(request is BaseItemsRequest itemsRequest)
                    || !EmbyRequestRules.IsAvailable(__instance))
                {
                    if (LogThrottle.ShouldLog(
                            "lucidtop-row-data-not-ready",
                            TimeSpan.FromHours(1)))
                        logger?.Warn("LucidTop data is not ready yet; the home screen row is empty.");

                    __result = CreateEmptyResult(__originalMethod);
                    return false;
                }

                // The server resolves and checks the account, so its own access rules apply. A
                // null user gives an empty row.
                var user = EmbyRequestRules.Caller(
                    __instance,
                    itemsRequest.UserId,
                    autoRevertToLoggedInUser: true);
                if (user == null)
                {
                    __result = CreateEmptyResult(__originalMethod);
                    return false;
                }

                var isUserRecommendations = sectionType.Value == VirtualSectionType.UserRecommendation;
                IReadOnlyList<long> orderedIds;
                if (isUserRecommendations)
                {
                    var requestedUserId = SectionIdHelper.GetUserIdFromSectionId(requestedSectionId);
                    // Recommendation section ids carry an account id. It must match the resolved
                    // user's id in 32-digit "N" form, with case ignored, so one account cannot
                    // read another account's list.
                    if (!string.Equals(requestedUserId, user.Id.ToString("N"), StringComparison.OrdinalIgnoreCase))
                    {
                        logger?.Debug("A recommendation row was asked for another account; it is empty.");
                        __result = CreateEmptyResult(__originalMethod);
                        return false;
                    }

                    orderedIds = store.GetUserRecommendations(requestedUserId);
                }
                else
                {
                    orderedIds = store.GetTmdbSection(sectionType.Value);
                }

                if (orderedIds == null || orderedIds.Count == 0)
                {
                    logger?.Debug("LucidTop row {0}: returned no items because no data is available yet.", sectionType.Value);
                    __result = CreateEmptyResult(__originalMethod);
                    return false;
                }

                var sectionConfig = allSections.FirstOrDefault(s => s.Type == sectionType.Value);
                // A row falls back to 20 items when the section has no MaxItems value.
                var limit = sectionConfig?.MaxItems ?? 20;
                // Querying as the resolved user limits the results to items that account may see.
                // Ids the query leaves out are counted as unavailable below. Distinct avoids
                // requesting the same id twice.
                var universe = libraryManager.GetUserRootFolder()
                    .GetItemList(new MediaBrowser.Controller.Entities.InternalItemsQuery(user)
                    {
                        Recursive = true,
                        ItemIds = orderedIds.Distinct().ToArray(),
                        IncludeItemTypes = RowItemTypes,
                        GroupByPresentationUniqueKey = false
                    });
                // The results are indexed by internal id so that the stored list, not the query,
                // decides the output order.
                var byId = new Dictionary<long, MediaBrowser.Controller.Entities.BaseItem>(universe.Length);
                foreach (var item in universe)
                    byId[item.InternalId] = item;

                var recommendationEngine = isUserRecommendations
                    ? plugin.RecommendationEngine
                    : null;

                // Example: with a row limit of 20, StartIndex 5 and Limit 10, requestedStart is 5
                // and requestedLimit is 10. A missing or non-positive Limit uses the full row
                // limit, and a negative StartIndex counts as 0.
                var requestedStart = Math.Max(0, itemsRequest.StartIndex ?? 0);
                var limitRequest = itemsRequest.Limit ?? 0;
                var requestedLimit = limitRequest > 0 ? Math.Min(limitRequest, limit) : limit;

                var selected = new List<MediaBrowser.Controller.Entities.BaseItem>(requestedLimit);
                var availableCount = 0;
                var skippedServerSide = 0;
                var unavailable = 0;
                foreach (var id in orderedIds)
                {
                    // The loop stops once limit items have passed the filters, so availableCount
                    // never exceeds the row limit.
                    if (availableCount >= limit)
                        break;

                    if (!byId.TryGetValue(id, out var item))
                    {
                        unavailable++;
                        continue;
                    }

                    // Items that do not match the section's media filter are skipped without being
                    // counted. The Series filter also lets episodes through.
                    if (sectionConfig != null
                        && sectionConfig.MediaTypeFilter != TmdbMediaTypeFilter.Both
                        && !(sectionConfig.MediaTypeFilter == TmdbMediaTypeFilter.Movies && item is Movie)
                        && !(sectionConfig.MediaTypeFilter == TmdbMediaTypeFilter.Series && item is Series or Episode))
                    {
                        continue;
                    }

                    // Only recommendation rows drop titles the person has started. This is checked
                    // at request time, so titles started after the list was built are also left
                    // out.
                    if (recommendationEngine != null && recommendationEngine.HasUserStarted(user, item))
                    {
                        skippedServerSide++;
                        continue;
                    }

                    // Paging runs over filtered items: the first requestedStart passing items are
                    // counted but not taken, and then up to requestedLimit items are taken.
                    // Continuing the example, passing items 5 through 14, counted from 0, are
                    // returned.
                    if (availableCount >= requestedStart && selected.Count < requestedLimit)
                        selected.Add(item);

                    availableCount++;
                }

                if (skippedServerSide > 0)
                    logger?.Debug("LucidTop row {0}: left out {1} titles this person started since the list was built.", sectionType.Value, skippedServerSide);

                var dtoOptions = EmbyRequestRules.DtoOptions(__instance, request);
                var dtos = dtoService.GetBaseItemDtos(
                    selected.ToArray(), dtoOptions, user);

                logger?.Debug(
                    "LucidTop row {0}: returned {1} of {2} items{3}.",
                    sectionType.Value,
                    dtos.Length,
                    limit,
                    unavailable > 0 ? $" ({unavailable} not in this account's libraries or no longer in the library)" : string.Empty);

                // TotalRecordCount is the number of items that passed the filters, capped at the
                // row limit, rather than the length of the stored list. Clients can page against
                // this number.
                var result = new QueryResult<MediaBrowser.Model.Dto.BaseItemDto>
                {
                    Items = dtos,
                    TotalRecordCount = availableCount
                };
                // Wrapped so that __result fits the hooked method's return type.
                __result = PatchingHelpers.WrapForReturnType(result, __originalMethod);
                return false;
            }
            catch (Exception ex)
            {
                var logger = Plugin.Instance?.GetLogger("LucidTop");
                if (LogThrottle.ShouldLog(
                        "lucidtop-row-request-failed",
                        TimeSpan.FromHours(1)))
                    logger?.ErrorException(
                        "A LucidTop home screen row could not be loaded and is empty.",
                        ex);

                // Any failure still replaces the server's answer, with an empty page.
                __result = CreateEmptyResult(__originalMethod);
                return false;
            }
        }

        /// <summary>
        /// Builds the empty page used by every early exit, wrapped the same way as a real result.
        /// </summary>
        private static object CreateEmptyResult(MethodInfo originalMethod)
        {
            var empty = new QueryResult<MediaBrowser.Model.Dto.BaseItemDto>
            {
                Items = Array.Empty<MediaBrowser.Model.Dto.BaseItemDto>(),
                TotalRecordCount = 0
            };

            return PatchingHelpers.WrapForReturnType(empty, originalMethod);
        }
    }
}
