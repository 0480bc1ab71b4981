using System;
using System.Collections.Generic;
using System.Linq;
using MidaRa.Configuration.Options;
using MediaBrowser.Model.Logging;

namespace MidaRa.Services.Core;

/// <summary>
/// Handles type filtering and validation with clean separation of concerns.
/// </summary>
public class TypeFilterService
{
    private readonly ILogger? _logger;
    private static readonly HashSet<string> ValidTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Movie", "Series", "Season", "Episode", "Person", "BoxSet", "Studio", SeerrStyleConstants.RequestableItemType
    };

    public TypeFilterService(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Parses and validates the includeItemTypes query parameter.
    /// </summary>
    /// <param name="includeItemTypes">Comma-separated list of item types.</param>
    /// <returns>List of valid item types in the order they were requested.</returns>
    /// <remarks>
    /// Valid types: Movie, Series, Season, Episode, Person, BoxSet, Studio
    /// Invalid types are silently ignored (allows future extensibility).
    /// Empty result means "search all enabled types" (backward compatibility).
    /// 
    /// Example usage in client search:
    /// - Movies only: ?includeItemTypes=Movie
    /// - Movies + Shows: ?includeItemTypes=Movie,Series
    /// - All types: ?includeItemTypes=Movie,Series,Season,Episode,Person
    /// - Everything: ?includeItemTypes=Movie,Series,Season,Episode,Person,BoxSet,Studio
    /// </remarks>
    public List<string> ParseIncludeItemTypes(string? includeItemTypes)
    {
        if (string.IsNullOrWhiteSpace(includeItemTypes))
        {
            return new List<string>();
        }

        var requestable = Requestable;
        var parsed = new List<string>();
        var parts = includeItemTypes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (ValidTypes.TryGetValue(trimmed, out var validType))
            {
                parsed.Add(validType);
            }
            else if (trimmed.Equals(requestable, StringComparison.OrdinalIgnoreCase))
            {
                // The request type is spelled by its display title — that is how the UI asks for it.
                parsed.Add(SeerrStyleConstants.RequestableItemType);
            }
        }

        return parsed;
    }

    /// <summary>
    /// Checks if the includeItemTypes string contains any invalid types.
    /// </summary>
    public bool HasUnsupportedTypes(string? includeItemTypes)
    {
        if (string.IsNullOrWhiteSpace(includeItemTypes))
        {
            return false;
        }

        var requestable = Requestable;
        var parts = includeItemTypes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (!ValidTypes.Contains(trimmed) && !trimmed.Equals(requestable, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string Requestable
    {
        get
        {
            var title = Plugin.Instance?.GetSeerrStyleOptions().RequestableTitle;
            return string.IsNullOrWhiteSpace(title) ? SeerrStyleConstants.RequestableItemType : title;
        }
    }

    /// <summary>
    /// Returns the default list of enabled item types based on plugin configuration.
    /// </summary>
    public List<string> GetEnabledTypes()
    {
        var plugin = Plugin.Instance;
        if (plugin == null)
        {
            // Fallback to all types if plugin not available
            return new List<string> { "Movie", "Series", "Person", "Studio", "BoxSet", "Season", "Episode" };
        }

        var types = new List<string>();
        var typeFilters = plugin.GetTypeFiltersOptions();

        if (typeFilters.EnableMovies) types.Add("Movie");
        if (typeFilters.EnableSeries) types.Add("Series");
        if (typeFilters.EnableEpisodes) types.Add("Episode");
        if (typeFilters.EnableSeasons) types.Add("Season");
        if (typeFilters.EnablePersons) types.Add("Person");
        if (typeFilters.EnableBoxSets) types.Add("BoxSet");
        if (typeFilters.EnableStudios) types.Add("Studio");

        return types;
    }

    /// <summary>
    /// Filters requested types against enabled types.
    /// </summary>
    public List<string> GetTypesToSearch(List<string> requestedTypes, List<string> enabledTypes)
    {
        // Requestable items are not internal item types, so they are left out here.
        
        if (requestedTypes.Count > 0)
        {
            return requestedTypes.Where(t => enabledTypes.Contains(t) && t != SeerrStyleConstants.RequestableItemType).ToList();
        }

        // No explicit types requested (backward compatibility)
        return enabledTypes;
    }
}
