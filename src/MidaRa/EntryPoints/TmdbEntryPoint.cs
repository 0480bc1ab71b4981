/*
 * Startup hook that makes sure the plugin has a virtual-section data store under the server's data
 * path. It then checks whether the plugin already exposes a TMDB service, and only logs at debug
 * level when it does not. It creates nothing for TMDB itself. Like the other entry points, it
 * raises the plugin's reference count in its constructor and lowers it once in Dispose.
 */
using MidaRa.Services.Tmdb;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Logging;
using System;
using System.IO;
using System.Threading;

namespace MidaRa.EntryPoints;

/// <summary>
/// Entry point to initialize TMDB service after plugin is ready
/// </summary>
public class TmdbEntryPoint : IServerEntryPoint
{
    private readonly ILogger _logger;
    private readonly ILibraryManager _libraryManager;
    private readonly IApplicationPaths _applicationPaths;
    private readonly ILogManager _logManager;
    private int _disposed;

    public TmdbEntryPoint(
        ILogManager logManager,
        ILibraryManager libraryManager,
        IApplicationPaths applicationPaths)
    {
        _logManager = logManager;
        _logger = logManager.GetLogger(nameof(TmdbEntryPoint));
        _libraryManager = libraryManager;
        _applicationPaths = applicationPaths;
        
        // Increment active references to keep plugin alive
        Plugin.Instance?.IncrementActiveReferences();
    }

    public void Run()
    {
        try
        {
            var plugin = Plugin.Instance;
            if (plugin == null)
            {
                _logger.Warn("[Entry Point] Plugin instance not available");
                return;
            }

            // Initialize VirtualSectionDataStore if not already set
            if (plugin.VirtualSectionDataStore == null)
            {
                // This uses the same check and path as RecommendationEntryPoint, so whichever Run
                // executes first creates the store and the other keeps it.
                var dataPath = Path.Combine(_applicationPaths.DataPath, "MidaRa");
                var dataStore = new MidaRa.Services.VirtualSections.VirtualSectionDataStore(_logManager.GetLogger(nameof(MidaRa.Services.VirtualSections.VirtualSectionDataStore)), dataPath);
                plugin.SetVirtualSectionDataStore(dataStore);
            }

            // Check that TMDB service is available
            var tmdbService = plugin.TmdbApiService;
            if (tmdbService == null)
            {
                _logger.Debug("[Entry Point] TMDB service not available from plugin instance");
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so server startup continues.
            _logger.ErrorException("[Entry Point] Failed to initialize", ex);
        }
    }

    /// <summary>
    /// The Interlocked guard on _disposed lets only the first call decrement the reference count.
    /// </summary>
    public void Dispose()
    {
        // Ensure idempotent disposal
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Plugin.Instance?.DecrementActiveReferences();
        }
    }
}
