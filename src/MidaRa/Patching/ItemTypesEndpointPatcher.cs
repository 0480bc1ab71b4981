/*
 * Uses Harmony to put a prefix in front of Emby's items endpoint, so that search requests are
 * answered by the plugin's SearchService. ApplyPatches resolves each target method by reflection
 * and patches it once. RemovePatches undoes every patch registered under this class's Harmony id.
 * At request time the static Prefix checks, in order, for a search term, the feature switch and
 * license, supported item types, endpoint availability and a caller. If any check fails, or
 * anything throws, it returns true and Emby runs its own method; otherwise the search result
 * replaces the method's return value.
 */
using HarmonyLib;
using MidaRa.Api;
using MidaRa.Helpers;
using MidaRa.Services.Core;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Logging;
using System;
using System.Reflection;

namespace MidaRa.Patching
{
    /// <summary>
    /// Answers the server's items request with LucidSearch results when it carries a search term.
    /// </summary>
    public class ItemTypesEndpointPatcher
    {
        /// <summary>
        /// Harmony id under which the patches are registered. RemovePatches unpatches everything
        /// with this id.
        /// </summary>
        private const string HarmonyId = "com.midara.emby.itemtypes";

        /// <summary>
        /// The type, the method and the request type are looked up by full name, so the method is
        /// matched by its single parameter type and not by name alone.
        /// </summary>
        internal static readonly (string TypeName, string MethodName, string RequestTypeName)[] Targets =
        {
            ("Emby.Api.UserLibrary.ItemsService", "Get", "Emby.Api.UserLibrary.GetItems")
        };

        private readonly ILogger _logger;
        private Harmony _harmony;
        /// <summary>
        /// Makes ApplyPatches do nothing after a successful run, so calling it twice does not add a
        /// second prefix.
        /// </summary>
        private bool _isPatched;

        public ItemTypesEndpointPatcher(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool ApplyPatches()
        {
            try
            {
                if (_isPatched)
                {
                    return true;
                }

                _harmony = new Harmony(HarmonyId);
                // Prefix has to stay public and static, because the lookup uses exactly those
                // binding flags.
                var prefix = new HarmonyMethod(typeof(ItemTypesEndpointPatcher).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.Public));
                foreach (var (typeName, methodName, requestTypeName) in Targets)
                {
                    var target = PatchingHelpers.ResolveTarget(typeName, methodName, requestTypeName, _logger);
                    // The list holds a single target, so a null here means nothing has been
                    // patched and _isPatched stays false.
                    if (target == null)
                    {
                        _logger.Error("LucidSearch is not available: this Emby version has no {0}.{1}.", typeName, methodName);
                        return false;
                    }

                    _harmony.Patch(target, prefix: prefix);
                }

                _isPatched = true;
                _logger.Debug("LucidSearch search endpoint enabled.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.ErrorException("LucidSearch search endpoint could not be enabled.", ex);
                return false;
            }
        }

        public void RemovePatches()
        {
            try
            {
                if (_isPatched && _harmony != null)
                {
                    // Removes only patches registered with this Harmony id. Other patches on the
                    // same methods stay in place.
                    _harmony.UnpatchAll(HarmonyId);
                    _isPatched = false;
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException("LucidSearch search endpoint could not be disabled.", ex);
            }
        }

        /// <summary>
        /// Harmony injects __result, __instance and __originalMethod by name and binds request by
        /// parameter name. Returning true runs Emby's method; returning false skips it and returns
        /// __result.
        /// </summary>
        public static bool Prefix(ref object __result, object __instance, object request, MethodInfo __originalMethod)
        {
            var plugin = Plugin.Instance;
            var logger = plugin?.GetLogger(nameof(ItemTypesEndpointPatcher));
            try
            {
                // Requests with no search term, or of another request type, are left entirely to
                // Emby.
                if (!(request is BaseItemsRequest itemsRequest) || string.IsNullOrWhiteSpace(itemsRequest.SearchTerm))
                    return true;

                // If Plugin.Instance is null, this first condition is already true, so past this
                // check plugin is non-null.
                if (plugin?.GetGeneralOptions()?.EnableLucidSearch != true
                    || plugin.LicenseManager?.IsSearchEnabled != true)
                {
                    logger?.Debug("LucidSearch is disabled or unlicensed; Emby answers the search.");
                    return true;
                }

                // Requests that name item types the type filter cannot serve, or that
                // EmbyRequestRules reports as unavailable, go to Emby.
                if (new TypeFilterService().HasUnsupportedTypes(itemsRequest.IncludeItemTypes)
                    || !EmbyRequestRules.IsAvailable(__instance))
                    return true;

                // If no user can be resolved for the request, Emby answers.
                var user = EmbyRequestRules.Caller(__instance, itemsRequest.UserId, autoRevertToLoggedInUser: true);
                if (user == null)
                    return true;

                // The prefix is synchronous, so the async search is waited on here and the request
                // thread blocks until it ends. The user id is passed in "N" format: 32 hex digits
                // with no hyphens.
                var result = new SearchService
                {
                    LibraryManager = plugin.Resolve<ILibraryManager>(),
                    UserManager = plugin.Resolve<IUserManager>(),
                    Logger = logger
                }.GetSearchHints(
                    itemsRequest.SearchTerm,
                    itemsRequest.Limit,
                    user.Id.ToString("N"),
                    itemsRequest.IncludeItemTypes,
                    itemsRequest.Fields,
                    itemsRequest.StartIndex,
                    itemsRequest.ParentId,
                    itemsRequest.EnableUserData,
                    itemsRequest.EnableTotalRecordCount,
                    EmbyRequestRules.RequestToken(__instance)).GetAwaiter().GetResult();

                // If Emby's method returns Task<T>, the result is wrapped in a completed task so
                // __result fits the declared return type.
                __result = PatchingHelpers.WrapForReturnType(result, __originalMethod);
                return false;
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog("lucidsearch-request-failed", TimeSpan.FromMinutes(10)))
                    logger?.ErrorException("LucidSearch could not answer the search; Emby answers it.", ex);
                // Any exception hands the request back to Emby. The error is logged only when the
                // ten-minute throttle key allows it.
                return true;
            }
        }
    }
}
