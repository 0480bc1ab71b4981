// Stand-in for Emby Server's application host: builds its services, loads MidaRa.dll (plug-in, entry points,
// scheduled tasks, image enhancers, API services) by constructor injection, runs the entry points and serves REST
// on 127.0.0.1. Tests use it in-process: Host.Start(port, dataDir, libraryPath), Send(...), Login(...), Stop().
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using EmbyHost.Api;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Notifications;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using ILogger = MediaBrowser.Model.Logging.ILogger;

namespace EmbyHost;

public sealed class Host : IDisposable
{
    public static string DefaultLibraryPath => Path.Combine(AppContext.BaseDirectory, "library.json");

    private readonly Dictionary<Type, object> _services = new();
    private readonly ConcurrentQueue<string> _output = new();
    private readonly List<object> _built = new();
    private WebApplication _web;
    private Dispatcher _dispatcher;
    private bool _stopped;

    private Host(string dataDir, string libraryPath)
    {
        LibraryPath = Path.GetFullPath(libraryPath ?? DefaultLibraryPath);
        var run = Path.GetFullPath(dataDir ?? ".embyhost-data");
        Paths = new ApplicationPaths(Path.Combine(run, "data"), Path.Combine(run, "plugins"), Path.Combine(run, "plugins", "configurations"));
        foreach (var dir in new[] { Paths.DataPath, Paths.PluginsPath, Paths.PluginConfigurationsPath }) Directory.CreateDirectory(dir);
        LogManager = new LogManager(Print);
        Log = LogManager.GetLogger("EmbyHost");
        var file = ReadLibrary();
        AppHost = new ServerApplicationHost(this, Paths.DataPath);
        Library = new LibraryManager(this, file);
        Users = new UserManager(file);
        UserData = new UserDataManager(this, file, Library);
        Sessions = new SessionManager(this);
        Dto = new DtoService(this);
        Tasks = new TaskManager(this);
        // Only the services registered below can be injected, matched by exact parameter type;
        // Emby offers many more, such as IServerConfigurationManager, so a constructor that asks
        // for one cannot be built here.
        Register<Host>(this);
        Register<ILogManager>(LogManager);
        Register<ILibraryManager>(Library);
        Register<IUserManager>(Users);
        Register<IUserDataManager>(UserData);
        Register<ISessionManager>(Sessions);
        Register<ISessionContext>(Sessions);
        Register<IDtoService>(Dto);
        Register<ITaskManager>(Tasks);
        Register<INotificationManager>(new NotificationManager(this));
        Register<IJsonSerializer>(new Json());
        Register<IXmlSerializer>(new XmlSerializer());
        Register<IFileSystem>(new FileSystem());
        Register<IApplicationPaths>(Paths);
        Register<IServerApplicationHost>(AppHost);
        Register<IAuthorizationContext>(new AuthorizationContext());
        Register<IHttpResultFactory>(new HttpResultFactory());
    }

    public string LibraryPath { get; }
    public string LibraryDirectory => Path.GetDirectoryName(LibraryPath);
    public string BaseUrl { get; private set; }
    public ApplicationPaths Paths { get; }
    public LogManager LogManager { get; }
    public ILogger Log { get; }
    public ServerApplicationHost AppHost { get; }
    public LibraryManager Library { get; }
    public UserManager Users { get; }
    public UserDataManager UserData { get; }
    public SessionManager Sessions { get; }
    public DtoService Dto { get; }
    public TaskManager Tasks { get; }
    public object Plugin { get; private set; }
    public Guid PluginId { get; private set; }
    public List<IServerEntryPoint> EntryPoints { get; } = new();
    public List<IImageEnhancer> ImageEnhancers { get; } = new();
    public IReadOnlyList<Route> Routes => _dispatcher.Routes;

    /// <summary>Everything printed (log lines, session messages and commands, notifications, task runs), oldest first.</summary>
    public IReadOnlyCollection<string> Output => _output;

    /// <summary>Starts the host. <paramref name="port"/> 0 picks a free port; below 0 serves no HTTP (use <see cref="Send"/>).</summary>
    public static Host Start(int port = 8096, string dataDir = null, string libraryPath = null)
    {
        var host = new Host(dataDir, libraryPath);
        try
        {
            host.Load();
            if (port >= 0) host.Listen(port);
            return host;
        }
        catch
        {
            host.Stop();
            throw;
        }
    }

    private void Register<T>(T service) => _services[typeof(T)] = service;
    public T Resolve<T>() => _services.TryGetValue(typeof(T), out var s) ? (T)s : default;

    public void Print(string line)
    {
        Console.WriteLine(line);
        _output.Enqueue(line);
        while (_output.Count > 20000) _output.TryDequeue(out _);
    }

    /// <summary>Raises an event handler by handler, as Emby does: one failing subscriber is logged and skipped.</summary>
    public void Raise<T>(EventHandler<T> handler, object sender, T args)
    {
        foreach (var h in handler?.GetInvocationList().Cast<EventHandler<T>>() ?? Enumerable.Empty<EventHandler<T>>())
        {
            try { h(sender, args); }
            catch (Exception ex) { Log.ErrorException("{0} handler {1}.{2} failed", ex, typeof(T).Name, h.Method.DeclaringType?.Name, h.Method.Name); }
        }
    }

    private LibraryFile ReadLibrary()
    {
        using var stream = File.OpenRead(LibraryPath);
        return System.Text.Json.JsonSerializer.Deserialize<LibraryFile>(stream, Json.Options);
    }

    public (int Added, int Updated, int Removed) RefreshLibrary()
    {
        var result = Library.Refresh(ReadLibrary());
        Log.Info("Library refreshed from {0}: {1} added, {2} updated, {3} removed", LibraryPath, result.Added, result.Updated, result.Removed);
        return result;
    }

    /// <summary>Builds <paramref name="type"/> through its public constructor with the most parameters.</summary>
    public object Create(Type type)
    {
        var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
            ?? throw new InvalidOperationException($"{type.Name} has no public constructor");
        var args = ctor.GetParameters().Select(p => p.ParameterType == typeof(ILogger) ? LogManager.GetLogger(type.Name)
            : _services.TryGetValue(p.ParameterType, out var s) ? s
            : p.HasDefaultValue ? p.DefaultValue
            : throw new InvalidOperationException($"{type.Name}: nothing to inject for {p.ParameterType.Name} {p.Name}")).ToArray();
        try
        {
            return ctor.Invoke(args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    private List<T> Build<T>(IEnumerable<Type> types, string what)
    {
        var list = new List<T>();
        foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t)))
        {
            try
            {
                var instance = (T)Create(type);
                list.Add(instance);
                _built.Add(instance);
                Log.Info("{0} built: {1}", what, type.FullName);
            }
            catch (Exception ex)
            {
                Log.ErrorException("{0} {1} could not be built", ex, what, type.FullName);
            }
        }

        return list;
    }

    private void Load()
    {
        // Only the assembly named MidaRa is loaded here, and Single fails the start unless that
        // assembly holds exactly one concrete BasePlugin subclass; Emby loads each plug-in
        // assembly it finds in its plugins folder.
        var assembly = Assembly.Load("MidaRa");
        Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

        var pluginType = types.Single(t => !t.IsAbstract && BaseTypes(t).Any(b => b.IsGenericType && b.GetGenericTypeDefinition() == typeof(BasePlugin<>)));
        Plugin = Create(pluginType);
        _built.Add(Plugin);
        PluginId = (Guid)pluginType.GetProperty("Id")!.GetValue(Plugin)!;
        Log.Info("Plug-in loaded: {0} {1} (Id {2}) from {3}", pluginType.GetProperty("Name")!.GetValue(Plugin),
            pluginType.GetProperty("Version")!.GetValue(Plugin), PluginId.ToString("N"), assembly.Location);

        EntryPoints.AddRange(Build<IServerEntryPoint>(types, "Entry point"));
        Tasks.Tasks.AddRange(Build<IScheduledTask>(types, "Scheduled task"));
        ImageEnhancers.AddRange(Build<IImageEnhancer>(types, "Image enhancer"));
        var services = types.Concat(typeof(Host).Assembly.GetTypes())
            .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseApiService).IsAssignableFrom(t)).ToList();
        _dispatcher = new Dispatcher(this, services);
        foreach (var group in _dispatcher.Routes.GroupBy(r => r.Service))
            Log.Info("API service {0}: {1}", group.Key.FullName, string.Join(", ", group.Select(r => string.Join("|", r.Verbs) + " " + r.Template)));

        foreach (var entryPoint in EntryPoints)
        {
            try
            {
                entryPoint.Run();
                Log.Info("Entry point ran: {0}", entryPoint.GetType().Name);
            }
            catch (Exception ex)
            {
                Log.ErrorException("Entry point {0} failed in Run()", ex, entryPoint.GetType().Name);
            }
        }
    }

    private static IEnumerable<Type> BaseTypes(Type type)
    {
        for (var t = type.BaseType; t != null; t = t.BaseType) yield return t;
    }

    private void Listen(int port)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _web = builder.Build();
        ((IApplicationBuilder)_web).Run(Serve);
        _web.StartAsync().GetAwaiter().GetResult();
        BaseUrl = _web.Urls.First();
        Log.Info("Serving on {0}", BaseUrl);
    }

    private async Task Serve(HttpContext context)
    {
        var request = new HostRequest
        {
            Verb = context.Request.Method, Path = context.Request.Path.Value ?? "/", CancellationToken = context.RequestAborted,
            RemoteAddress = context.Connection.RemoteIpAddress ?? IPAddress.Loopback,
        };
        foreach (var (key, value) in context.Request.Headers) request.Headers[key] = value.ToString();
        foreach (var (key, value) in context.Request.Query) request.QueryString[key] = value.ToString();
        using (var body = new MemoryStream())
        {
            await context.Request.Body.CopyToAsync(body);
            request.Body = body.ToArray();
        }

        var reply = await _dispatcher.Dispatch(request);
        LogManager.GetLogger("HttpServer").Info("{0} {1} -> {2}", request.Verb, request.Path, reply.Status);
        context.Response.StatusCode = reply.Status;
        foreach (var (key, value) in reply.Headers) context.Response.Headers[key] = value;
        if (reply.ContentType != null) context.Response.ContentType = reply.ContentType;
        if (reply.Body.Length > 0 && !HttpMethods.IsHead(request.Verb))
        {
            context.Response.ContentLength = reply.Body.Length;
            await context.Response.Body.WriteAsync(reply.Body);
        }
    }

    /// <summary>Dispatches one request in-process, the way the HTTP server does.</summary>
    public Task<Reply> Send(string verb, string pathAndQuery, string token = null, object body = null, IDictionary<string, string> headers = null)
    {
        var q = pathAndQuery.IndexOf('?');
        var request = new HostRequest { Verb = verb, Path = q < 0 ? pathAndQuery : pathAndQuery[..q] };
        if (q >= 0)
            foreach (var (key, value) in QueryHelpers.ParseQuery(pathAndQuery[q..])) request.QueryString[key] = value.ToString();
        if (token != null) request.Headers["X-Emby-Token"] = token;
        foreach (var (key, value) in headers ?? new Dictionary<string, string>()) request.Headers[key] = value;
        if (body != null)
        {
            request.Body = body as byte[] ?? (body is string text ? Encoding.UTF8.GetBytes(text)
                : System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json.Options));
            request.Headers["Content-Type"] ??= "application/json";
        }

        return _dispatcher.Dispatch(request);
    }

    /// <summary>Signs in through POST /Users/AuthenticateByName; returns the access token.</summary>
    public async Task<string> Login(string userName, string password)
    {
        var reply = await Send("POST", "/Users/AuthenticateByName", body: new { Username = userName, Pw = password });
        return reply.Status == 200 ? reply.Json.GetProperty("AccessToken").GetString()
            : throw new InvalidOperationException($"Sign-in of {userName} failed: {reply}");
    }

    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        try { _web?.StopAsync().Wait(TimeSpan.FromSeconds(5)); } catch (Exception ex) { Log.ErrorException("HTTP stop failed", ex); }
        Tasks.Stop();
        foreach (var disposable in Enumerable.Reverse(EntryPoints).Cast<object>().Concat(_built.Except(EntryPoints)).OfType<IDisposable>())
        {
            try { disposable.Dispose(); }
            catch (Exception ex) { Log.ErrorException("Dispose of {0} failed", ex, disposable.GetType().Name); }
        }

        (_web as IDisposable)?.Dispose();
        Log.Info("Stopped");
    }

    public void Dispose() => Stop();
}
