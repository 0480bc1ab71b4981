using System;
using MediaBrowser.Model.Logging;

namespace MidaRa.Services.Core;

/// <summary>
/// Handles query parsing and validation with clean separation of concerns.
/// </summary>
public class SearchQueryParser
{
    private readonly ILogger? _logger;

    public SearchQueryParser(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Validates and normalizes a search term.
    /// </summary>
    /// <param name="searchTerm">The raw search term from the request.</param>
    /// <returns>The normalized search term, or null if invalid.</returns>
    public string? ValidateSearchTerm(string? searchTerm)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            return null;
        }

        var trimmed = searchTerm.Trim();
        
        if (trimmed.Length < 1)
        {
            return null;
        }

        return trimmed;
    }

    /// <summary>
    /// Calculates the effective limit for search results.
    /// </summary>
    /// <param name="limit">The requested limit.</param>
    /// <param name="configuredMaxResults">The configured maximum results per type.</param>
    /// <returns>The effective limit to use.</returns>
    public int GetEffectiveLimit(int? limit, int configuredMaxResults)
    {
        var requestedLimit = limit ?? configuredMaxResults;
        
        // Clamp between 1 and 500 for reasonable pagination
        return Math.Max(1, Math.Min(requestedLimit, 500));
    }
}
