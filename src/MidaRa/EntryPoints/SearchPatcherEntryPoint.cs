/*
 * Applies runtime patches at server start according to two feature switches from the plugin's
 * general options, and removes them on shutdown. LucidSearch alone gets the item-types and
 * item-details patchers, LucidTop alone gets the two home-section patchers, and both features
 * share the image patcher. Each patcher created is kept in a field so Dispose can call
 * RemovePatches on it; fields stay null for patchers that were not created or were rolled back.
 * The home-section pair is all-or-nothing: the items patcher must succeed before the sections
 * patcher is tried, and a sections failure undoes the items patch.
 */
using MidaRa.Patching;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Logging;
using System;
using System.Threading;

namespace MidaRa.EntryPoints;

/// <summary>
/// Server entry point that applies search type filtering patches on startup
/// </summary>
public class SearchPatcherEntryPoint : IServerEntryPoint
{
    private readonly ILogger _logger;
    private readonly ILogManager _logManager;
    private ItemTypesEndpointPatcher? _itemTypesPatcher;
    private ItemImagesPatcher? _imagePatcher;
    private ItemDetailsPatcher? _detailsPatcher;
    private HomeSectionsPatcher? _homeSectionsPatcher;
    private HomeSectionItemsPatcher? _homeSectionItemsPatcher;
    private int _disposed;

    public SearchPatcherEntryPoint(ILogManager logManager)
    {
        _logManager = logManager;
        _logger = logManager.GetLogger(nameof(SearchPatcherEntryPoint));
        
        // Increment active references to keep plugin alive
        Plugin.Instance?.IncrementActiveReferences();
    }

    public void Run()
    {
        try
        {
            // A missing plugin instance also yields null here, so both cases stop before any
            // patcher is created.
            var options = Plugin.Instance?.GetGeneralOptions();
            if (options == null)
            {
                _logger.Error("[Entry Point] Cannot apply patches - plugin options not available");
                return;
            }

            var searchEnabled = options.EnableLucidSearch;
            var topEnabled = options.EnableLucidTop;

            // If neither feature is enabled, skip patching entirely
            if (!searchEnabled && !topEnabled)
            {
                _logger.Debug("[Entry Point] Neither LucidSearch nor LucidTop enabled, skipping all patches");
                return;
            }

            // Collects names only for patchers whose success is checked; the image and details
            // patchers never appear here.
            var featuresApplied = new System.Collections.Generic.List<string>();

            // ItemTypesEndpointPatcher — only when LucidSearch is enabled
            if (searchEnabled)
            {
                _itemTypesPatcher = new ItemTypesEndpointPatcher(_logManager.GetLogger(nameof(ItemTypesEndpointPatcher)));
                if (_itemTypesPatcher.ApplyPatches())
                {
                    featuresApplied.Add("Search Filtering");
                }
            }

            // ItemImagesPatcher — shared by LucidSearch AND LucidTop
            if (searchEnabled || topEnabled)
            {
                // This patcher and the details patcher use the entry point's own logger rather
                // than a logger named after the patcher.
                _imagePatcher = new ItemImagesPatcher(_logger);
                _imagePatcher.ApplyPatches(); // Non-critical, don't fail if it fails
            }
            
            // ItemDetailsPatcher — only needed by LucidSearch
            if (searchEnabled)
            {
                _detailsPatcher = new ItemDetailsPatcher(_logger);
                _detailsPatcher.ApplyPatches(); // Non-critical, don't fail if it fails
            }
            
            // HomeSectionsPatcher + HomeSectionItemsPatcher — both tied to LucidTop
            if (topEnabled)
            {
                // Both home-section patchers log under the HomeSectionItemsPatcher name.
                var patchLogger = _logManager.GetLogger(nameof(HomeSectionItemsPatcher));
                _homeSectionItemsPatcher = new HomeSectionItemsPatcher(patchLogger);
                if (_homeSectionItemsPatcher.ApplyPatches())
                {
                    _homeSectionsPatcher = new HomeSectionsPatcher(patchLogger);
                    if (_homeSectionsPatcher.ApplyPatches())
                    {
                        featuresApplied.Add("LucidTop Home Sections");
                    }
                    else
                    {
                        patchLogger.Error("[Entry Point] HomeSectionsPatcher failed, rolling back HomeSectionItemsPatcher");
                        // Undoing the items patch keeps the pair consistent, and nulling both
                        // fields stops Dispose from removing them a second time.
                        _homeSectionItemsPatcher.RemovePatches();
                        _homeSectionItemsPatcher = null;
                        _homeSectionsPatcher = null;
                    }
                }
                else
                {
                    patchLogger.Error("[Entry Point] HomeSectionItemsPatcher failed, skipping HomeSectionsPatcher");
                    _homeSectionItemsPatcher = null;
                }
            }

            // Log the features that were applied
            if (featuresApplied.Count > 0)
            {
                _logger.Info($"[Entry Point] Search patching applied: {string.Join(", ", featuresApplied)}");
            }
        }
        catch (Exception ex)
        {
            _logger.ErrorException("[Entry Point] Failed to apply search patches", ex);
        }
    }

    /// <summary>
    /// Removes patches on server shutdown
    /// </summary>
    public void Dispose()
    {
        // Exchange returns the previous value, so only the first call proceeds; later calls return
        // without removing patches or decrementing again.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return; // Already disposed
        }

        // The reference decrement sits outside this try, so it still runs if a RemovePatches call
        // throws, though such a throw skips the remaining removals in this block.
        try
        {
            _itemTypesPatcher?.RemovePatches();
            _itemTypesPatcher = null;
            _imagePatcher?.RemovePatches();
            _imagePatcher = null;
            _detailsPatcher?.RemovePatches();
            _detailsPatcher = null;
            // The sections patcher is removed before the items patcher, which is the reverse of
            // the order Run applied them.
            _homeSectionsPatcher?.RemovePatches();
            _homeSectionsPatcher = null;
            _homeSectionItemsPatcher?.RemovePatches();
            _homeSectionItemsPatcher = null;
        }
        catch (Exception ex)
        {
            _logger.ErrorException("[Entry Point] Failed to remove search patches", ex);
        }

        // Decrement active references
        Plugin.Instance?.DecrementActiveReferences();
    }
}
