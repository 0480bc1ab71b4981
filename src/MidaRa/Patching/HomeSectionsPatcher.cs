/*
 * Hooks Emby's home-screen section request with a Harmony postfix, so that the plugin's configured
 * rows are added to the sections Emby returns. ApplyPatches looks up the target method by name
 * through reflection and attaches Postfix, guarded by a flag so it patches only once;
 * RemovePatches undoes it by Harmony id. On each request the postfix checks the requesting user,
 * the plugin's enabled and license state and the row options. It then builds one section object
 * per configured row that has data and splices them into the result at their configured positions.
 * Sections are created and filled by reflection because their type is only found at run time, and
 * static fields cache that type for every call.
 */
using HarmonyLib;
using MidaRa.Configuration.Options;
using MidaRa.Helpers;
using MidaRa.Models;
using MidaRa.Services.License;
using MidaRa.Services.VirtualSections;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MidaRa.Patching
{
    public class HomeSectionsPatcher
    {
        // Harmony patch for Emby's home-screen service.

        internal static readonly (string TypeName, string MethodName, string ParamTypeName) Target =
            (
                "Emby.Api.UserLibrary.ContentService",
                "Get",
                "Emby.Api.UserLibrary.GetHomeSections"
            );

        private readonly ILogger _logger;
        /// <summary>
        /// Created on each ApplyPatches call that gets past the already-patched check;
        /// RemovePatches unpatches only when it is non-null and the patch took.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Set only after Harmony.Patch succeeds; it makes repeat ApplyPatches calls return true
        /// without patching again, and it gates RemovePatches.
        /// </summary>
        private bool _isPatched;
        /// <summary>
        /// Shared by every Postfix call: overwritten with the element type read from each result,
        /// and used as a cache by ResolveContentSectionType when a result's element type cannot be
        /// read.
        /// </summary>
        private static Type _contentSectionType;
        /// <summary>
        /// Filled the first time a result's element type has a Query property, and kept from then
        /// on.
        /// </summary>
        private static Type _queryType;

        public HomeSectionsPatcher(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns true when the patch is in place after the call and false otherwise; every
        /// failure is logged and swallowed, so callers only ever see the boolean.
        /// </summary>
        public bool ApplyPatches()
        {
            try
            {
                if (_isPatched)
                {
                    _logger.Debug("LucidTop home screen rows are already enabled.");
                    return true;
                }

                // The same id is passed to UnpatchAll in RemovePatches, so the two strings must
                // stay equal or removal will not find these patches.
                _harmony = new Harmony("com.midara.emby.homesections");

                // Returns null after logging which type or method could not be found, so nothing
                // is patched on an Emby build that lacks them.
                MethodInfo targetMethod = ResolveTargetMethod();
                if (targetMethod == null)
                {
                    return false;
                }

                // Postfix is found by name with public and static binding flags, so it must stay
                // public static or this lookup returns null.
                var postfixMethod = typeof(HomeSectionsPatcher)
                    .GetMethod(nameof(Postfix), BindingFlags.Public | BindingFlags.Static);

                if (postfixMethod == null)
                {
                    _logger.Error("LucidTop home screen rows are not available because the plugin installation is incomplete.");
                    return false;
                }

                try
                {
                    // Harmony runs Postfix after every call of the target, handing it the return
                    // value as __result and the service object as __instance, and binding the
                    // request argument to the target parameter of the same name.
                    _harmony.Patch(targetMethod, postfix: new HarmonyMethod(postfixMethod));
                    _isPatched = true;
                    _logger.Debug("LucidTop home screen rows enabled.");
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("LucidTop home screen rows could not be enabled.", ex);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Covers failures before patching, such as in the Harmony constructor or in method
                // resolution.
                _logger.ErrorException("LucidTop home screen rows could not be enabled.", ex);
                return false;
            }
        }

        /// <summary>
        /// Does nothing when no patch is in place; a failing unpatch is logged, not thrown, and
        /// leaves _isPatched true.
        /// </summary>
        public void RemovePatches()
        {
            try
            {
                if (_isPatched && _harmony != null)
                {
                    _harmony.UnpatchAll("com.midara.emby.homesections");
                    _isPatched = false;
                    _logger.Debug("LucidTop home screen rows disabled.");
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("LucidTop home screen rows could not be disabled.", ex);
            }
        }

        private MethodInfo ResolveTargetMethod()
        {
            // The parameter type is resolved first because the method is picked by its exact
            // parameter list, so an overload with any other parameter type is not matched.
            Type paramType = AccessTools.TypeByName(Target.ParamTypeName);
            if (paramType == null)
            {
                _logger.Error("LucidTop home screen rows are not available: this Emby version is not supported.");
                _logger.Debug("Missing Emby type: " + Target.ParamTypeName + ".");
                return null;
            }

            Type apiType = AccessTools.TypeByName(Target.TypeName);
            if (apiType == null)
            {
                _logger.Error("LucidTop home screen rows are not available: this Emby version is not supported.");
                _logger.Debug("Missing Emby type: " + Target.TypeName + ".");
                return null;
            }

            MethodInfo method = AccessTools.Method(apiType, Target.MethodName, new Type[] { paramType });
            if (method == null)
            {
                _logger.Error("LucidTop home screen rows are not available: this Emby version is not supported.");
                _logger.Debug("Missing Emby method: ContentService.Get(GetHomeSections).");
                return null;
            }

            return method;
        }

        /// <summary>
        /// Assigning __result through the ref parameter is how the changed section list reaches
        /// Emby's caller; it is only assigned at the very end, so any exception before that leaves
        /// Emby's own response untouched.
        /// </summary>
        public static void Postfix(ref object __result, object __instance, object request)
        {
            try
            {
                // May be null while the plugin instance is not set, which is why every log call in
                // this method uses the null-conditional operator.
                var pluginLogger = Plugin.Instance?.GetLogger("LucidTop");

                // Resolve the requesting user first. Administrators browsing
                // Emby's admin surfaces (for example Trakt's account page)
                // request the home screen of an Emby account that may have no
                // media access at all; our rows must not appear there.
                string userId = PatchingHelpers.GetPropertyValue(request, "UserId") as string;
                if (string.IsNullOrEmpty(userId))
                {
                    // Fallback when the request carries no UserId; the returned session is used
                    // without a null check, and its UserId may still be empty.
                    userId = PatchingHelpers.TryGetSession(__instance, pluginLogger).UserId;
                }

                var plugin = Plugin.Instance;
                if (plugin == null)
                {
                    pluginLogger?.Debug("LucidTop is not ready yet; home screen rows were not added.");
                    return;
                }

                // Comparing with true treats missing options or a missing license manager the same
                // as disabled.
                bool pluginEnabled = plugin.GetGeneralOptions()?.EnableLucidTop == true;
                bool licenseValid = plugin.LicenseManager?.IsLucidTopEnabled == true;
                if (!pluginEnabled || !licenseValid)
                {
                    pluginLogger?.Debug("LucidTop is disabled or unlicensed; home screen rows were not added.");
                    return;
                }

                // The access check runs only for ids that parse as a Guid and match a known user;
                // an empty, unparseable or unknown id skips it and rows are still added.
                if (!string.IsNullOrEmpty(userId) && Guid.TryParse(userId, out var parsedUserId))
                {
                    var user = plugin.Resolve<IUserManager>()?.GetUserById(parsedUserId);
                    if (user != null && !HasLibraryReadAccess(user))
                    {
                        pluginLogger?.Debug("Home screen rows were not added for {0}: the user has no library access.", user.Name);
                        return;
                    }
                }

                var options = plugin.GetOptionsStore()?.GetHomeSectionsOptions();
                if (options == null)
                {
                    pluginLogger?.Debug("LucidTop home screen rows are not configured.");
                    return;
                }

                // Suppress sections for features the license doesn't include.
                var rights = plugin.LicenseManager?.Rights ?? LicenseRights.None;
                // AllowedSections trims the configured rows to the license rights; with no license
                // manager, LicenseRights.None is used.
                var sections = options.Sections == null ? null : rights.AllowedSections(options.Sections);
                // LogThrottle keys limit each warning to about once per hour, so a broken setting
                // does not log on every home-screen request.
                if (sections == null && LogThrottle.ShouldLog("lucidtop-home-sections-config-missing", TimeSpan.FromHours(1)))
                {
                    pluginLogger?.Warn("LucidTop home screen row settings could not be read. Check and save the LucidTop settings.");
                }
                if (sections == null)
                {
                    // An empty list lets the method continue with no rows to add rather than stop
                    // here.
                    sections = new List<VirtualSectionConfig>();
                }

                if (__result == null)
                {
                    pluginLogger?.Debug("Home screen rows were not added because Emby returned no home screen.");
                    return;
                }

                Type resultType = __result.GetType();

                // Determine element type: ContentSection[] or List<ContentSection>
                Type elementType = null;
                // For example, a ContentSection[] result gives ContentSection from the array, a
                // List<ContentSection> gives its generic argument, and any other non-empty IList
                // gives the runtime type of its first item.
                if (resultType.IsArray)
                {
                    elementType = resultType.GetElementType();
                }
                else if (resultType.IsGenericType && typeof(IList).IsAssignableFrom(resultType))
                {
                    elementType = resultType.GetGenericArguments()[0];
                }
                else if (__result is IList resultList && resultList.Count > 0)
                {
                    elementType = resultList[0]?.GetType();
                }

                if (elementType == null)
                {
                    // Reached for results such as an empty non-generic list, where no element type
                    // can be read from the result itself.
                    elementType = ResolveContentSectionType();
                }

                if (elementType == null)
                {
                    if (LogThrottle.ShouldLog("lucidtop-home-content-section-unknown", TimeSpan.FromHours(1)))
                    {
                        pluginLogger?.Warn("LucidTop home screen rows could not be added: this Emby version is not supported.");
                    }
                    return;
                }

                // Overwritten on every successful call, so the cache holds the element type of the
                // latest result.
                _contentSectionType = elementType;

                if (_queryType == null)
                {
                    var queryProp = elementType.GetProperty("Query");
                    if (queryProp != null)
                    {
                        _queryType = queryProp.PropertyType;
                    }
                }

                // Convert to mutable list
                var list = ConvertToMutableList(__result, elementType);
                // Null means the result is not an IList at all, so there is nowhere to insert
                // rows.
                if (list == null)
                {
                    if (LogThrottle.ShouldLog("lucidtop-home-result-not-mutable", TimeSpan.FromHours(1)))
                    {
                        pluginLogger?.Warn("LucidTop home screen rows could not be added: this Emby version returned an unsupported home screen format.");
                    }
                    return;
                }

                var dataStore = plugin.VirtualSectionDataStore;
                if (dataStore == null)
                {
                    if (LogThrottle.ShouldLog("lucidtop-home-data-not-ready", TimeSpan.FromHours(1)))
                    {
                        pluginLogger?.Warn("LucidTop data is not ready yet; home screen rows were not added.");
                    }
                    return;
                }

                // Create the LucidTop rows that have data. TMDB rows only
                // appear after LucidTop has content to show them with.
                // Sections with no data yet are skipped silently; the next run
                // after their first refresh picks them up automatically.
                var created = new List<(VirtualSectionConfig config, object section)>();
                // Each row has its own try block, so one row that fails to build does not stop the
                // rows after it.
                foreach (var config in sections)
                {
                    try
                    {
                        bool hasData = false;
                        switch (config.Type)
                        {
                            case VirtualSectionType.UserRecommendation:
                                // Counted as having data without asking the data store.
                                hasData = true;
                                break;
                            case VirtualSectionType.TmdbTrendingAllWeekly:
                            case VirtualSectionType.TmdbTrendingAllDaily:
                            case VirtualSectionType.UsersRecentlyWatched:
                            case VirtualSectionType.TmdbPopular:
                            case VirtualSectionType.TmdbPopularTv:
                            case VirtualSectionType.TmdbTopRatedMovies:
                            case VirtualSectionType.TmdbTopRatedTv:
                            case VirtualSectionType.TmdbTrendingWeekly:
                            case VirtualSectionType.TmdbTrendingTvWeekly:
                            case VirtualSectionType.TmdbTrendingDaily:
                            case VirtualSectionType.TmdbTrendingTvDaily:
                                // The data store returns the item ids cached for this row type;
                                // null or empty means the row is skipped until a later refresh
                                // fills it.
                                var itemIds = dataStore.GetTmdbSection(config.Type);
                                hasData = itemIds != null && itemIds.Count > 0;
                                break;
                            default:
                                // An unknown type leaves hasData false, so the row is skipped
                                // after the throttled warning.
                                if (LogThrottle.ShouldLog("lucidtop-home-section-type-unknown", TimeSpan.FromHours(1)))
                                {
                                    pluginLogger?.Warn("A LucidTop home screen row has an unsupported type. Check and save the LucidTop settings.");
                                }
                                break;
                        }

                        if (!hasData)
                        {
                            continue;
                        }

                        // userId goes into the section id, so the same row type gets a different
                        // id per user.
                        var section = CreateContentSection(elementType, config, pluginLogger, userId);
                        if (section == null)
                        {
                            if (LogThrottle.ShouldLog("lucidtop-home-section-create-null", TimeSpan.FromHours(1)))
                            {
                                pluginLogger?.Warn("A LucidTop home screen row could not be created: this Emby version is not supported.");
                            }
                            continue;
                        }
                        created.Add((config, section));
                    }
                    catch (Exception ex)
                    {
                        if (LogThrottle.ShouldLog("lucidtop-home-section-create-failed", TimeSpan.FromHours(1)))
                        {
                            pluginLogger?.ErrorException("A LucidTop home screen row could not be created.", ex);
                        }
                    }
                }

                // Insert at positive positions (ascending); negative → end.
                var positive = created
                    .Where(s => s.config.InsertPosition >= 0)
                    .OrderBy(s => s.config.InsertPosition)
                    .ToList();
                // Sorted from -1 downward, so a row at -1 is appended before a row at -2, and the
                // row at -2 ends up last.
                var negative = created
                    .Where(s => s.config.InsertPosition < 0)
                    .OrderByDescending(s => s.config.InsertPosition)
                    .ToList();

                int addedCount = 0;
                for (int i = 0; i < positive.Count; i++)
                {
                    // Adding i offsets the shift caused by earlier insertions, so each position
                    // counts against Emby's original list: with 5 Emby sections and rows at 0 and
                    // 2, the first goes to index 0 and the second to 2+1 = 3, just before the
                    // section that was at index 2. Positions past the end are clamped to
                    // list.Count and append.
                    int pos = Math.Min(positive[i].config.InsertPosition + i, list.Count);
                    list.Insert(pos, positive[i].section);
                    addedCount++;
                }

                foreach (var item in negative)
                {
                    list.Add(item.section);
                    addedCount++;
                }

                // Rebuilt as an array when Emby returned an array; a list result is handed back as
                // the same list object.
                __result = ConvertFromMutableList(list, elementType, resultType);

                // The skipped count is sections.Count minus addedCount, so it also covers rows
                // dropped for an unknown type or a failed build, not only rows without data.
                pluginLogger?.Debug(
                    "Home screen for {0}: added {1} LucidTop rows, {2} skipped (no data yet).",
                    userId ?? "unknown user", addedCount, sections.Count - addedCount);
            }
            catch (Exception ex)
            {
                // Fetched again because the try block's logger variable is not in scope here.
                var fallbackLogger = Plugin.Instance?.GetLogger("LucidTop");
                if (LogThrottle.ShouldLog("lucidtop-home-postfix-failed", TimeSpan.FromHours(1)))
                {
                    fallbackLogger?.ErrorException("LucidTop home screen rows could not be added.", ex);
                }
            }
        }

        private static object CreateContentSection(
            Type contentSectionType,
            VirtualSectionConfig config,
            ILogger logger,
            string userId = null)
        {
            // Needs a public parameterless constructor; otherwise Activator throws and the
            // caller's per-row catch logs it.
            object section = Activator.CreateInstance(contentSectionType);
            if (section == null)
            {
                if (LogThrottle.ShouldLog("lucidtop-home-section-activation-null", TimeSpan.FromHours(1)))
                {
                    logger?.Warn("A LucidTop home screen row could not be created: this Emby version is not supported.");
                }
                return null;
            }

            // Name and CustomName both get the configured display name; any property the Emby type
            // lacks is skipped with a throttled warning.
            SetPropertySafe(section, "Name", config.DisplayName, logger);
            SetPropertySafe(section, "CustomName", config.DisplayName, logger);
            SetPropertySafe(section, "SectionType", "items", logger);
            string sectionId = SectionIdHelper.GenerateSectionId(config.Type, userId);
            SetPropertySafe(section, "Id", sectionId, logger);

            // Passed as lists so that SetStringArrayProperty can set them whether the property is
            // declared as a string array or a List<string>.
            SetStringArrayProperty(section, "ItemTypes", new List<string> { "Movie", "Series" }, logger);
            SetStringArrayProperty(section, "Monitor", new List<string> { "videoplayback", "markplayed" }, logger);
            SetStringArrayProperty(section, "ExcludedFolders", new List<string>(), logger);

            return section;
        }

        private static void SetPropertySafe(
            object target,
            string propertyName,
            object value,
            ILogger logger)
        {
            try
            {
                // Every failure in this method shares one throttle key, so at most one such
                // warning appears per hour across all properties.
                var prop = target.GetType().GetProperty(propertyName);
                if (prop == null || !prop.CanWrite)
                {
                    if (LogThrottle.ShouldLog("lucidtop-home-property-set-failed", TimeSpan.FromHours(1)))
                    {
                        logger?.Warn("A LucidTop home screen row property could not be set: this Emby version may not be supported.");
                    }
                    return;
                }

                Type propType = prop.PropertyType;
                // Using the underlying type lets nullable enum and numeric properties take the
                // same conversions as their plain forms.
                Type underlyingType = Nullable.GetUnderlyingType(propType) ?? propType;

                // Null-to-nullable: no conversion needed
                if (value == null)
                {
                    // A null for a non-nullable value type is dropped silently, leaving the
                    // property at its default.
                    if (!propType.IsValueType || Nullable.GetUnderlyingType(propType) != null)
                    {
                        prop.SetValue(target, null);
                    }
                    return;
                }

                // String-to-enum: parse by name
                if (underlyingType.IsEnum && value is string enumStr)
                {
                    // Parses case-insensitively by member name; for example, "items" would match
                    // an enum member named Items.
                    if (Enum.TryParse(underlyingType, enumStr, ignoreCase: true, out object parsed))
                    {
                        prop.SetValue(target, parsed);
                    }
                    else
                    {
                        if (LogThrottle.ShouldLog("lucidtop-home-property-set-failed", TimeSpan.FromHours(1)))
                        {
                            logger?.Warn("A LucidTop home screen row property could not be set: this Emby version may not be supported.");
                        }
                    }
                    return;
                }

                // Already assignable
                if (underlyingType.IsAssignableFrom(value.GetType()))
                {
                    prop.SetValue(target, value);
                    return;
                }

                // Numeric or other conversion
                object converted = Convert.ChangeType(value, underlyingType);
                prop.SetValue(target, converted);
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog("lucidtop-home-property-set-failed", TimeSpan.FromHours(1)))
                {
                    logger?.Warn("A LucidTop home screen row property could not be set ({0}).", ex.Message);
                }
            }
        }

        private static void SetStringArrayProperty(
            object target,
            string propertyName,
            List<string> values,
            ILogger logger)
        {
            try
            {
                var prop = target.GetType().GetProperty(propertyName);
                if (prop == null || !prop.CanWrite)
                {
                    if (LogThrottle.ShouldLog("lucidtop-home-property-set-failed", TimeSpan.FromHours(1)))
                    {
                        logger?.Warn("A LucidTop home screen row property could not be set: this Emby version may not be supported.");
                    }
                    return;
                }

                Type propType = prop.PropertyType;

                // A List<string> property gets a fresh copy; any other property type is given a
                // string array, and a type that cannot take one throws and is logged by the catch.
                if (propType == typeof(string[]))
                {
                    prop.SetValue(target, values.ToArray());
                }
                else if (propType == typeof(List<string>))
                {
                    prop.SetValue(target, new List<string>(values));
                }
                else if (propType.IsArray && propType.GetElementType() == typeof(string))
                {
                    prop.SetValue(target, values.ToArray());
                }
                else
                {
                    prop.SetValue(target, values.ToArray());
                }
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog("lucidtop-home-property-set-failed", TimeSpan.FromHours(1)))
                {
                    logger?.Warn("A LucidTop home screen row property could not be set ({0}).", ex.Message);
                }
            }
        }

        private static IList ConvertToMutableList(object result, Type elementType)
        {
            // A result that is not an IList gives null, and the postfix then stops without
            // changing the result.
            if (result is IList list)
            {
                // If it's a fixed-size array, convert to List<T>
                if (result.GetType().IsArray)
                {
                    var newList = (IList)Activator.CreateInstance(
                        typeof(List<>).MakeGenericType(elementType));
                    foreach (var item in list)
                    {
                        newList.Add(item);
                    }
                    return newList;
                }
                // A non-array list is returned as-is, so rows are inserted into Emby's own list
                // object.
                return list;
            }

            return null;
        }

        private static object ConvertFromMutableList(IList list, Type elementType, Type originalType)
        {
            if (originalType.IsArray)
            {
                // Sized to the list after insertion, so the new array holds Emby's sections plus
                // the added rows.
                var array = Array.CreateInstance(elementType, list.Count);
                list.CopyTo(array, 0);
                return array;
            }

            // For List<ContentSection> return as-is
            return list;
        }

        private static Type ResolveContentSectionType()
        {
            // A cached type from an earlier result wins over the name lookup.
            if (_contentSectionType != null)
            {
                return _contentSectionType;
            }

            _contentSectionType = AccessTools.TypeByName("MediaBrowser.Model.Entities.ContentSection");
            if (_contentSectionType == null)
            {
                // A failed lookup is not cached, so the lookup and this debug line repeat on each
                // call that reaches here.
                Plugin.Instance?.GetLogger("LucidTop")?.Debug("Missing Emby type: MediaBrowser.Model.Entities.ContentSection.");
            }
            return _contentSectionType;
        }

        // The user must not be disabled and must have all-folders
        // access or at least one enabled folder.
        private static bool HasLibraryReadAccess(User user)
        {
            var policy = user.Policy;
            if (policy == null)
            {
                // A user without a policy is treated as having access, so rows are still added.
                return true;
            }
            if (policy.IsDisabled)
            {
                return false;
            }
            // For example, a user with EnableAllFolders false and an empty or null EnabledFolders
            // array gets no rows.
            return policy.EnableAllFolders || (policy.EnabledFolders != null && policy.EnabledFolders.Length > 0);
        }
    }
}
