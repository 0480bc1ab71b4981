/*
 * Serves the plugin's admin configuration API: a status snapshot, license verification, connection
 * tests for Seerr and TMDb, importing Radarr and Sonarr servers from Seerr into the LucidFlow
 * options, and reading or clearing the Flow classification history. Every handler calls
 * EnsureAdmin first, so a non-admin caller gets a 403 before any plugin state is read. All
 * handlers read their state through the static Plugin.Instance and its options store rather than
 * holding any themselves. Failures in remote calls are caught and returned as a result object with
 * Success false and a short message, and the details go only to the log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using MediaBrowser.Controller.Api;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Services;
using MidaRa.Configuration.Options;
using MidaRa.Models;
using MidaRa.Services.Seerr;

namespace MidaRa.Api
{
    /// <summary>
    /// Each public Get or Post overload is picked by its request DTO type, so adding an endpoint
    /// means adding a new request type and a matching overload.
    /// </summary>
    public class MidaRaConfigService : BaseApiService
    {
        /// <summary>
        /// Shared by every handler and by EnsureAdmin. It is created once per service instance from
        /// the injected log manager.
        /// </summary>
        private readonly ILogger _logger;

        public MidaRaConfigService(MediaBrowser.Model.Logging.ILogManager logManager)
        {
            _logger = logManager.GetLogger("MidaRa.ConfigService");
        }

        // ───────────────────────────────────────────────────
        //  GET /MidaRa/Status
        // ───────────────────────────────────────────────────
        public MidaRaStatusResponse Get(MidaRaStatusRequest request)
        {
            // This throws on non-admins, so nothing below runs for them and no license or secret
            // data is built.
            EnsureAdmin();
            var plugin = Plugin.Instance;
            var licenseManager = plugin?.LicenseManager;
            var options = plugin?.GetGeneralOptions();
            var seerrOpts = plugin?.GetSeerrOptions();
            var updateInfo = plugin?.CachedUpdateInfo;
            var flowOpts = plugin?.GetOptionsStore().GetLucidFlowOptions();
            // This falls back to a freshly constructed LicenseStatus so that the Limits and Usage
            // reads below have an object even when the plugin or the license manager is absent.
            var licenseStatus = licenseManager?.GetStatus() ?? new MidaRa.Services.License.LicenseStatus();

            // Three-part version (Major.Minor.Build) for the plugin page label.
            string version = plugin?.Version is { } pluginVersion
                ? $"{pluginVersion.Major}.{pluginVersion.Minor}.{pluginVersion.Build}"
                : "";

            // The *Enabled flags need both the license feature and the matching option to be on,
            // while *Licensed reports the license alone. For example, with LucidTop licensed but
            // EnableLucidTop off, LucidTopEnabled is false and LucidTopLicensed is true.
            // CacheToken reuses the version string.
            return new MidaRaStatusResponse
            {
                LicenseValid        = licenseManager?.IsValid ?? false,
                TierName            = licenseManager?.TierName ?? "",
                Version             = version,
                CacheToken          = version,
                AutoUpdateEnabled   = licenseManager?.IsAutoUpdateEnabled ?? false,
                UpdateAvailable     = updateInfo?.HasUpdate ?? false,
                RemoteVersion       = updateInfo?.RemoteVersion ?? "",
                SearchEnabled       = (licenseManager?.IsSearchEnabled == true)       && (options?.EnableLucidSearch ?? false),
                SeerrEnabled        = (licenseManager?.IsSeerrEnabled == true)        && (seerrOpts?.Enabled ?? false),
                LucidTopEnabled     = (licenseManager?.IsLucidTopEnabled == true)     && (options?.EnableLucidTop ?? false),
                LucidFlowEnabled    = (licenseManager?.IsLucidFlowEnabled == true)    && (options?.EnableLucidFlow ?? false),
                LucidPushEnabled    = (licenseManager?.IsLucidPushEnabled == true)    && (options?.EnableLucidPush ?? false),
                SearchLicensed      = licenseManager?.IsSearchEnabled ?? false,
                SeerrLicensed       = licenseManager?.IsSeerrEnabled ?? false,
                LucidTopLicensed    = licenseManager?.IsLucidTopEnabled ?? false,
                LucidFlowLicensed   = licenseManager?.IsLucidFlowEnabled ?? false,
                LucidPushLicensed   = licenseManager?.IsLucidPushEnabled ?? false,

                // Live usage/limits from the license status.
                LicenseKnown         = licenseStatus.HasTicket,
                ServerUnreachable    = licenseStatus.ServerUnreachable,
                LicenseMessage       = licenseStatus.Message,
                UsageResetsAt        = licenseStatus.ResetsAt,
                SeerrRequestsLimit   = licenseStatus.Limits.SeerrRequests,
                SeerrRequestsUsed    = licenseStatus.Usage.SeerrRequests,
                FlowSortsLimit       = licenseStatus.Limits.FlowSorts,
                FlowSortsUsed        = licenseStatus.Usage.FlowSorts,
                LucidTopRows         = licenseStatus.Limits.LucidTopRows,
                LucidTopRecommendations = licenseStatus.Limits.LucidTopReco,

                WebhookSecret        = flowOpts?.WebhookSecret ?? "",

                // Any encrypted settings that couldn't be decrypted.
                UnreadableSettings   = Plugin.Instance?.GetOptionsStore()?.UnreadableSecrets.ToList() ?? new List<string>()
            };
        }

        // ───────────────────────────────────────────────────
        //  POST /MidaRa/VerifyLicense
        // ───────────────────────────────────────────────────
        public async System.Threading.Tasks.Task<object> Post(MidaRaVerifyLicenseRequest request)
        {
            EnsureAdmin();
            var licenseManager = Plugin.Instance?.LicenseManager;
            if (licenseManager == null)
                return new MidaRaSimpleResult { Success = false, Message = "Plugin not initialized." };

            try
            {
                // ValidateAsync refreshes the manager's state, and IsValid, TierName and
                // LastErrorMessage are read afterwards, so the message reflects this check.
                await licenseManager.ValidateAsync().ConfigureAwait(false);
                var result = new MidaRaSimpleResult
                {
                    Success = licenseManager.IsValid,
                    Message = licenseManager.IsValid
                        ? $"License valid — tier: {licenseManager.TierName}"
                        : licenseManager.LastErrorMessage ?? "Invalid license."
                };
                return result;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and the caller only sees a generic failure
                // message.
                _logger.ErrorException("VerifyLicense failed", ex);
                return new MidaRaSimpleResult { Success = false, Message = "License check failed." };
            }
        }

        // ───────────────────────────────────────────────────
        //  POST /MidaRa/TestSeerr
        // ───────────────────────────────────────────────────
        public async System.Threading.Tasks.Task<object> Post(MidaRaTestSeerrRequest request)
        {
            EnsureAdmin();
            var opts = Plugin.Instance?.GetOptionsStore().GetSeerrOptions();

            // Only BaseUrl is required here. Email, password and API key are passed through as
            // they are, even if blank.
            if (opts == null || string.IsNullOrWhiteSpace(opts.BaseUrl))
                return new MidaRaSimpleResult { Success = false, Message = "Seerr URL is not configured." };

            try
            {
                // The using declaration disposes the client when the try block exits, on success
                // and on exception alike.
                using var client = new SeerrClient(opts.BaseUrl, opts.Email, opts.Password, opts.ApiKey, _logger);
                var (ok, message) = await client.TestConnectionAsync().ConfigureAwait(false);
                return new MidaRaSimpleResult { Success = ok, Message = message };
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                _logger.Warn("Seerr connection test failed: " + ex.Message);
                return new MidaRaSimpleResult { Success = false, Message = "Connection test failed." };
            }
        }

        // ───────────────────────────────────────────────────
        //  POST /MidaRa/TestTmdb
        // ───────────────────────────────────────────────────
        public async System.Threading.Tasks.Task<object> Post(MidaRaTestTmdbRequest request)
        {
            EnsureAdmin();
            var options = Plugin.Instance?.GetGeneralOptions();
            var apiKey  = options?.TmdbApiKey;

            // The key is checked before the service lookup, so a missing key is reported even when
            // the TMDb service is also unavailable.
            if (string.IsNullOrWhiteSpace(apiKey))
                return new MidaRaSimpleResult { Success = false, Message = "TMDb API key is not configured." };

            var tmdbService = Plugin.Instance?.TmdbApiService;
            if (tmdbService == null)
                return new MidaRaSimpleResult { Success = false, Message = "TMDb service not available." };

            try
            {
                // The service reports a plain bool, so the message is chosen here rather than
                // taken from the service.
                bool ok = await tmdbService.TestApiKeyAsync(apiKey).ConfigureAwait(false);
                return new MidaRaSimpleResult
                {
                    Success = ok,
                    Message = ok ? "TMDb connection OK." : "Invalid TMDb API key."
                };
            }
            catch (System.Exception ex)
            {
                _logger.Warn("TMDb connection test failed: " + ex.Message);
                return new MidaRaSimpleResult { Success = false, Message = "Connection test failed." };
            }
        }

        // ───────────────────────────────────────────────────
        //  POST /MidaRa/TestFlowSeerr
        // ───────────────────────────────────────────────────
        public async System.Threading.Tasks.Task<object> Post(MidaRaTestFlowSeerrRequest request)
        {
            EnsureAdmin();
            var flowOptions = Plugin.Instance?.GetOptionsStore().GetLucidFlowOptions();
            var flowService = Plugin.Instance?.FlowSeerrService;

            // This endpoint uses the LucidFlow Seerr settings (SeerrUrl and SeerrApiKey), not the
            // general Seerr options tested by TestSeerr.
            if (flowOptions == null || flowService == null)
                return new MidaRaSimpleResult { Success = false, Message = "Plugin not initialized." };

            // Only the URL is required. A blank API key is still sent to TestConnection.
            if (string.IsNullOrWhiteSpace(flowOptions.SeerrUrl))
                return new MidaRaSimpleResult { Success = false, Message = "Seerr URL is not configured." };

            try
            {
                var (ok, message) = await flowService
                    .TestConnection(flowOptions.SeerrUrl, flowOptions.SeerrApiKey)
                    .ConfigureAwait(false);
                return new MidaRaSimpleResult { Success = ok, Message = message };
            }
            catch (System.Exception ex)
            {
                _logger.Warn("Flow Seerr connection test failed: " + ex.Message);
                return new MidaRaSimpleResult { Success = false, Message = "Connection test failed." };
            }
        }

        // ───────────────────────────────────────────────────
        //  POST /MidaRa/ImportFlow
        // ───────────────────────────────────────────────────
        public async System.Threading.Tasks.Task<object> Post(MidaRaImportFlowRequest request)
        {
            EnsureAdmin();
            var plugin = Plugin.Instance;
            var store = plugin?.GetOptionsStore();
            var flowService = plugin?.FlowSeerrService;
            var flowOptions = store?.GetLucidFlowOptions();

            if (store == null || flowService == null || flowOptions == null)
                return new MidaRaImportResult { Success = false, Message = "Plugin not initialized." };

            // Unlike the connection test, the import needs both the URL and the API key.
            if (string.IsNullOrWhiteSpace(flowOptions.SeerrUrl) || string.IsNullOrWhiteSpace(flowOptions.SeerrApiKey))
                return new MidaRaImportResult { Success = false, Message = "Seerr URL and API key must be configured before importing." };

            try
            {
                // Radarr and Sonarr are fetched one after the other. If either call throws, the
                // catch below returns before any merge or save, so the stored options stay
                // unchanged.
                var radarrDtos = await flowService.GetRadarrServers(flowOptions.SeerrUrl, flowOptions.SeerrApiKey).ConfigureAwait(false);
                var sonarrDtos = await flowService.GetSonarrServers(flowOptions.SeerrUrl, flowOptions.SeerrApiKey).ConfigureAwait(false);

                // If a Seerr DTO's ID or Name matches an existing LucidFlow server,
                // its Description and AutoApprove setting are carried over.
                flowOptions.RadarrServers = MergeRadarrServers(flowOptions.RadarrServers ?? new List<RadarrServer>(), radarrDtos);
                // The merged lists are built only from the incoming DTOs. Existing servers that
                // Seerr no longer reports are dropped from the options.
                flowOptions.SonarrServers = MergeSonarrServers(flowOptions.SonarrServers ?? new List<SonarrServer>(), sonarrDtos);

                // This persists the whole LucidFlow options object with the replaced server lists.
                // It runs only after both merges succeed.
                store.SetLucidFlowOptions(flowOptions);

                // The counts are the number of DTOs Seerr returned, whether or not each one
                // matched an existing server.
                return new MidaRaImportResult
                {
                    Success = true,
                    Message = $"Imported {radarrDtos.Count} Radarr and {sonarrDtos.Count} Sonarr server(s) from Seerr.",
                    RadarrImported = radarrDtos.Count,
                    SonarrImported = sonarrDtos.Count
                };
            }
            catch (System.Exception ex)
            {
                _logger.ErrorException("ImportFlow failed", ex);
                return new MidaRaImportResult { Success = false, Message = "Failed to fetch servers from Seerr." };
            }
        }

        // ───────────────────────────────────────────────────
        //  GET /MidaRa/FlowHistory
        // ───────────────────────────────────────────────────
        public MidaRaFlowHistoryResponse Get(MidaRaFlowHistoryRequest request)
        {
            EnsureAdmin();
            var resp = new MidaRaFlowHistoryResponse();

            var store = Plugin.Instance?.ClassificationHistoryStore;
            // This returns the empty response when the store is missing or LucidFlow is not
            // licensed. It checks only the license, not the EnableLucidFlow option.
            if (store == null || Plugin.Instance?.LicenseManager?.IsLucidFlowEnabled != true)
                return resp;

            // Up to 50 entries are requested from GetRecent. Each timestamp is rendered in 24-hour
            // form with the invariant culture, so the output does not depend on the server locale.
            resp.Entries = store.GetRecent(50).Select(e => new MidaRaFlowHistoryItem
            {
                At          = e.At.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                Title       = e.Title,
                MediaType   = e.MediaType,
                ServerName  = e.ServerName,
                RootFolder  = e.RootFolder,
                AutoApproved= e.AutoApproved
            }).ToList();
            return resp;
        }

        // ───────────────────────────────────────────────────
        //  POST /MidaRa/ClearFlowHistory
        // ───────────────────────────────────────────────────
        public MidaRaSimpleResult Post(MidaRaClearFlowHistoryRequest request)
        {
            // Unlike FlowHistory, clearing does not check the LucidFlow license. Only the admin
            // check and the store's presence apply.
            EnsureAdmin();
            var store = Plugin.Instance?.ClassificationHistoryStore;
            if (store == null)
                return new MidaRaSimpleResult { Success = false, Message = "Plugin not initialized." };
            // The history is cleared in the store itself, so later FlowHistory calls see an empty
            // list.
            store.Clear();
            return new MidaRaSimpleResult { Success = true, Message = "History cleared." };
        }

        // ───────────────────────────────────────────────────
        //  Admin guard
        // ───────────────────────────────────────────────────
        private void EnsureAdmin()
        {
            // The current user is resolved from the request through the session context. A null
            // anywhere in that chain, or an exception, falls through to the rejection below.
            try
            {
                var user = Plugin.Instance?.Resolve<MediaBrowser.Controller.Net.ISessionContext>()?.GetUser(Request);
                // This is the only path that returns normally. Any caller whose policy is not an
                // administrator policy reaches the throw.
                if (user?.Policy?.IsAdministrator == true) return;
            }
            catch (Exception ex)
            {
                _logger.ErrorException("ConfigService: EnsureAdmin session lookup failed", ex);
            }

            _logger.Debug("ConfigService: non-admin access rejected");
            // The status code and description are set on the response before the throw, so the
            // client sees 403 Forbidden.
            Request.Response.StatusCode = 403;
            Request.Response.StatusDescription = "Forbidden";
            throw new MediaBrowser.Model.Net.HttpException("Forbidden")
            {
                StatusCode = System.Net.HttpStatusCode.Forbidden
            };
        }

        //
        // Builds the server list from the Seerr import. Each incoming Seerr
        // DTO is matched against an existing LucidFlow server by Id (exact) or
        // by Name (case-insensitive). When matched, the existing Description
        // and AutoApprove values are kept; otherwise defaults are used.
        // Every imported server is enabled.
        //
        private static List<RadarrServer> MergeRadarrServers(List<RadarrServer> existing, List<SeerrRadarrDto> incoming)
        {
            // The result keeps the order of the incoming DTOs and holds exactly one entry per DTO.
            var result = new List<RadarrServer>();
            foreach (var dto in incoming)
            {
                // This picks the first existing server whose Id equals the DTO's Id or whose Name
                // matches it ignoring case. For example, with existing {Id 1, Name "Main",
                // AutoApprove false}, an incoming {Id 3, Name "main"} matches by name and becomes
                // Id 3 with AutoApprove false. An incoming {Id 5, Name "4K"} has no match and gets
                // Description "" and AutoApprove true.
                var match = existing.FirstOrDefault(e => e.Id == dto.Id
                    || string.Equals(e.Name, dto.Name, StringComparison.OrdinalIgnoreCase));
                // Id, Name and RootFolder always come from Seerr, with RootFolder taken from
                // ActiveDirectory. Only Description and AutoApprove can survive from the old
                // entry.
                result.Add(new RadarrServer
                {
                    Id             = dto.Id,
                    Name           = dto.Name,
                    RootFolder     = dto.ActiveDirectory,
                    Description    = match?.Description ?? "",
                    Enabled        = true,
                    AutoApprove    = match?.AutoApprove ?? true
                });
            }
            return result;
        }

        /// <summary>
        /// This is the Sonarr counterpart of MergeRadarrServers and follows the same rules. It
        /// matches by exact Id or case-insensitive Name, keeps Description and AutoApprove from a
        /// match, defaults them to "" and true otherwise, and enables every imported server.
        /// </summary>
        private static List<SonarrServer> MergeSonarrServers(List<SonarrServer> existing, List<SeerrSonarrDto> incoming)
        {
            var result = new List<SonarrServer>();
            foreach (var dto in incoming)
            {
                // When two existing servers qualify, for instance one matching by Id and another
                // by Name, the one earlier in the existing list wins.
                var match = existing.FirstOrDefault(e => e.Id == dto.Id
                    || string.Equals(e.Name, dto.Name, StringComparison.OrdinalIgnoreCase));
                result.Add(new SonarrServer
                {
                    Id             = dto.Id,
                    Name           = dto.Name,
                    RootFolder     = dto.ActiveDirectory,
                    Description    = match?.Description ?? "",
                    Enabled        = true,
                    AutoApprove    = match?.AutoApprove ?? true
                });
            }
            // An empty incoming list yields an empty list, which clears the stored Sonarr servers
            // once the caller saves.
            return result;
        }
    }
}
