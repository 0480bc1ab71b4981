/*
 * Turns search results into BaseItemDto objects, copying the scalar fields directly and parsing
 * two JSON strings into image tag collections. ConvertToBaseItemDtos drives the loop and calls the
 * two image helpers only when their JSON text is non-empty. A result whose conversion throws is
 * logged at debug level and left out, so the returned array can be shorter than the input list.
 * Parse failures inside the image helpers are caught there, so the dto is still returned, just
 * without those tags.
 */
using System;
using System.Collections.Generic;
using MidaRa.Helpers;
using MidaRa.Search.Models;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Logging;

namespace MidaRa.Services.Core;

/// <summary>
/// Converts MidaRa SearchResult models to BaseItemDto models.
/// </summary>
public class DtoConversionService
{
    private readonly ILogger? _logger;

    public DtoConversionService(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Converts a collection of SearchResult models to BaseItemDto models.
    /// </summary>
    public BaseItemDto[] ConvertToBaseItemDtos(List<SearchResult> results)
    {
        var dtos = new List<BaseItemDto>(results.Count);

        foreach (var result in results)
        {
            try
            {
                // A result of the requestable type is reported with Type "Person", and every other
                // type passes through unchanged.
                var dto = new BaseItemDto
                {
                    Id = result.Id,
                    Name = result.Name,
                    Type = result.Type == SeerrStyleConstants.RequestableItemType ? "Person" : result.Type,
                    MediaType = DetermineMediaType(result),
                    ProductionYear = result.ProductionYear,
                    PrimaryImageAspectRatio = result.PrimaryImageAspectRatio,
                    ServerId = result.ServerId,
                };

                // Set ImageTags (Dictionary<ImageType, string>)
                if (!string.IsNullOrEmpty(result.ImageTagsJson))
                {
                    SetImageTags(dto, result);
                }

                // Set BackdropImageTags (string[])
                if (!string.IsNullOrEmpty(result.BackdropImageTagsJson))
                {
                    SetBackdropImageTags(dto, result);
                }

                dtos.Add(dto);
            }
            catch (Exception ex)
            {
                // Catching per result means one bad entry costs only that entry, not the whole
                // batch.
                _logger?.Debug("Failed to convert search result {Id} to BaseItemDto: {Error}", 
                    result.Id, ex.Message);
            }
        }

        return dtos.ToArray();
    }

    private string DetermineMediaType(SearchResult result)
    {
        return result.MediaType;
    }

    private void SetImageTags(BaseItemDto dto, SearchResult result)
    {
        if (string.IsNullOrEmpty(result.ImageTagsJson))
            return;

        try
        {
            var imageTags = JsonHelper.Deserialize<Dictionary<string, string>>(result.ImageTagsJson);
            if (imageTags != null && imageTags.Count > 0)
            {
                // The dictionary is created only when the JSON holds at least one entry. Keys that
                // don't parse as an ImageType are skipped, so {"Primary":"a","Foo":"b"} yields
                // only Primary, and ImageTags can end up empty.
                dto.ImageTags = new Dictionary<ImageType, string>();
                foreach (var kvp in imageTags)
                {
                    if (Enum.TryParse<ImageType>(kvp.Key, out var imageType))
                    {
                        dto.ImageTags[imageType] = kvp.Value;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.Debug("Failed to deserialize image tags for {Id}: {Error}", result.Name, ex.Message);
        }
    }

    private void SetBackdropImageTags(BaseItemDto dto, SearchResult result)
    {
        if (string.IsNullOrEmpty(result.BackdropImageTagsJson))
            return;

        try
        {
            var backdropTags = JsonHelper.Deserialize<List<string>>(result.BackdropImageTagsJson);
            if (backdropTags != null && backdropTags.Count > 0)
            {
                // An empty JSON list leaves BackdropImageTags as the dto initializer set it,
                // rather than assigning an empty array.
                dto.BackdropImageTags = backdropTags.ToArray();
            }
        }
        catch (Exception ex)
        {
            _logger?.Debug("Failed to deserialize backdrop image tags for {Id}: {Error}", result.Name, ex.Message);
        }
    }
}
