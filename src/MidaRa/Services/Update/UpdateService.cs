/*
 * Checks a remote endpoint for a newer plugin version, downloads it, verifies it and replaces the
 * plugin assembly on disk. CheckForUpdateAsync builds a PluginUpdateInfo from a signature-verified
 * JSON response, including the expected SHA-256. InstallUpdateAsync hands that record to
 * DownloadVerifiedAsync, which checks the download's signature and then its hash. Only bytes from
 * VerifiedDownload.Verified reach the disk: they are written to a temporary file, moved over the
 * destination, and the host is told a restart is pending. Every request shares one HttpClient,
 * with per-call time limits coming from linked cancellation tokens.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Emby.Notifications;
using MidaRa.Models;
using MidaRa.Security;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;

namespace MidaRa.Services.Update;

/// Update checker/installer.
public class UpdateService : IDisposable
{
    private const string BaseUrl = "https://api.update-host.example";
    private const string DownloadPath = "/api/v1/update/download";

    /// <summary>
    /// Per-request limits, applied through linked CancellationTokenSources because the constructor
    /// sets the client's own Timeout to infinite.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(4);

    private readonly IServerApplicationHost _applicationHost;
    private readonly IJsonSerializer _jsonSerializer;
    private readonly IApplicationPaths _applicationPaths;
    private readonly ILogger _logger;
    private readonly ResponseSignatureVerifier _signatureVerifier;
    private readonly HttpClient _pinnedClient;

    public UpdateService(
        IServerApplicationHost applicationHost,
        IJsonSerializer jsonSerializer,
        IApplicationPaths applicationPaths,
        ILogger logger,
        HttpClient? pinnedClient = null,
        ResponseSignatureVerifier? signatureVerifier = null)
    {
        _applicationHost = applicationHost;
        _jsonSerializer = jsonSerializer;
        _applicationPaths = applicationPaths;
        _logger = logger;
        _signatureVerifier = signatureVerifier ?? new ResponseSignatureVerifier(logger, null);
        // With no client supplied, one is built over CertificatePinner's handler. Dispose disposes
        // whichever client ends up here, including a caller-supplied one.
        _pinnedClient = pinnedClient ?? new HttpClient(CertificatePinner.CreatePinnedHandler());
        // This changes a caller-supplied client as well, so only the 15-second and 4-minute tokens
        // bound each request.
        _pinnedClient.Timeout = Timeout.InfiniteTimeSpan;
        _pinnedClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    public async Task<PluginUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        // The check requests the same path as the download, only without the version query.
        var url = BaseUrl.TrimEnd('/') + DownloadPath;
        _logger.Debug("Checking for MidaRa update...");
        try
        {
            // Cancels when the caller cancels or after 15 seconds, whichever comes first.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCts.CancelAfter(CheckTimeout);

            var response = await _pinnedClient.GetAsync(url, linkedCts.Token);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                _logger.Debug($"Update check: HTTP {response.StatusCode}");
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(linkedCts.Token);
            // The signature covers the path alone, without host or query, which here is
            // DownloadPath itself.
            var path = new Uri(url).AbsolutePath;
            if (!_signatureVerifier.Verify(response, "GET", path, body))
            {
                _logger.Debug("Update check: response failed signature verification");
                return null;
            }

            var latest = _jsonSerializer.DeserializeFromString<LatestVersionResponse>(body);
            // A body that deserializes to null or has no version counts as "no information", not
            // as "no update".
            if (latest is null || string.IsNullOrEmpty(latest.Version))
                return null;

            // Falls back to 1.0.0 when the plugin instance is absent. Version.Parse throws on
            // malformed text, and the catch below turns that into null.
            Version localVersion = Plugin.Instance?.Version ?? new Version(1, 0, 0);
            Version remoteVersion = Version.Parse(latest.Version);

            // HasUpdate is a strict version comparison: remote 1.2.0 against local 1.1.5 gives
            // true, and equal versions give false.
            var info = new PluginUpdateInfo
            {
                LocalVersion = localVersion.ToString(),
                RemoteVersion = latest.Version,
                HasUpdate = remoteVersion > localVersion,
                AssemblyPath = Plugin.Instance?.AssemblyFilePath ?? string.Empty,
                Sha256Hash = latest.Sha256
            };

            if (info.HasUpdate)
                _logger.Debug($"MidaRa update available: {latest.Version} (current: {localVersion})");
            else
                _logger.Debug($"MidaRa is up to date: {localVersion}");

            return info;
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout or caller cancellation, is logged as a warning and
            // returns null, the same result as a rejected response.
            _logger.Warn("Could not check for updates: " + ex.Message);
            return null;
        }
    }

    // Downloads and validates the update. Never installs.
    public async Task<VerifiedDownload> DownloadVerifiedAsync(
        PluginUpdateInfo updateInfo,
        CancellationToken cancellationToken)
    {
        // Without a checksum from the signed response the file cannot be checked.
        if (string.IsNullOrWhiteSpace(updateInfo.Sha256Hash))
        {
            // Rejected sets CouldNotBeVerified, so InstallUpdateAsync raises a notification
            // instead of only logging.
            return VerifiedDownload.Rejected(
                "no signed checksum for this version - the download is signed, but the file behind it is not");
        }

        // The version is escaped as query data, so "1.2.0" passes unchanged while a space would
        // become %20.
        var url = BaseUrl.TrimEnd('/') + DownloadPath + "?version=" + Uri.EscapeDataString(updateInfo.RemoteVersion);

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCts.CancelAfter(DownloadTimeout);

        // No catch here: network errors and the 4-minute timeout propagate to InstallUpdateAsync's
        // handler.
        var response = await _pinnedClient.GetAsync(url, linkedCts.Token).ConfigureAwait(false);
        using (response)
        {
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                return VerifiedDownload.Unavailable($"download returned HTTP {(int)response.StatusCode}");

            // The whole file is held in memory. Its signature is checked against DownloadPath
            // without the query string, using the timestamp read from the response headers.
            var file = await response.Content.ReadAsByteArrayAsync(linkedCts.Token).ConfigureAwait(false);

            // A file with no valid signature is rejected before its hash is looked at.
            if (!ResponseSignatureVerifier.TryReadSignature(response, out var signature, out var timestamp)
                || !_signatureVerifier.VerifyFresh("GET", DownloadPath, timestamp, file, signature))
            {
                return VerifiedDownload.Rejected("the download did not carry a valid signature");
            }

            // Convert.ToHexString gives uppercase hex and the comparison ignores case, so a
            // lowercase hash from the manifest still matches.
            var actualHash = Convert.ToHexString(SHA256.HashData(file));
            if (!string.Equals(actualHash, updateInfo.Sha256Hash, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Debug($"Update file hash mismatch: expected {updateInfo.Sha256Hash}, got {actualHash.ToLowerInvariant()}");
                return VerifiedDownload.Rejected("the file's hash does not match the signed manifest");
            }

            return VerifiedDownload.Verified(file);
        }
    }

    // Logs the failure and notifies the administrator that an update failed verification.
    private void NotifyUpdateFailure(PluginUpdateInfo updateInfo, string problem)
    {
        // Logged first, so the failure is recorded even when no notification manager can be
        // resolved.
        _logger.Error($"Could not install MidaRa {updateInfo.RemoteVersion}: {problem}");
        try
        {
            // A missing plugin instance or an unresolved manager ends the method quietly after the
            // log entry above.
            var notificationManager = Plugin.Instance?.Resolve<MediaBrowser.Controller.Notifications.INotificationManager>();
            if (notificationManager is null)
                return;

            var notification = new NotificationRequest
            {
                Title = "MidaRa update failed",
                Description = "MidaRa " + updateInfo.RemoteVersion +
                              " could not be installed - it failed verification. Nothing was changed; " +
                              "see the server log for details.",
                Date = DateTime.UtcNow
            };

            notificationManager.SendNotification(notification);
        }
        catch (Exception ex)
        {
            // A notification that cannot be delivered must never turn into a second
            // failure on top of the one being reported.
            _logger.Debug("Could not send the notification: " + ex.Message);
        }
    }

    public async Task<bool> InstallUpdateAsync(PluginUpdateInfo updateInfo, IProgress<double> progress, CancellationToken cancellationToken)
    {
        _logger.Info($"Starting update installation: {updateInfo.RemoteVersion}");
        try
        {
            // Progress goes 0, 80 after verified download, 95 after the file swap, 100 after the
            // restart flag.
            progress.Report(0);

            var download = await DownloadVerifiedAsync(updateInfo, cancellationToken).ConfigureAwait(false);
            // A null File is the only sign of failure, whether the download was rejected or
            // unavailable; the return is false either way.
            if (download.File is null)
            {
                // Only a file that failed verification is announced; a download that
                // was not available is just logged.
                if (download.CouldNotBeVerified)
                    NotifyUpdateFailure(updateInfo, download.Problem);
                else
                    _logger.Warn($"Update {updateInfo.RemoteVersion} was not applied: {download.Problem}");
                return false;
            }

            progress.Report(80);

            _logger.Debug($"Update version: {updateInfo.RemoteVersion}");

            string pluginPath;
            // Reuses the loaded assembly's path only if that file still exists, otherwise falls
            // back to MidaRa.dll in the server's plugins folder.
            if (!string.IsNullOrEmpty(updateInfo.AssemblyPath) && File.Exists(updateInfo.AssemblyPath))
            {
                pluginPath = updateInfo.AssemblyPath;
            }
            else
            {
                pluginPath = Path.Combine(_applicationPaths.PluginsPath, "MidaRa.dll");
            }

            _logger.Debug($"Installing to: {pluginPath}");

            // Write a temporary file first, same directory as the destination
            var tempPath = pluginPath + ".tmp" + Guid.NewGuid().ToString("N") + ".new";
            // The Guid gives each attempt a unique name, and sitting in the destination's
            // directory keeps the move below a rename within one folder; overwrite replaces the
            // existing DLL.
            await File.WriteAllBytesAsync(tempPath, download.File, cancellationToken).ConfigureAwait(false);

            // Swap in the new DLL
            File.Move(tempPath, pluginPath, overwrite: true);
            progress.Report(95);

            // The new assembly only takes effect after a server restart, which the host is told
            // about here.
            _applicationHost.NotifyPendingRestart();
            progress.Report(100);

            _logger.Info($"MidaRa {updateInfo.RemoteVersion} installed. Server restart required.");
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from downloading, writing or moving land here and yield false, with no
            // administrator notification on this path.
            _logger.ErrorException("Error installing MidaRa update", ex);
            return false;
        }
    }

    public void Dispose()
    {
        // Disposes the shared client; the service cannot make requests afterwards.
        _pinnedClient.Dispose();
    }
}

/// The result of a download: the verified bytes, or why there are none.
///
/// CouldNotBeVerified is the distinction the caller acts on: true means a file that
/// has to be refused (signature absent or bad, no signed checksum, or a hash that does
/// not match it), false means there was nothing to refuse - the download returned an
/// HTTP error - and the update is simply left until the next attempt.
public sealed record VerifiedDownload(byte[]? File, bool CouldNotBeVerified, string Problem)
{
    /// <summary>
    /// The only factory that carries bytes, with Problem left empty.
    /// </summary>
    public static VerifiedDownload Verified(byte[] file) =>
        new(file, CouldNotBeVerified: false, Problem: string.Empty);

    /// <summary>
    /// Used for a missing checksum, a bad or missing signature, or a hash mismatch.
    /// </summary>
    public static VerifiedDownload Rejected(string problem) =>
        new(null, CouldNotBeVerified: true, Problem: problem);

    /// <summary>
    /// Used when the download answered with a non-OK HTTP status.
    /// </summary>
    public static VerifiedDownload Unavailable(string problem) =>
        new(null, CouldNotBeVerified: false, Problem: problem);
}
