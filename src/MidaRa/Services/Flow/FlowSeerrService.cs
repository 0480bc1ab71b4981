/*
 * Talks to a Seerr server's v1 REST API through one shared HttpClient: it reads media details,
 * reads a request and then rewrites its server and root folder, optionally approves that request,
 * lists Radarr and Sonarr servers, and checks credentials. Every method takes the base URL and API
 * key on each call instead of storing them, sends the key as an X-Api-Key header, and parses JSON
 * bodies with JsonHelper. The request-flow methods catch all exceptions, write warnings through
 * LogThrottle with a ten-minute window per key, and return null or false. The server-list methods
 * let HTTP errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MidaRa.Helpers;
using MidaRa.Models;
using MediaBrowser.Model.Logging;

namespace MidaRa.Services.Flow;

/// <summary>
/// Service for interacting with Seerr API to fetch metadata and manage approvals
/// </summary>
public class FlowSeerrService : IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// One client is reused for every call, and its 30-second timeout covers each request; it is
    /// released only in Dispose, so no method may be called after disposal.
    /// </summary>
    private readonly HttpClient _httpClient;

    public FlowSeerrService(ILogManager logManager)
    {
        _logger = logManager.GetLogger(GetType().Name);
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Fetch media details from Seerr including release status
    /// </summary>
    public async Task<MediaDetails?> FetchMediaDetails(string mediaType, int tmdbId, string seerrUrl, string seerrApiKey)
    {
        try
        {
            // The URL is built by plain interpolation, so a seerrUrl ending in a slash gives a
            // double slash; for example, mediaType "movie" and tmdbId 603 give
            // {seerrUrl}/api/v1/movie/603.
            var url = $"{seerrUrl}/api/v1/{mediaType}/{tmdbId}";
            _logger.Debug($"Fetching media details from: {url}");

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Api-Key", seerrApiKey);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _httpClient.SendAsync(request);
            // A non-success status throws here and is caught below, so a 404 returns null just as
            // a network failure or timeout does.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            return JsonHelper.Deserialize<MediaDetails>(content);
        }
        catch (Exception ex)
        {
            // The throttle key is fixed rather than tied to the id, so failures for different
            // media share one ten-minute warning window.
            if (LogThrottle.ShouldLog("seerr-media-details-error", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn($"Error fetching media details from Seerr: {ex.Message}");
            }
            return null;
        }
    }

    /// <summary>
    /// Update the Seerr request with selected Radarr/Sonarr server ID and root folder, then approve it
    /// </summary>
    public async Task<bool> UpdateAndApproveRequest(int requestId, ClassifyResponse classification, string mediaType, string seerrUrl, string seerrApiKey)
    {
        var serverId = classification.ServerID;
        // A missing root folder falls back to "/" and is sent to Seerr in the update body.
        var rootFolder = classification.RootFolder ?? "/";
        var autoApprove = classification.AutoApprove;

        _logger.Debug($"Processing Seerr request {requestId}: ServerId={serverId}, RootFolder={rootFolder}, AutoApprove={autoApprove}");
        // Declared outside the try so that the update step below can read the fetched profile,
        // user and seasons.
        SeerrRequestDetails? requestDetails;
        try
        {
            var requestUrl = $"{seerrUrl}/api/v1/request/{requestId}";
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Add("X-Api-Key", seerrApiKey);

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsStringAsync();
            requestDetails = JsonHelper.Deserialize<SeerrRequestDetails>(content);

            // A body that parses to null counts as a failure, and the method stops before any
            // update is sent.
            if (requestDetails == null)
            {
                if (LogThrottle.ShouldLog("seerr-request-details-empty", TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn("Could not fetch request details, skipping update");
                }
                return false;
            }
        }
        catch (Exception ex)
        {
            if (LogThrottle.ShouldLog("seerr-fetch-request-details-error", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn($"Error fetching request details: {ex.Message}");
            }
            return false;
        }

        // Update the request with correct server and rootFolder
        try
        {
            // The PUT goes to the same address as the GET above; profile and user values are
            // copied from the fetched request so the body carries them along with the new server
            // and folder.
            var updateUrlStr = $"{seerrUrl}/api/v1/request/{requestId}";

            // For TV shows, include season numbers
            object updateBodyObj;
            // The comparison is exact and case-sensitive, so any mediaType other than "tv",
            // including "TV", builds the movie body.
            if (mediaType == "tv")
            {
                // When the fetched request has no seasons, an empty list is sent rather than
                // omitting the field.
                var seasonNumbers = requestDetails.Seasons?.Select(s => s.SeasonNumber).ToList() ?? new List<int>();
                updateBodyObj = new
                {
                    mediaType = "tv",
                    serverId = serverId,
                    rootFolder = rootFolder,
                    profileId = requestDetails.ProfileId,
                    languageProfileId = requestDetails.LanguageProfileId,
                    userId = requestDetails.RequestedBy?.Id,
                    seasons = seasonNumbers
                };
            }
            else
            {
                updateBodyObj = new
                {
                    mediaType = "movie",
                    serverId = serverId,
                    rootFolder = rootFolder,
                    profileId = requestDetails.ProfileId,
                    userId = requestDetails.RequestedBy?.Id
                };
            }

            var updateContent = new StringContent(
                JsonHelper.Serialize(updateBodyObj),
                Encoding.UTF8,
                "application/json");

            var updateReq = new HttpRequestMessage(HttpMethod.Put, updateUrlStr);
            updateReq.Headers.Add("X-Api-Key", seerrApiKey);
            updateReq.Content = updateContent;

            // The update must succeed before approval is attempted, because approval happens only
            // after this step returns without throwing.
            using var updateResp = await _httpClient.SendAsync(updateReq);
            updateResp.EnsureSuccessStatusCode();

            _logger.Debug($"Updated Seerr request {requestId}: serverId={serverId}, rootFolder={rootFolder}");
        }
        catch (Exception ex)
        {
            if (LogThrottle.ShouldLog("seerr-update-request-error", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn($"Error updating Seerr request {requestId}: {ex.Message}");
            }
            return false;
        }// Approve the request if auto-approve is enabled
        // If approval fails, the update already sent stays in place but the method still returns
        // false, so a false result does not mean nothing changed.
        if (autoApprove)
        {
            try
            {
                var approveUrl = $"{seerrUrl}/api/v1/request/{requestId}/approve";
                var approveRequest = new HttpRequestMessage(HttpMethod.Post, approveUrl);
                approveRequest.Headers.Add("X-Api-Key", seerrApiKey);

                using var approveResponse = await _httpClient.SendAsync(approveRequest);
                approveResponse.EnsureSuccessStatusCode();

                _logger.Debug($"Approved Seerr request {requestId}");
            }
            catch (Exception ex)
            {
                if (LogThrottle.ShouldLog("seerr-approve-request-error", TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn($"Error approving Seerr request {requestId}: {ex.Message}");
                }
                return false;
            }
        }
        else
        {
            _logger.Debug($"Request {requestId} updated but NOT approved (auto-approve disabled)");
        }
        // True means the update succeeded, and also the approval when autoApprove was set.
        return true;
    }

    /// <summary>
    /// Get available Radarr servers from Seerr
    /// </summary>
    public async Task<List<SeerrRadarrDto>> GetRadarrServers(string seerrUrl, string apiKey)
    {
        // There is no try/catch here, so network errors, timeouts and non-success statuses
        // propagate to the caller; only a body that parses to null becomes an empty list.
        var url = $"{seerrUrl}/api/v1/settings/radarr";
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-Api-Key", apiKey);

        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync();
        var servers = JsonHelper.Deserialize<List<SeerrRadarrDto>>(content);

        if (servers == null)
        {
            _logger.Debug("Failed to deserialize Radarr servers");
        }

        return servers ?? new List<SeerrRadarrDto>();
    }

    /// <summary>
    /// Get available Sonarr servers from Seerr
    /// </summary>
    public async Task<List<SeerrSonarrDto>> GetSonarrServers(string seerrUrl, string apiKey)
    {
        // This mirrors GetRadarrServers against the Sonarr settings endpoint, with the same error
        // behaviour: exceptions propagate and a null parse becomes an empty list.
        var url = $"{seerrUrl}/api/v1/settings/sonarr";
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-Api-Key", apiKey);

        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync();
        var servers = JsonHelper.Deserialize<List<SeerrSonarrDto>>(content);

        if (servers == null)
        {
            _logger.Debug("Failed to deserialize Sonarr servers");
        }

        return servers ?? new List<SeerrSonarrDto>();
    }

    /// <summary>
    /// Test connection to Seerr
    /// </summary>
    public async Task<(bool success, string message)> TestConnection(string seerrUrl, string apiKey)
    {
        try
        {
            // The current-user endpoint serves as the credential check, and any 2xx status counts
            // as success.
            var url = $"{seerrUrl}/api/v1/auth/me";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Api-Key", apiKey);

            using var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                return (true, "Connection successful");
            }

            // The status enum's name is shown, so for example a 401 yields "Connection failed:
            // Unauthorized".
            return (false, $"Connection failed: {response.StatusCode}");
        }
        catch (Exception ex)
        {
            // Unlike the other methods, this warning is not throttled, and the exception text is
            // also returned to the caller in the message.
            _logger.Warn($"Error testing Seerr connection: {ex.Message}");
            return (false, $"Connection error: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // Disposing the shared client ends all use of this service.
        _httpClient.Dispose();
    }
}
