/*
 * Wraps a Seerr server's /api/v1 HTTP API for searching titles, reading media details, finding the
 * Seerr user that matches a Jellyfin/Emby user ID, creating requests and checking connectivity.
 * One HttpClient with a cookie container is shared by every call except TestApiKeyAsync.
 * EnsureAuthenticatedAsync posts the email and password to auth/local, and the session cookie it
 * receives rides on later requests. The _isAuthenticated flag and a one-slot semaphore coordinate
 * that login. Search, details, user lookup and session-based request creation clear the flag on a
 * 401 and log in once more before retrying. CreateRequestAsync can instead skip the session and
 * send the API key with a user ID header.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MidaRa.Helpers;
using MidaRa.Services.Seerr.Models;

namespace MidaRa.Services.Seerr;

/// <summary>
/// Client for interacting with Seerr API
/// Supports both authenticated (session cookies) and API key authentication
/// </summary>
public sealed class SeerrClient : IDisposable
{
    /// <summary>
    /// Its handler's cookie container holds the session cookie from auth/local, so disposing or
    /// replacing this client loses the login.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _email;
    private readonly string _password;
    private readonly string _apiKey;
    private readonly MediaBrowser.Model.Logging.ILogger _logger;
    /// <summary>
    /// Allows one login at a time, so concurrent callers that see _isAuthenticated false don't all
    /// post to auth/local; it is released in EnsureAuthenticatedAsync's finally block.
    /// </summary>
    private readonly SemaphoreSlim _authLock = new(1, 1);
    /// <summary>
    /// Set only after a successful login and cleared by callers on a 401; it is read outside the
    /// lock as a fast path, so a stale true is corrected only by the 401 retry paths.
    /// </summary>
    private bool _isAuthenticated;

    /// <summary>
    /// Requires baseUrl, email, password and apiKey to be non-blank and logger non-null, throwing
    /// otherwise; nothing is sent over the network here.
    /// </summary>
    public SeerrClient(string baseUrl, string email, string password, string apiKey, MediaBrowser.Model.Logging.ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("Seerr base URL cannot be empty", nameof(baseUrl));
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            throw new ArgumentException("Seerr email cannot be empty", nameof(email));
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("Seerr password cannot be empty", nameof(password));
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("Seerr API key cannot be empty", nameof(apiKey));
        }

        _email = email;
        _password = password;
        _apiKey = apiKey;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The API lives under /api/v1 of the Seerr origin
        baseUrl = baseUrl.TrimEnd('/') + "/api/v1/";

        // Create HTTP client with cookie support for authentication
        var handler = new HttpClientHandler
        {
            CookieContainer = new System.Net.CookieContainer(),
            UseCookies = true,
        };

        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(5), // Fast timeout for health checks
        };

        // Default headers go out with every request on the shared client, including the login
        // post.
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "MidaRa-Enhanced-Requests");
    }

    /// <summary>
    /// Login to Seerr using email/password authentication
    /// This authenticates the client and stores session cookies
    /// </summary>
    private async Task EnsureAuthenticatedAsync(CancellationToken cancellationToken)
    {
        // If already authenticated, skip login
        if (_isAuthenticated)
        {
            return;
        }

        // The flag is tested again after WaitAsync because another caller may have finished
        // logging in while this one waited; if cancellation fires during the wait, the exception
        // is thrown before the try, so Release is not called for a slot never taken.
        await _authLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Check again after acquiring lock
            if (_isAuthenticated)
            {
                return;
            }

            // Credentials from the constructor are sent as a JSON body on each login attempt.
            var credentials = new
            {
                email = _email,
                password = _password
            };

            var json = JsonHelper.Serialize(credentials);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("auth/local", content, cancellationToken).ConfigureAwait(false);

            // Any non-success status throws HttpRequestException and leaves _isAuthenticated
            // false, so the next call tries to log in again; 403 gets its own message, while other
            // statuses report the number and name, e.g. 500 (InternalServerError), and both carry
            // the response body.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                // Check for CSRF protection
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    throw new HttpRequestException(
                        $"Seerr blocked the login request. This usually means CSRF protection is enabled. " +
                        $"Please use email/password authentication from the same network as Jellyfin/Emby server. " +
                        $"Details: {errorContent}");
                }

                throw new HttpRequestException($"Seerr login failed with status {(int)response.StatusCode} ({response.StatusCode}). Details: {errorContent}");
            }

            // Set only after a success status, by which point the handler has already stored the
            // response cookies.
            _isAuthenticated = true;
        }
        finally
        {
            _authLock.Release();
        }
    }

    /// <summary>
    /// Search for movies and TV shows in Seerr
    /// </summary>
    public async Task<SeerrSearchResponse> SearchAsync(string query, int page = 1, CancellationToken cancellationToken = default)
    {
        // A blank query returns an empty response object without logging in or contacting the
        // server.
        if (string.IsNullOrWhiteSpace(query))
        {
            return new SeerrSearchResponse();
        }

        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        // Escaping keeps spaces, &, ? and = in the query from breaking the query string, e.g. "tom
        // & jerry" becomes "tom%20%26%20jerry".
        var encodedQuery = Uri.EscapeDataString(query);
        var requestUri = $"search?query={encodedQuery}&page={page}";

        var response = await _httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);

        // Handle 401 Unauthorized - reset auth state and re-authenticate
        if (!response.IsSuccessStatusCode && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Reset authentication state
            _isAuthenticated = false;
            // Re-authenticate
            await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);
            // Retry request
            response = await _httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
        }

        // Reached after either the first response or one re-login and retry on 401; a second 401
        // falls through to this throw instead of looping.
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new HttpRequestException($"Seerr search failed with status {(int)response.StatusCode} ({response.StatusCode}). Request URI: {requestUri}, Details: {errorContent}");
        }

        var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // If deserialization yields null, it is logged and replaced by an empty response, so
        // callers never receive null.
        var searchResponse = JsonHelper.Deserialize<SeerrSearchResponse>(jsonContent);

        if (searchResponse == null)
        {
            this._logger.Debug("[Lucid Enhanced Requests] Deserialized search response was null, returning empty response");
        }

        return searchResponse ?? new SeerrSearchResponse();
    }

    /// <summary>
    /// Create a request for a movie or TV show in Seerr
    /// </summary>
    /// <param name="tmdbId">TMDB ID of the media</param>
    /// <param name="mediaType">Type of media: 'movie' or 'tv'</param>
    /// <param name="seerrUserId">Seerr user ID mapped from Jellyfin. If set, the request is sent with the API key on behalf of that user. If null, the logged-in session is used</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<SeerrRequestResponse> CreateRequestAsync(int tmdbId, string mediaType, int? seerrUserId = null, CancellationToken cancellationToken = default)
    {
        // Only the exact lower-case strings "movie" and "tv" are accepted; "Movie" throws
        // ArgumentException.
        if (mediaType != "movie" && mediaType != "tv")
        {
            throw new ArgumentException("mediaType must be 'movie' or 'tv'", nameof(mediaType));
        }

        const string requestUri = "request";
        // A supplied seerrUserId switches to API key mode: the session login is skipped, and the
        // key and user ID headers are set on this one message rather than on the client's
        // defaults.
        var useApiKey = seerrUserId.HasValue;
        // TV requests add seasons = "all"; the cast to object lets both anonymous shapes share one
        // variable.
        var requestPayload = mediaType == "tv"
            ? (object)new { mediaType, mediaId = tmdbId, seasons = "all", seerrUserId = useApiKey ? (int?)null : seerrUserId }
            : new { mediaType, mediaId = tmdbId, seerrUserId = useApiKey ? (int?)null : seerrUserId };

        var json = JsonHelper.Serialize(requestPayload);

        // Add seerrUserId header for user-scoped requests
        var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
        if (useApiKey)
        {
            // For example, seerrUserId 7 sends X-Seerr-User-Id: 7 alongside the key.
            request.Headers.Add("X-API-Key", this._apiKey);
            // Impersonate the mapped user via their user ID
            request.Headers.Add("X-Seerr-User-Id", seerrUserId.Value.ToString());
        }
        else
        {
            // Session mode logs in first so that the cookie is attached to the POST.
            await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);
        }

        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // Handle 401 Unauthorized - reset auth state and re-authenticate
        if (!response.IsSuccessStatusCode && response.StatusCode == System.Net.HttpStatusCode.Unauthorized && !useApiKey)
        {
            // Reset authentication state
            _isAuthenticated = false;

            // Re-authenticate
            await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

            // Retry request
            request = new HttpRequestMessage(HttpMethod.Post, requestUri);
            // A fresh HttpRequestMessage is built because HttpClient won't send the same message
            // twice; the retry runs only in session mode, since logging in again cannot change how
            // an API key request is judged.
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // Any failure left after the optional retry throws, with the status and response body in
        // the message.
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new HttpRequestException($"Seerr request creation failed with status {(int)response.StatusCode} ({response.StatusCode}). Details: {errorContent}");
        }

        var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var requestResponse = JsonHelper.Deserialize<SeerrRequestResponse>(jsonContent);

        // An empty response object stands in when the body deserializes to null.
        return requestResponse ?? new SeerrRequestResponse();
    }

    /// <summary>
    /// Get media details from Seerr by TMDB ID
    /// </summary>
    public async Task<SeerrMediaDetails?> GetMediaDetailsAsync(int tmdbId, string mediaType, CancellationToken cancellationToken = default)
    {
        // Unlike CreateRequestAsync, an unknown media type returns null instead of throwing.
        if (mediaType != "movie" && mediaType != "tv")
        {
            return null;
        }

        // The first login is outside the try, so its failure throws to the caller; a login during
        // the 401 retry is inside the try and yields null instead.
        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        // For example, tmdbId 603 with "movie" gives "movie/603" under /api/v1/.
        var requestUri = $"{mediaType}/{tmdbId}";

        try
        {
            var response = await _httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);

            // Handle 401 Unauthorized - reset auth state and re-authenticate
            if (!response.IsSuccessStatusCode && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Reset authentication state
                _isAuthenticated = false;

                // Re-authenticate
                await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

                // Retry request
                response = await _httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
            }

            // Any non-success status, including 404 or a second 401, returns null without logging.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return JsonHelper.Deserialize<SeerrMediaDetails>(jsonContent);
        }
        catch (Exception ex)
        {
            // Exceptions, timeouts and cancellation included, are logged at debug level and turned
            // into null.
            this._logger.Debug("[Lucid Enhanced Requests] Failed to get media details: {0}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Get Seerr user ID by matching Jellyfin/Emby user ID
    /// </summary>
    /// <param name="embyUserId">Jellyfin/Emby user ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task<int?> GetSeerrUserIdByEmbyUserId(string embyUserId, CancellationToken cancellationToken = default)
    {
        // A blank ID returns null without logging in or making a request.
        if (string.IsNullOrWhiteSpace(embyUserId))
        {
            return null;
        }

        await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

        // Only this single response with take=100 is searched; no further pages are fetched.
        const string requestUri = "user?take=100";

        try
        {
            var response = await _httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);

            // Handle 401 Unauthorized - reset auth state and re-authenticate
            if (!response.IsSuccessStatusCode && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Reset authentication state
                _isAuthenticated = false;

                // Re-authenticate
                await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);

                // Retry request
                response = await _httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
            }

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var userListResponse = JsonHelper.Deserialize<SeerrUserListResponse>(jsonContent);

            // A missing body or missing Results list is treated as no match.
            if (userListResponse?.Results == null)
            {
                return null;
            }

            // Try to match by Jellyfin/Emby ID first
            foreach (var user in userListResponse.Results)
            {
                // Match by Jellyfin user ID
                if (!string.IsNullOrEmpty(user.JellyfinUserId) &&
                    user.JellyfinUserId.Equals(embyUserId, StringComparison.OrdinalIgnoreCase))
                {
                    // The comparison is ordinal and ignores case, so "ABC" matches "abc"; empty
                    // IDs are skipped so that a blank field never matches.
                    return user.Id;
                }

                // Match by Plex ID as a fallback
                if (!string.IsNullOrEmpty(user.PlexId) &&
                    user.PlexId.Equals(embyUserId, StringComparison.OrdinalIgnoreCase))
                {
                    // Each user is checked against JellyfinUserId and then PlexId before moving
                    // on, so an earlier user's Plex match beats a later user's Jellyfin match.
                    return user.Id;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            // Same failure handling as GetMediaDetailsAsync: logged at debug level and returned as
            // null.
            this._logger.Debug("[Lucid Enhanced Requests] Failed to lookup Seerr user by Emby ID: {0}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Test the connection to Seerr server
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Runs three steps in order: an unauthenticated GET of the API root, then login, then a
        // GET of "user" with the session; the first failing step's message is returned, and the
        // outer catch for Exception keeps any exception from escaping.
        try
        {
            // Call the API root endpoint '/api/v1'
            var response = await _httpClient.GetAsync("", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return (false, $"Seerr server unreachable: {(int)response.StatusCode} - {response.ReasonPhrase}");
            }

            // Login errors are caught here so that their message carries the authentication prefix
            // instead of the generic handlers below.
            try
            {
                await EnsureAuthenticatedAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return (false, $"Failed to authenticate to Seerr: {ex.Message}");
            }

            // Try a quick authenticated request (e.g. /api/v1/user)
            var testResponse = await _httpClient.GetAsync("user", cancellationToken).ConfigureAwait(false);
            // There is no 401 retry here, so a rejected session is reported as a failure.
            if (!testResponse.IsSuccessStatusCode)
            {
                return (false, $"Seerr user request failed: {(int)testResponse.StatusCode} - {testResponse.ReasonPhrase}");
            }

            var jsonContent = await testResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // A body shorter than 2 characters cannot hold a JSON object, e.g. a lone "1".
            if (string.IsNullOrWhiteSpace(jsonContent) || jsonContent.Length < 2)
            {
                return (false, "Seerr returned an empty response");
            }

            // Extract username if available
            try
            {
                // If the body isn't a JSON object, TryGetProperty throws and the catch below
                // reports a read failure; a username that is present but not a string throws from
                // GetString the same way.
                var userResponse = JsonHelper.Deserialize<JsonElement>(jsonContent);
                var username = userResponse.TryGetProperty("username", out var usernameElement)
                    ? usernameElement.GetString()
                    : "Unknown";
                return (true, $"Successfully authenticated to Seerr as {username}.");
            }
            catch
            {
                return (false, "Failed to read the Seerr authentication response");
            }
        }
        catch (HttpRequestException ex)
        {
            return (false, $"Seerr HTTP error: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            // Exceeding the shared client's 5-second timeout lands here, and cancellation through
            // the caller's token can too; both are reported as a timeout.
            return (false, "Seerr authentication request timed out");
        }
        catch (Exception ex)
        {
            return (false, $"Seerr error: {ex.Message}");
        }
    }

    /// <summary>
    /// Test the connection to Seerr server by validating the API key (Requests Only).
    /// </summary>
    public async Task<(bool Success, string Message)> TestApiKeyAsync(CancellationToken cancellationToken = default)
    {
        // Returns a failure message rather than throwing, unlike the constructor's check.
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            return (false, "Seerr Api Key cannot be empty");
        }

        try
        {
            // create a temporary handler that doesn't use cookies
            using var apiKeyHandler = new HttpClientHandler();
            // A separate cookie-less handler keeps the session cookie from _httpClient out of this
            // test, so success shows that the key alone was accepted.
            apiKeyHandler.UseCookies = false;

            using var apiKeyClient = new HttpClient(apiKeyHandler);
            apiKeyClient.BaseAddress = _httpClient.BaseAddress;
            // This 10-second limit is separate from the shared client's 5 seconds; the using
            // declarations dispose the client and handler when the method returns.
            apiKeyClient.Timeout = TimeSpan.FromSeconds(10);
            apiKeyClient.DefaultRequestHeaders.Add("Accept", "application/json");
            apiKeyClient.DefaultRequestHeaders.Add("X-API-Key", _apiKey);

            var response = await apiKeyClient.GetAsync("user", cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return (true, "API key validation successful");
            }

            // Any non-success status counts as a rejected key, and the status name, e.g.
            // Unauthorized, appears in the message.
            return (false, $"API key test failed: {response.StatusCode}.");
        }
        catch (Exception ex)
        {
            return (false, $"Seerr error: {ex.Message}");
        }
    }

    /// <summary>
    /// Disposing the shared client also disposes its handler and cookie container, and the login
    /// semaphore is released too; any later call on this instance fails.
    /// </summary>
    public void Dispose()
    {
        _httpClient?.Dispose();
        _authLock?.Dispose();
    }
}
