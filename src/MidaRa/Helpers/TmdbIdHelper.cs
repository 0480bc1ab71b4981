/*
 * Looks up a provider ID (TMDb by default) on a media item through reflection. The property and
 * method lookups are cached once in static fields and shared by all later calls. GetProviderId
 * tries a ProviderIds dictionary first, then a GetProviderId(string) method, and returns null when
 * both miss or an exception occurs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Entities;

namespace MidaRa.Helpers
{
    /// <summary>
    /// Helper class for working with TMDb provider IDs.
    /// </summary>
    public static class TmdbIdHelper
    {
        private static readonly object _reflectionLock = new();
        /// <summary>
        /// Read outside the lock as a fast path and set only after both lookups have run.
        /// </summary>
        private static bool _reflectionInitialized;
        private static PropertyInfo? _cachedProviderIdsProperty;
        private static MethodInfo? _cachedGetProviderIdMethod;

        /// <summary>
        /// Gets TMDb ID from BaseItem.
        /// </summary>
        /// <param name="item">Media item.</param>
        /// <returns>TMDb ID or null.</returns>
        public static string? GetTmdbId(BaseItem? item)
        {
            // The key is the enum member's name, as produced by ToString.
            return GetProviderId(item, MetadataProvider.Tmdb.ToString());
        }

        /// <summary>
        /// Gets provider ID from BaseItem.
        /// </summary>
        /// <param name="item">Media item.</param>
        /// <param name="providerKey">Provider key (e.g., "Tmdb").</param>
        /// <returns>Provider ID or null.</returns>
        public static string? GetProviderId(BaseItem? item, string providerKey)
        {
            if (item == null)
            {
                return null;
            }

            try
            {
                InitializeReflection(item);

                if (_cachedProviderIdsProperty != null)
                {
                    // The cast yields null if the property is not an IDictionary<string, string>,
                    // so the method fallback is tried instead.
                    var providerIds = _cachedProviderIdsProperty.GetValue(item) as IDictionary<string, string>;
                    if (providerIds != null && providerIds.TryGetValue(providerKey, out var idValue))
                    {
                        return idValue;
                    }
                }

                if (_cachedGetProviderIdMethod != null)
                {
                    var result = _cachedGetProviderIdMethod.Invoke(item, new object[] { providerKey }) as string;
                    // An empty string counts as not found, so null is returned rather than "".
                    if (!string.IsNullOrEmpty(result))
                    {
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the invoked member, is logged at debug
                // level and the method returns null.
                Plugin.Instance?.Logger?.Debug("Error accessing ProviderIds: {0}", ex.Message);
            }

            return null;
        }

        private static void InitializeReflection(BaseItem item)
        {
            if (_reflectionInitialized)
            {
                return;
            }

            lock (_reflectionLock)
            {
                // The second check inside the lock keeps concurrent first callers from
                // initializing twice.
                if (_reflectionInitialized)
                {
                    return;
                }

                try
                {
                    // The members are resolved from this first item's runtime type and reused for
                    // every later item.
                    var itemType = item.GetType();
                    _cachedProviderIdsProperty = itemType.GetProperty("ProviderIds");
                    _cachedGetProviderIdMethod = itemType.GetMethod("GetProviderId", new[] { typeof(string) });
                    // If a lookup throws, the flag stays false, so the next call retries
                    // initialization.
                    _reflectionInitialized = true;
                }
                catch (Exception ex)
                {
                    Plugin.Instance?.Logger?.Debug("Error initializing reflection cache: {0}", ex.Message);
                }
            }
        }
    }
}
