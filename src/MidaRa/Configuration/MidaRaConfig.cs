using MediaBrowser.Model.Plugins;
using MidaRa.Configuration.Options;

namespace MidaRa.Configuration;

/// <summary>
/// Plugin configuration for MidaRa filtering options
/// </summary>
public class MidaRaConfig : BasePluginConfiguration
{
    // ========================================
    // UI Configuration Blocks
    // ========================================
    
    /// <summary>
    /// General plugin settings
    /// </summary>
    public MidaRaGeneralUI General { get; set; } = new();

    /// <summary>
    /// Indexing settings
    /// </summary>
    public MidaRaIndexingUI Indexing { get; set; } = new();

    /// <summary>
    /// Type filtering and prioritization options
    /// </summary>
    public MidaRaTypeFiltersUI TypeFilters { get; set; } = new();

    /// <summary>
    /// LucidSearch TMDB Options
    /// </summary>
    public LucidSearchTmdbUI SearchTmdb { get; set; } = new();

    /// <summary>
    /// Seerr Discovery Integration options
    /// </summary>
    public SeerrOptions Seerr { get; set; } = new();

    /// <summary>
    /// LucidSeerr browse grid styling defaults
    /// </summary>
    public SeerrStyleOptions SeerrStyleOptions { get; set; } = new();

    /// <summary>
    /// LucidTop General Settings
    /// </summary>
    public LucidTopGeneralUI LucidTop { get; set; } = new();

    /// <summary>
    /// Singleton LucidTop sections
    /// </summary>
    public LucidTopSectionsUI LucidTopSections { get; set; } = new();

    /// <summary>
    /// LucidFlow Settings
    /// </summary>
    public LucidFlowOptions LucidFlow { get; set; } = new();

    /// <summary>
    /// LucidPush Settings
    /// </summary>
    public LucidPushOptions LucidPush { get; set; } = new();

    /// <summary>
    /// Home screen section visibility and ordering settings
    /// Controls which sections appear, their order, and item counts
    /// </summary>
    public HomeSectionsOptions HomeSections { get; set; } = new();
}
