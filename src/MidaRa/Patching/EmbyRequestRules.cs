/*
 * Looks up BaseApiService members by name and signature so request handling can reuse the server's
 * own user resolution and DTO option building. The three lookups run once, when the class is first
 * used. IsAvailable reports whether all three were found and the service is a BaseApiService, and
 * callers check it first, because Caller and DtoOptions throw InvalidOperationException otherwise.
 * RequestToken reads the request's cancellation token by property name and falls back to None.
 */
using HarmonyLib;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Net;
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace MidaRa.Patching
{
    /// <summary>
    /// Uses the server's own request rules for the account in the request instead
    /// of re-implementing its authentication or parental-rating checks here.
    /// </summary>
    internal static class EmbyRequestRules
    {
        /// <summary>
        /// Overloads are told apart by their parameter types. If no method matches, this is null
        /// and IsAvailable returns false.
        /// </summary>
        private static readonly MethodInfo UserByGuid = AccessTools.Method(
            typeof(BaseApiService),
            "GetUserForRequest",
            new[] { typeof(Guid), typeof(bool) });

        private static readonly MethodInfo UserByString = AccessTools.Method(
            typeof(BaseApiService),
            "GetUserForRequest",
            new[] { typeof(string), typeof(bool) });

        private static readonly MethodInfo DtoOptionsFor = AccessTools.Method(
            typeof(BaseApiService),
            "GetDtoOptions",
            new[] { typeof(IAuthorizationContext), typeof(object) });

        internal static bool IsAvailable(object service) =>
            service is BaseApiService
            && UserByGuid != null
            && UserByString != null
            && DtoOptionsFor != null;

        /// <summary>
        /// The flag is passed unchanged to the server method. HomeSectionItemsPatcher passes true.
        /// </summary>
        internal static User Caller(
            object service,
            Guid requestedUserId,
            bool autoRevertToLoggedInUser) =>
            Call<User>(UserByGuid, service, requestedUserId, autoRevertToLoggedInUser);

        internal static User Caller(
            object service,
            string requestedUserId,
            bool autoRevertToLoggedInUser) =>
            Call<User>(UserByString, service, requestedUserId, autoRevertToLoggedInUser);

        internal static DtoOptions DtoOptions(object service, object request)
        {
            var apiService = (BaseApiService)service;
            // If the server returns null, a default DtoOptions is used, so callers always get an
            // instance.
            return Call<DtoOptions>(
                DtoOptionsFor,
                service,
                apiService.AuthorizationContext,
                request) ?? new MediaBrowser.Controller.Dto.DtoOptions();
        }

        internal static CancellationToken RequestToken(object service)
        {
            // A failed property read, a missing Request, or a value that is not a token all give
            // CancellationToken.None.
            try
            {
                var request = PatchingHelpers.GetPropertyValue(service, "Request");
                return request == null
                    ? CancellationToken.None
                    : PatchingHelpers.GetPropertyValue(request, "CancellationToken") is CancellationToken token
                        ? token
                        : CancellationToken.None;
            }
            catch
            {
                return CancellationToken.None;
            }
        }

        private static T Call<T>(MethodInfo method, object service, params object[] args)
            where T : class
        {
            if (method == null || !(service is BaseApiService))
                throw new InvalidOperationException("Emby's request rules are not available");

            try
            {
                return (T)method.Invoke(service, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrows the server's own exception with its original stack trace instead of the
                // reflection wrapper. The throw after it is never reached; it only lets the catch
                // block end in a throw, as C# requires.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
