// Stand-in for Emby Server's REST layer: matches [Route] DTOs, binds path, query and JSON body, checks the
// X-Emby-Token, calls the service's Get/Post/Delete/Head/Any method and writes its result (IRequest, IResponse,
// IHttpResultFactory, HttpException/ResourceNotFoundException statuses).
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Services;
using Microsoft.AspNetCore.WebUtilities;

namespace EmbyHost;

public sealed class HostRequest : IRequest
{
    public string Verb { get; set; } = "GET";
    public string Path { get; set; } = "/";
    public NameValueCollection Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public NameValueCollection QueryString { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string[] AcceptTypes => (Headers["Accept"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(a => a.Split(';')[0].Trim()).ToArray();
    public string UserAgent => Headers["User-Agent"];
    public IResponse Response { get; } = new HostResponse();
    public CancellationToken CancellationToken { get; set; }
    public IPAddress RemoteAddress { get; set; } = IPAddress.Loopback;
    public byte[] Body { get; set; } = Array.Empty<byte>();
}

public sealed class HostResponse : IResponse
{
    public int StatusCode { get; set; } = 200;
    public string StatusDescription { get; set; }
}

/// <summary>What the host answered: status, headers and body bytes.</summary>
public sealed class Reply
{
    public int Status { get; set; }
    public string ContentType { get; set; }
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body { get; set; } = Array.Empty<byte>();
    public string Text => Encoding.UTF8.GetString(Body);
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
    public override string ToString() => $"{Status} {Text}";
}

/// <summary>The answer of <see cref="IHttpResultFactory.GetStaticResult"/>: written out as raw bytes.</summary>
public sealed class StaticResult
{
    public StaticResultOptions Options { get; init; }
    public StreamHandler Content { get; init; }
}

public sealed class HttpResultFactory : IHttpResultFactory
{
    public async Task<object> GetStaticResult(IRequest requestContext, StaticResultOptions options) => new StaticResult
    {
        Options = options,
        Content = options.IsHeadRequest || options.ContentFactory == null ? null
            : await options.ContentFactory(0, null, (requestContext as HostRequest)?.CancellationToken ?? default).ConfigureAwait(false),
    };
}

public sealed class AuthorizationContext : IAuthorizationContext { }

public sealed record Route(string Template, string[] Segments, string[] Verbs, Type Dto, Type Service);

public sealed class Dispatcher
{
    private static readonly string[] Verbs = { "GET", "POST", "PUT", "DELETE", "HEAD" };
    private readonly Host _host;
    private readonly HttpResultFactory _results = new();
    private readonly AuthorizationContext _authorization = new();

    public Dispatcher(Host host, IEnumerable<Type> services)
    {
        _host = host;
        Routes = services
            .SelectMany(s => s.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetParameters().Length == 1 && (m.Name == "Any" || Verbs.Contains(m.Name.ToUpperInvariant())))
                .Select(m => (Service: s, Dto: m.GetParameters()[0].ParameterType)))
            .Distinct()
            .SelectMany(x => x.Dto.GetCustomAttributes<RouteAttribute>(true).Select(r => new Route(r.Path,
                r.Path.Trim('/').Split('/'), string.IsNullOrWhiteSpace(r.Verbs) ? Verbs : r.Verbs.ToUpperInvariant().Split(',', ' ', StringSplitOptions.RemoveEmptyEntries),
                x.Dto, x.Service)))
            .OrderByDescending(r => r.Segments.Count(s => !s.StartsWith('{')))
            .ToList();
    }

    public IReadOnlyList<Route> Routes { get; }

    public async Task<Reply> Dispatch(HostRequest request)
    {
        try
        {
            var segments = request.Path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var candidates = Routes.Where(r => r.Segments.Length == segments.Length && r.Segments.Zip(segments)
                .All(p => p.First.StartsWith('{') || string.Equals(p.First, p.Second, StringComparison.OrdinalIgnoreCase))).ToList();
            var route = candidates.FirstOrDefault(r => r.Verbs.Contains(request.Verb.ToUpperInvariant()));
            if (route == null)
                return Text(candidates.Count > 0 ? 405 : 404, candidates.Count > 0 ? "Method not allowed" : $"No route for {request.Verb} {request.Path}");
            if (!route.Dto.IsDefined(typeof(UnauthenticatedAttribute), true) && _host.Sessions.GetSession(request) == null)
                return Text(401, "Access token is invalid or expired.");

            var dto = Bind(route, segments, request);
            var method = route.Service.GetMethod(request.Verb, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase, new[] { route.Dto })
                ?? route.Service.GetMethod("Any", new[] { route.Dto });
            var service = (BaseApiService)_host.Create(route.Service);
            service.Request = request;
            service.ResultFactory = _results;
            service.AuthorizationContext = _authorization;
            object result;
            try
            {
                result = method.Invoke(service, new[] { dto });
                if (result is Task task)
                {
                    await task.ConfigureAwait(false);
                    result = task.GetType().GetProperty("Result")?.GetValue(task);
                    if (result?.GetType().Name == "VoidTaskResult") result = null;
                }
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            finally
            {
                (service as IDisposable)?.Dispose();
            }

            return await Write(result, request).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return Error(ex, request);
        }
    }

    private Reply Error(Exception ex, HostRequest request)
    {
        switch (ex)
        {
            case TargetInvocationException { InnerException: { } inner }:
                return Error(inner, request);
            case HttpException h:
                return Text((int?)h.StatusCode ?? 500, h.Message);
            case ResourceNotFoundException:
                return Text(404, ex.Message);
            case BindException:
                return Text(400, ex.Message);
            default:
                _host.Log.ErrorException("{0} {1} failed", ex, request.Verb, request.Path);
                return Text(500, ex.Message);
        }
    }

    private static Reply Text(int status, string text) =>
        new() { Status = status, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text ?? "") };

    private static async Task<Reply> Write(object result, HostRequest request)
    {
        var status = request.Response.StatusCode;
        switch (result)
        {
            case null:
                return new Reply { Status = status == 200 ? 204 : status };
            case StaticResult s:
            {
                // Range headers are never read, so every static answer is a 200 with the whole
                // body. Emby answers ranged requests with partial content.
                var reply = new Reply { Status = 200, ContentType = s.Options.ContentType };
                foreach (var (k, v) in s.Options.ResponseHeaders ?? new Dictionary<string, string>()) reply.Headers[k] = v;
                if (s.Options.CacheDuration is { } age) reply.Headers["Cache-Control"] = $"public, max-age={(long)age.TotalSeconds}";
                if (s.Content?.Stream is { } stream)
                {
                    await using (stream) reply.Body = await ReadAll(stream).ConfigureAwait(false);
                }

                reply.Headers["Content-Length"] = (s.Options.ContentLength ?? s.Content?.Length ?? reply.Body.Length).ToString();
                return reply;
            }
            case Stream stream:
                await using (stream)
                    return new Reply { Status = status, ContentType = "application/octet-stream", Body = await ReadAll(stream).ConfigureAwait(false) };
            default:
                return new Reply
                {
                    Status = status, ContentType = "application/json; charset=utf-8",
                    Body = JsonSerializer.SerializeToUtf8Bytes(result, result.GetType(), Json.Options),
                };
        }
    }

    private static async Task<byte[]> ReadAll(Stream stream)
    {
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer).ConfigureAwait(false);
        return buffer.ToArray();
    }

    private sealed class BindException(string message, Exception inner) : Exception(message, inner);

    /// <summary>JSON body first, then the query (and form fields), then the path segments.</summary>
    private static object Bind(Route route, string[] segments, HostRequest request)
    {
        var type = route.Dto;
        var form = (request.Headers["Content-Type"] ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
        object dto = null;
        if (request.Body.Length > 0 && !form && request.Body.Any(b => !char.IsWhiteSpace((char)b)))
        {
            try { dto = JsonSerializer.Deserialize(request.Body, type, Json.Options); }
            catch (JsonException ex) { throw new BindException($"Invalid JSON body: {ex.Message}", ex); }
        }

        dto ??= Activator.CreateInstance(type);
        var values = request.QueryString.AllKeys.Where(k => k != null).Select(k => (k, request.QueryString[k])).ToList();
        if (form)
            values.AddRange(QueryHelpers.ParseQuery(Encoding.UTF8.GetString(request.Body)).Select(p => (p.Key, p.Value.ToString())));
        values.AddRange(route.Segments.Zip(segments).Where(p => p.First.StartsWith('{')).Select(p => (p.First.Trim('{', '}'), p.Second)));
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToList();
        foreach (var (name, text) in values)
        {
            var property = properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name, name, StringComparison.OrdinalIgnoreCase));
            if (property == null) continue;
            try { property.SetValue(dto, Convert(text, property.PropertyType)); }
            catch (Exception ex) { throw new BindException($"Invalid value for {property.Name}: '{text}'", ex); }
        }

        return dto;
    }

    private static object Convert(string text, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target == typeof(string)) return text;
        if (string.IsNullOrEmpty(text)) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
        if (!target.IsArray) return TypeDescriptor.GetConverter(target).ConvertFromInvariantString(text);
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var array = Array.CreateInstance(target.GetElementType()!, parts.Length);
        for (var i = 0; i < parts.Length; i++) array.SetValue(Convert(parts[i], target.GetElementType()), i);
        return array;
    }
}
