/*
 * Reflection helpers for the Harmony patches: finding a target method by type and parameter names,
 * reading a public property, getting the caller's Emby session, and shaping a result to fit a
 * patched method's return type. The lookups return null when a type, method, property or session
 * is missing.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Logging;

namespace MidaRa.Patching
{
    /// <summary>
    /// Reflection helpers shared by the Harmony patches on Emby's API services.
    /// </summary>
    public static class PatchingHelpers
    {
        public static object? GetPropertyValue(object? obj, string propertyName)
        {
            // Only public instance properties are read. A null object, an unknown name or a null
            // property value all give null.
            return obj?.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(obj);
        }

        public static MethodInfo? ResolveTarget(string typeName, string methodName, string requestTypeName, ILogger logger)
        {
            // Both types are resolved by full name at run time. A type missing from the running
            // Emby version therefore makes the patch unavailable and does not stop the build.
            Type requestType = AccessTools.TypeByName(requestTypeName);
            if (requestType == null)
            {
                logger?.Debug("Missing Emby type: {0}.", requestTypeName);
                return null;
            }

            Type apiType = AccessTools.TypeByName(typeName);
            if (apiType == null)
            {
                logger?.Debug("Missing Emby type: {0}.", typeName);
                return null;
            }

            // Matches only a method taking exactly one parameter of the request type. Overloads
            // with other parameter lists do not match.
            MethodInfo method = AccessTools.Method(apiType, methodName, new[] { requestType });
            if (method == null)
            {
                logger?.Debug("Missing Emby method: {0}.{1}({2}).", typeName, methodName, requestTypeName);
            }

            return method;
        }

        public static SessionInfo? TryGetSession(object service, ILogger? logger)
        {
            try
            {
                // Only services deriving from BaseApiService carry a request. Any exception while
                // resolving the session is logged at debug level and gives null.
                return service is BaseApiService api
                    ? Plugin.Instance?.Resolve<ISessionContext>()?.GetSession(api.Request)
                    : null;
            }
            catch (Exception ex)
            {
                logger?.Debug("The caller's session could not be found: {0}", ex.Message);
                return null;
            }
        }

        public static object WrapForReturnType(object result, MethodInfo originalMethod)
        {
            var returnType = originalMethod?.ReturnType;
            // A null method, or any return type other than Task<T>, returns result unchanged.
            if (returnType == null || !returnType.IsGenericType || returnType.GetGenericTypeDefinition() != typeof(Task<>))
            {
                return result;
            }

            // For Task<SomeResult> this calls Task.FromResult<SomeResult>(result). If result
            // cannot be assigned to that type argument, Invoke throws.
            return typeof(Task).GetMethod(nameof(Task.FromResult))!
                .MakeGenericMethod(returnType.GetGenericArguments()[0])
                .Invoke(null, new[] { result })!;
        }
    }
}
