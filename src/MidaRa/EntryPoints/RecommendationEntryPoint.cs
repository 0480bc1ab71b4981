/*
 * Startup hook that builds the recommendation engine when the server calls Run and hands it to the
 * plugin singleton, after making sure the plugin has a virtual-section data store under the
 * server's data path. The engine gets the library, user and user-data managers plus its own
 * logger, and receives the plugin's TMDB service only if one is already set. The constructor and
 * Dispose pair up a reference count on the plugin, and Dispose is guarded so the decrement happens
 * at most once.
 */
using MidaRa.Services.Recommendations;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Logging;
using System;
using System.IO;
using System.Threading;

namespace MidaRa.EntryPoints;

/// <summary>
/// Entry point to initialize recommendation engine after library manager is ready
/// </summary>
public class RecommendationEntryPoint : IServerEntryPoint
{
    private readonly ILogger _logger;
    private readonly ILibraryManager _libraryManager;
    private readonly IUserManager _userManager;
    private readonly IUserDataManager _userDataManager;
    private readonly ILogManager _logManager;
    private readonly IApplicationPaths _applicationPaths;
    /// <summary>
    /// Holds 0 until Dispose runs, then 1; it is an int so Interlocked.Exchange can flip it
    /// atomically.
    /// </summary>
    private int _disposed;

    public RecommendationEntryPoint(
        ILogManager logManager,
        ILibraryManager libraryManager,
        IUserManager userManager,
        IUserDataManager userDataManager,
        IApplicationPaths applicationPaths)
    {
        _logManager = logManager;
        _logger = logManager.GetLogger(nameof(RecommendationEntryPoint));
        _libraryManager = libraryManager;
        _userManager = userManager;
        _userDataManager = userDataManager;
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
                // The store is built only when none is set, so a store already registered, for
                // example by TmdbEntryPoint's Run, is kept rather than replaced.
                var dataPath = Path.Combine(_applicationPaths.DataPath, "MidaRa");
                var dataStore = new MidaRa.Services.VirtualSections.VirtualSectionDataStore(_logManager.GetLogger(nameof(MidaRa.Services.VirtualSections.VirtualSectionDataStore)), dataPath);
                plugin.SetVirtualSectionDataStore(dataStore);
            }

            // Create recommendation engine instance
            var recommendationEngine = new RecommendationEngine(_libraryManager, _userManager, _userDataManager, _logManager.GetLogger(nameof(RecommendationEngine)));
            plugin.SetRecommendationEngine(recommendationEngine);

            // Initialize TMDB service if available
            var tmdbService = plugin.TmdbApiService;
            if (tmdbService != null)
            {
                // The engine is registered before this step, so when the plugin has no TMDB
                // service yet the engine stays registered without one.
                recommendationEngine.SetTmdbApiService(tmdbService);
            }
            else
            {
                _logger.Debug("[Entry Point] TMDB service not available");
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed so server startup continues; steps already done,
            // such as a registered data store, stay in place.
            _logger.ErrorException("[Entry Point] Failed to initialize", ex);
        }
    }

    public void Dispose()
    {
        // Ensure idempotent disposal
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Plugin.Instance?.DecrementActiveReferences();
        }
    }
}
