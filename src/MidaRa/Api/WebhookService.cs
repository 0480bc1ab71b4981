/*
 * Receives request-notification webhooks and checks their Authorization header. Accepted payloads
 * go to a background task that classifies pending media requests and routes them to a configured
 * server instance. Post compares the header with the webhook secret, or as a fallback the license
 * key, answers 403 on a mismatch, and queues ProcessWebhook without awaiting it. ProcessWebhook
 * checks license and feature state, then passes MEDIA_PENDING payloads to ProcessSmartSortWebhook.
 * That method fetches media details, builds a classification payload with the enabled server
 * options, records usage and history, and updates the upstream request. Repeated warnings are
 * keyed through LogThrottle so each kind logs at most once per window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Emby.Notifications;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Notifications;
using MediaBrowser.Controller.Api;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MidaRa.Configuration.Options;
using MidaRa.Models;
using MidaRa.Helpers;
using MidaRa.Services.Flow;
using MidaRa.Services.License;

namespace MidaRa.Api;

/// <summary>
/// API endpoint for receiving webhooks from Overseerr/Jellyseerr
/// </summary>
public class WebhookService : BaseApiService
{
    /// <summary>
    /// Created once in the constructor and shared by the request thread and the background
    /// processing task.
    /// </summary>
    private readonly ILogger _logger;

    public WebhookService(MediaBrowser.Model.Logging.ILogManager logManager)
    {
        _logger = logManager.GetLogger(nameof(WebhookService));
    }

    /// <summary>
    /// Handles POST requests from the webhook notification agent
    /// </summary>
    public void Post(WebhookRequest request)
    {
        // Without a plugin instance the method returns without setting any error status, so the
        // sender sees a normal completion.
        var plugin = Plugin.Instance;
        if (plugin == null)
        {
            if (LogThrottle.ShouldLog("Webhook.Missing", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn("MidaRa: Plugin instance not available.");
            }
            return;
        }

        var flowOptions = plugin.GetOptionsStore().GetLucidFlowOptions();
        var licenseKey = plugin.GetGeneralOptions().LicenseKey;
        // A missing header becomes an empty string, which MatchesToken rejects, so later code
        // never handles null.
        var rawAuth = Request.Headers["Authorization"] ?? string.Empty;
        var headerMatches = IsAuthorizedHeader(rawAuth, flowOptions.WebhookSecret);
        // The license key is tried only after the secret fails, so a true value here means the
        // fallback path was used. It is compared without stripping a "Bearer " prefix, so "Bearer
        // <key>" never matches it.
        var headerMatchesLicenseKey = !headerMatches && MatchesToken(rawAuth, licenseKey);
        var authorized = headerMatches || headerMatchesLicenseKey;
        if (!authorized)
        {
            // All three branches end in the same 403. They only choose which warning to log, each
            // under its own throttle key.
            if (string.IsNullOrEmpty(rawAuth))
            {
                if (LogThrottle.ShouldLog("Webhook.Unauth.Missing", TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn("Midara: Rejected webhook with no Authorization header.");
                }
            }
            else if (string.IsNullOrEmpty(flowOptions.WebhookSecret))
            {
                if (LogThrottle.ShouldLog("Webhook.Unauth.NoSecret", TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn("Midara: Rejected webhook because no WebhookSecret is configured in plugin options.");
                }
            }
            else if (LogThrottle.ShouldLog("Webhook.Unauth.Mismatch", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn("Midara: Rejected webhook with Authorization header that doesn't match the configured WebhookSecret or license key.");
            }
            // The status is set on the response before throwing, so the handler stops here and
            // nothing is queued.
            Request.Response.StatusCode = 403;
            Request.Response.StatusDescription = "Forbidden";
            throw new HttpException("Forbidden") { StatusCode = HttpStatusCode.Forbidden };
        }

        // Still accepted, but warned about every ten minutes so the fallback use stays visible.
        if (headerMatchesLicenseKey && LogThrottle.ShouldLog("Webhook.Unauth.DeprecatedLicenseToken", TimeSpan.FromMinutes(10)))
        {
            _logger.Warn("Midara: External webhook matched via plugin license key (deprecated fallback). Configure the dedicated Webhook Secret in MidaRa options and update Seerr/Overseerr to avoid the next license rotation silently breaking webhooks.");
        }

        _logger.Debug($"MidaRa: Received webhook: {request.NotificationType}, MediaType={request.Media?.MediaType}, TMDB={request.Media?.TmdbId}");

        // Payload validation happens only after authorization. A missing type still returns
        // success, but no work is queued.
        if (string.IsNullOrEmpty(request.NotificationType))
        {
            if (LogThrottle.ShouldLog("Webhook.BadPayload", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn("MidaRa: Received webhook with missing notification type.");
            }
            return;
        }

        // Fire-and-forget async work to avoid blocking the webhook response
        Task.Run(() => ProcessWebhook(request));
    }

    /// <summary>
    /// Runs detached from the request, so the catch-all below is the only place its exceptions are
    /// observed and logged.
    /// </summary>
    private async Task ProcessWebhook(WebhookRequest webhookData)
    {
        try
        {
            var plugin = Plugin.Instance;
            if (plugin == null)
            {
                if (LogThrottle.ShouldLog("Webhook.Missing", TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn("MidaRa: Plugin instance not available.");
                }
                return;
            }
            // Options are read again on the background thread, so they reflect settings at
            // processing time, not at receipt.
            var flowOptions = plugin.GetOptionsStore().GetLucidFlowOptions();
            var licenseKey = plugin.GetGeneralOptions().LicenseKey;

            // A license key is required even when the sender authenticated with the webhook
            // secret.
            if (string.IsNullOrEmpty(licenseKey))
            {
                if (LogThrottle.ShouldLog("Flow.NoLicense", TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn("MidaRa: No license key configured");
                }
                return;
            }

            // "!= true" treats a missing LicenseManager the same as a license without the feature.
            if (plugin.LicenseManager?.IsLucidFlowEnabled != true)
            {
                if (LogThrottle.ShouldLog("Flow.NotEnabled", TimeSpan.FromMinutes(10)))
                {
                    _logger.Warn("MidaRa: Smart Sort is not enabled for this license.");
                }
                return;
            }

            // The test type is acknowledged only after the license checks pass, so a logged
            // success also confirms licensing.
            if (webhookData?.NotificationType == "TEST_NOTIFICATION")
            {
                _logger.Info("MidaRa: Test notification received successfully!");
                return;
            }

            if (webhookData?.NotificationType == "MEDIA_PENDING")
            {
                // Both sections are dereferenced without null checks in ProcessSmartSortWebhook,
                // so they must be present before the call.
                if (webhookData.Media != null && webhookData.Request != null)
                {
                    await ProcessSmartSortWebhook(webhookData, flowOptions, licenseKey);
                }
                else
                {
                    if (LogThrottle.ShouldLog("LucidFlow.MalformedPayload", TimeSpan.FromMinutes(10)))
                    {
                        _logger.Warn("MidaRa: Received MEDIA_PENDING payload that is missing 'media' or 'request' data.");
                    }
                }
            }
            else
            {
                // Every type except MEDIA_PENDING and TEST_NOTIFICATION is dropped, with only a
                // debug entry.
                _logger.Debug($"MidaRa: Ignoring notification type: {webhookData?.NotificationType}");
            }
        }
        catch (Exception ex)
        {
            _logger.ErrorException("MidaRa: Error in webhook post", ex);
        }
    }

    private async Task ProcessSmartSortWebhook(
        WebhookRequest webhook,
        LucidFlowOptions flowOptions,
        string licenseKey)
    {
        var plugin = Plugin.Instance;
        // Both services are used later, so missing either one aborts before any upstream call.
        if (plugin?.FlowSeerrService == null || plugin?.ClassificationService == null)
        {
            if (LogThrottle.ShouldLog("Webhook.Missing", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn("MidaRa: Plugin instance not available.");
            }
            return;
        }

        var media = webhook.Media;
        var request = webhook.Request;

        // Both IDs arrive as strings. For example, "603" parses to 603, while "" or "abc" stops
        // processing with a throttled warning.
        if (!int.TryParse(media.TmdbId, out var tmdbId))
        {
            if (LogThrottle.ShouldLog("SmartSort.BadTmdb", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn("MidaRa: Invalid TMDB ID: " + media.TmdbId);
            }
            return;
        }
        if (!int.TryParse(request.RequestId, out var requestId))
        {
            if (LogThrottle.ShouldLog("SmartSort.BadRequestId", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn("MidaRa: Invalid Request ID: " + request.RequestId);
            }
            return;
        }

        // A missing type defaults to "movie", and that value is used for the detail fetch, the
        // payload and the approval call.
        var mediaType = media.MediaType ?? "movie";
        // The result is treated as possibly null. Each later access is null-conditional, so a
        // missing detail set still classifies with empty fields and "Unknown Title".
        var details = await plugin.FlowSeerrService.FetchMediaDetails(
            mediaType, tmdbId, flowOptions.SeerrUrl, flowOptions.SeerrApiKey);

        var keywords = ExtractKeywords(details);

        var productionStudios = new List<string>();
        if (details?.ProductionCompanies != null)
        {
            productionStudios.AddRange(details.ProductionCompanies.Select(c => c.Name ?? string.Empty));
        }

        // Networks and flat-rate providers from every region share one list. For example,
        // ["A","B"] plus ["B","C"] becomes ["A","B","C"] after the ordinal Distinct below.
        var watchProviders = new List<string>();
        if (details?.Networks != null)
        {
            watchProviders.AddRange(details.Networks.Select(c => c.Name ?? string.Empty));
        }
        if (details?.WatchProviders != null)
        {
            foreach (var region in details.WatchProviders)
            {
                if (region.Flatrate != null)
                {
                    watchProviders.AddRange(region.Flatrate.Select(c => c.Name ?? string.Empty));
                }
            }
        }
        watchProviders = watchProviders.Distinct().ToList();

        // Only enabled servers are offered. Anonymous objects fix the lowercase property names the
        // classifier receives.
        var serverOptions = new List<object>();
        if (flowOptions.RadarrServers != null)
        {
            foreach (var server in flowOptions.RadarrServers.Where(s => s.Enabled))
            {
                serverOptions.Add(new
                {
                    name = server.Name,
                    type = "radarr",
                    id = server.Id,
                    rootFolder = server.RootFolder,
                    description = server.Description,
                    autoApprove = server.AutoApprove
                });
            }
        }
        if (flowOptions.SonarrServers != null)
        {
            foreach (var server in flowOptions.SonarrServers.Where(s => s.Enabled))
            {
                serverOptions.Add(new
                {
                    name = server.Name,
                    type = "sonarr",
                    id = server.Id,
                    rootFolder = server.RootFolder,
                    description = server.Description,
                    autoApprove = server.AutoApprove
                });
            }
        }

        // The limit is strictly greater than 600: a 600-char description passes and a 601-char one
        // is listed as "Name (601 chars)".
        var oversizedDescriptions = new List<string>();
        if (flowOptions.RadarrServers != null)
        {
            foreach (var server in flowOptions.RadarrServers.Where(s => s.Enabled && !string.IsNullOrEmpty(s.Description) && s.Description.Length > 600))
            {
                oversizedDescriptions.Add($"{server.Name} ({server.Description.Length} chars)");
            }
        }
        if (flowOptions.SonarrServers != null)
        {
            foreach (var server in flowOptions.SonarrServers.Where(s => s.Enabled && !string.IsNullOrEmpty(s.Description) && s.Description.Length > 600))
            {
                oversizedDescriptions.Add($"{server.Name} ({server.Description.Length} chars)");
            }
        }
        // One oversized description cancels classification for the whole request, not just for
        // that server, and the upstream request is left untouched.
        if (oversizedDescriptions.Count > 0)
        {
            if (LogThrottle.ShouldLog("Flow.WebhookBlocked.Oversize", TimeSpan.FromMinutes(10)))
            {
                _logger.Warn($"MidaRa: Skipping Smart Sort: enabled instance(s) exceed the 600-char description limit and trigger an Overseerr/Seerr Zod 400 ('description is too long'). Edit your instance descriptions (Settings \u2192 MidaRa \u2192 Radarr/Sonarr \u2192 Description) or trim them, then request again. Offending: {string.Join(", ", oversizedDescriptions)}");
            }
            return;
        }

        // OriginalTitle is preferred over OriginalName. With neither set, "Unknown Title" is used
        // for the payload, history and logs.
        var mediaTitle = details?.OriginalTitle ?? details?.OriginalName;
        if (mediaTitle == null)
        {
            _logger.Debug("MidaRa: OriginalTitle is null, falling back to Media.Title or \"Unknown Title\"");
        }
        mediaTitle = mediaTitle ?? "Unknown Title";
        // Empty strings, including the empty names substituted earlier, are filtered out of every
        // list here.
        var mediaData = new
        {
            title = mediaTitle,
            mediaType = mediaType,
            overview = details?.Overview ?? string.Empty,
            releaseDate = details?.ReleaseDate ?? details?.FirstAirDate ?? string.Empty,
            originalLanguage = details?.OriginalLanguage ?? string.Empty,
            genres = details?.Genres?.Select(static g => g.Name)?.ToList() ?? new List<string>(),
            keywords = keywords.Where(static k => !string.IsNullOrEmpty(k)).ToList(),
            productionStudios = productionStudios.Where(static s => !string.IsNullOrEmpty(s)).ToList(),
            watchProviders = watchProviders.Where(static w => !string.IsNullOrEmpty(w)).ToList(),
            status = details?.Status ?? string.Empty,
            tagline = details?.Tagline ?? string.Empty,
            serverOptions = serverOptions
        };

        // A missing server ID becomes an empty string rather than null.
        var license = new LicenseHolder(plugin.ServerId ?? string.Empty, licenseKey);
        var result = await plugin.ClassificationService.ClassifyRequest(mediaData, license);
        // Usage is recorded for every non-failed result, including QuotaExceeded, before the quota
        // branch returns.
        if (result.Status != ClassificationStatus.Failed)
        {
            plugin.LicenseManager?.RecordFlowSortsUsed(result.Used);
        }

        // On quota exhaustion nothing is written upstream or to history. Only the warning and
        // notification logic runs.
        if (result.Status == ClassificationStatus.QuotaExceeded)
        {
            ApplyQuotaExhausted(mediaTitle, result.ResetsAt);
            return;
        }

        var response = result.Response;
        // Without an instance name there is no target, so no history entry is written and the
        // request stays as it is.
        if (response == null || string.IsNullOrEmpty(response.InstanceName))
        {
            return;
        }

        try
        {
            // History is appended before the upstream update, so an entry exists even if the
            // update then fails. A write failure is only debug-logged and does not stop the
            // update.
            plugin.ClassificationHistoryStore?.Append(new ClassificationHistoryEntry
            {
                At = DateTime.UtcNow,
                Title = mediaTitle,
                MediaType = mediaType,
                ServerId = response.ServerID,
                ServerName = response.InstanceName,
                RootFolder = response.RootFolder ?? string.Empty,
                AutoApproved = response.AutoApprove
            });
        }
        catch (Exception histEx)
        {
            _logger.Debug($"MidaRa: Classification history write failed: {histEx.Message}");
        }

        // A false result ends processing without the completion log. Any reporting of the failure
        // happens inside the service.
        if (!await plugin.FlowSeerrService.UpdateAndApproveRequest(
            requestId, response, mediaType,
            flowOptions.SeerrUrl, flowOptions.SeerrApiKey))
        {
            return;
        }

        // "ApprovedNow" reflects only the classifier's AutoApprove flag, not a separate
        // confirmation from upstream.
        var statusMsg = response.AutoApprove ? "ApprovedNow" : "AwaitingApproval";
        _logger.Info($"MidaRa: Smart Sort complete for {mediaTitle} \u2014 {response.InstanceName}: {statusMsg}");
    }

    /// <summary>
    /// Logs that the daily Smart Sort limit was reached and notifies
    /// the administrator at most once per day.
    /// </summary>
    private void ApplyQuotaExhausted(string mediaTitle, long resetsAt)
    {
        // resetsAt is Unix seconds, and only the time of day is shown, in invariant culture. For
        // example, 3600 formats as "01:00 UTC".
        var resetsText = DateTimeOffset.FromUnixTimeSeconds(resetsAt).ToString("HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture);

        // The log and the notification use separate throttle keys. The warning can repeat every
        // six hours, while the notification goes out at most once per day.
        if (LogThrottle.ShouldLog("LucidFlow.QuotaExceeded", TimeSpan.FromHours(6)))
        {
            _logger.Warn("MidaRa: Daily Smart Sort limit reached; skipping classification for '" + mediaTitle + "' (resets at " + resetsText + ").");
        }

        if (!LogThrottle.ShouldLog("Flow.QuotaExceeded.Notify", TimeSpan.FromDays(1)))
        {
            return;
        }

        try
        {
            // Notification is best effort. A missing manager or a send exception only ends this
            // method, with at most a debug entry.
            var notifier = Plugin.Instance?.Resolve<INotificationManager>();
            if (notifier == null)
            {
                return;
            }
            notifier.SendNotification(new NotificationRequest
            {
                Title = "MidaRa Smart Sort paused",
                Description = "Daily Smart Sort limit reached; remaining requests will use the default Smart Auto-Request instance until " + resetsText + ".",
                Date = DateTime.UtcNow,
                Url = "https://plugin-docs.example/docs/configuration/"
            });
        }
        catch (Exception notifEx)
        {
            _logger.Debug("MidaRa: Could not send quota notification: " + notifEx.Message);
        }
    }

    /// <summary>
    /// Accepts either an object holding "keywords" and/or "results" arrays, or a bare array. Items
    /// without a "name" property are skipped, and null names become empty strings for later
    /// filtering.
    /// </summary>
    private List<string> ExtractKeywords(MediaDetails? details)
    {
        var keywordList = new List<string>();

        if (details != null && details.Keywords.HasValue)
        {
            JsonElement keywordsElement = details.Keywords.Value;
            if (keywordsElement.ValueKind == JsonValueKind.Object)
            {
                // Not an else-if: when both "keywords" and "results" exist, names from both arrays
                // are collected in that order.
                if (keywordsElement.TryGetProperty("keywords", out var keywordsArray) &&
                    keywordsArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in keywordsArray.EnumerateArray())
                    {
                        if (item.TryGetProperty("name", out var nameProp))
                        {
                            keywordList.Add(nameProp.GetString() ?? string.Empty);
                        }
                    }
                }
                if (keywordsElement.TryGetProperty("results", out var resultsArray) &&
                    resultsArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in resultsArray.EnumerateArray())
                    {
                        if (item.TryGetProperty("name", out var nameProp))
                        {
                            keywordList.Add(nameProp.GetString() ?? string.Empty);
                        }
                    }
                }
            }
            else if (keywordsElement.ValueKind == JsonValueKind.Array)
            {
                // A bare array is read directly for item names.
                foreach (var item in keywordsElement.EnumerateArray())
                {
                    if (item.TryGetProperty("name", out var nameProp))
                    {
                        keywordList.Add(nameProp.GetString() ?? string.Empty);
                    }
                }
            }
        }

        return keywordList;
    }

    /// <summary>
    /// Accepts the secret either bare or after a case-insensitive "Bearer " prefix. For example,
    /// with secret "abc", "Bearer abc" first fails the whole-string compare, then matches on "abc".
    /// "bearer abc" works too.
    /// </summary>
    private static bool IsAuthorizedHeader(string rawAuth, string expectedSecret)
    {
        if (MatchesToken(rawAuth, expectedSecret))
        {
            return true;
        }
        const string bearerPrefix = "Bearer ";
        return rawAuth.StartsWith(bearerPrefix, StringComparison.OrdinalIgnoreCase)
            && MatchesToken(rawAuth.Substring(bearerPrefix.Length), expectedSecret);
    }

    /// <summary>
    /// An empty value on either side returns false, so an unset secret or key never authorizes.
    /// FixedTimeEquals returns false for different byte lengths. For equal lengths, its running
    /// time does not depend on where the bytes differ.
    /// </summary>
    private static bool MatchesToken(string raw, string expected)
    {
        if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(expected))
        {
            return false;
        }
        var rawBytes = Encoding.UTF8.GetBytes(raw);
        var expectedBytes = Encoding.UTF8.GetBytes(expected);
        return CryptographicOperations.FixedTimeEquals(rawBytes, expectedBytes);
    }
}
