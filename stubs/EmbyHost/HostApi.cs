// Stand-in for Emby Server's own REST services that MidaRa's runs need: sign-in, sessions, playback start,
// library refresh, scheduled tasks and plug-in configuration; plus Emby's request rules for its API services
// (BaseApiService.GetUserForRequest / GetDtoOptions).
using System.Net;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Api;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.Tasks;

namespace EmbyHost.Api;

/// <summary>Emby's request rules, shared by the host's own API services.</summary>
public abstract class HostApiService : BaseApiService
{
    protected HostApiService(Host host) => Host = host;
    protected Host Host { get; }
    protected User Caller => Host.Sessions.GetUser(Request);

    internal static HttpException Status(HttpStatusCode code, string message) => new(message) { StatusCode = code };

    protected override User GetUserForRequest(Guid requestedUserId, bool autoRevertToLoggedInUser)
    {
        var caller = Caller ?? throw Status(HttpStatusCode.Unauthorized, "Not signed in.");
        if (requestedUserId == Guid.Empty || requestedUserId == caller.Id) return caller;
        var user = Host.Users.GetUserById(requestedUserId) ?? throw new ResourceNotFoundException($"User {requestedUserId:N} not found.");
        if (caller.Policy.IsAdministrator) return user;
        return autoRevertToLoggedInUser ? caller : throw Status(HttpStatusCode.Forbidden, "Access to another user's data is not allowed.");
    }

    protected override User GetUserForRequest(string requestedUserId, bool autoRevertToLoggedInUser) =>
        GetUserForRequest(string.IsNullOrEmpty(requestedUserId) ? Guid.Empty
            : Guid.TryParse(requestedUserId, out var id) ? id : throw new ResourceNotFoundException($"User {requestedUserId} not found."),
            autoRevertToLoggedInUser);

    protected override DtoOptions GetDtoOptions(IAuthorizationContext authContext, object request)
    {
        object Value(string name) => request?.GetType().GetProperty(name)?.GetValue(request);
        return new DtoOptions
        {
            Fields = ((Value("Fields") as string) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(f => Enum.TryParse<ItemFields>(f, true, out var v) ? (ItemFields?)v : null).OfType<ItemFields>().ToArray(),
            EnableImages = Value("EnableImages") as bool? ?? true,
            ImageTypeLimit = Value("ImageTypeLimit") as int? ?? 1,
            EnableUserData = Value("EnableUserData") as bool? ?? true,
        };
    }

    protected User RequireAdmin()
    {
        var user = Caller ?? throw Status(HttpStatusCode.Unauthorized, "Not signed in.");
        return user.Policy.IsAdministrator ? user : throw Status(HttpStatusCode.Forbidden, "Administrators only.");
    }

    /// <summary>The item the user may see, by Guid or internal id; else ResourceNotFoundException.</summary>
    protected BaseItem FindItem(string id, User user)
    {
        var item = Host.Library.Find(id);
        return item != null && Host.Library.CanSee(user, item) ? item : throw new ResourceNotFoundException($"Item {id} not found.");
    }

    /// <summary>One page of items as DTOs; TotalRecordCount counts them all.</summary>
    protected QueryResult<BaseItemDto> Page(IReadOnlyList<BaseItem> items, BaseItemsRequest request, User user) => new()
    {
        Items = Host.Dto.GetBaseItemDtos(items.Skip(Math.Max(0, request.StartIndex ?? 0)).Take(request.Limit ?? int.MaxValue).ToArray(),
            GetDtoOptions(AuthorizationContext, request), user),
        TotalRecordCount = items.Count,
    };
}

[Route("/Users/AuthenticateByName", "POST")]
[Unauthenticated]
public class AuthenticateUserByName
{
    public string Username { get; set; }
    public string Pw { get; set; }
}

[Route("/Sessions", "GET")]
public class GetSessions { }

[Route("/Sessions/Playing", "POST")]
public class ReportPlaybackStart
{
    public string ItemId { get; set; }
}

[Route("/Library/Refresh", "POST")]
public class RefreshLibrary { }

[Route("/ScheduledTasks", "GET")]
public class GetScheduledTasks { }

[Route("/ScheduledTasks/Running/{Key}", "POST")]
public class StartScheduledTask
{
    public string Key { get; set; }
}

[Route("/Plugins/{Id}/Configuration", "GET")]
public class GetPluginConfiguration
{
    public string Id { get; set; }
}

[Route("/Plugins/{Id}/Configuration", "POST")]
public class UpdatePluginConfiguration
{
    public string Id { get; set; }
}

public class HostService : HostApiService
{
    public HostService(Host host) : base(host) { }

    public object Post(AuthenticateUserByName request)
    {
        var user = Host.Users.Authenticate(request.Username, request.Pw)
            ?? throw Status(HttpStatusCode.Unauthorized, "Invalid user name or password.");
        var http = (HostRequest)Request;
        // Only the token, the session and the user DTO come from the session service; the answer's
        // other fields are built right here.
        var (token, session, dto) = Host.Sessions.Open(user, http.RemoteAddress, Request.Headers["X-Emby-Authorization"] ?? Request.Headers["Authorization"]);
        return new { User = dto, SessionInfo = session, AccessToken = token, ServerId = Host.AppHost.SystemId };
    }

    public object Get(GetSessions request) => Host.Sessions.Sessions;

    public void Post(ReportPlaybackStart request)
    {
        var user = Caller;
        var session = Host.Sessions.GetSession(Request);
        var item = FindItem(request.ItemId, user);
        Host.Print($"session {session.Id}: {user.Name} started playing {item.Name}");
        Host.Sessions.ReportPlaybackStart(new PlaybackProgressEventArgs
        {
            Item = item, Session = session, Users = new List<User> { user },
            ClientName = session.Client, DeviceName = session.DeviceName, DeviceId = session.DeviceId,
        });
    }

    public object Post(RefreshLibrary request)
    {
        RequireAdmin();
        // This stub rescans synchronously and answers with the added, updated and removed counts.
        // Emby queues the library scan and answers at once with no body.
        var (added, updated, removed) = Host.RefreshLibrary();
        return new { Added = added, Updated = updated, Removed = removed };
    }

    public object Get(GetScheduledTasks request)
    {
        RequireAdmin();
        return Host.Tasks.Tasks.Select(t => new
        {
            t.Name, t.Key, t.Category, t.Description,
            IsHidden = (t as IConfigurableScheduledTask)?.IsHidden ?? false,
            IsEnabled = (t as IConfigurableScheduledTask)?.IsEnabled ?? true,
            State = Host.Tasks.IsRunning(t) ? "Running" : "Idle",
            CurrentProgressPercentage = Host.Tasks.Progress(t),
            LastExecutionResult = Host.Tasks.LastResult(t),
            Triggers = t.GetDefaultTriggers(),
        }).ToList();
    }

    /// <summary>Runs the task now and answers with its outcome once it ends.</summary>
    public async Task<object> Post(StartScheduledTask request)
    {
        RequireAdmin();
        var task = Host.Tasks.Tasks.FirstOrDefault(t => string.Equals(t.Key, request.Key, StringComparison.OrdinalIgnoreCase))
            ?? throw new ResourceNotFoundException($"No scheduled task with key {request.Key}.");
        // Awaiting the task here means the HTTP answer waits until the task finishes. Emby only
        // starts the task and answers straight away.
        return await Host.Tasks.Run(task);
    }

    public object Get(GetPluginConfiguration request)
    {
        RequireAdmin();
        return Plugin(request.Id).GetProperty("Configuration").GetValue(Host.Plugin);
    }

    public void Post(UpdatePluginConfiguration request)
    {
        RequireAdmin();
        var type = Plugin(request.Id);
        var body = ((HostRequest)Request).Body;
        BasePluginConfiguration configuration;
        try
        {
            configuration = (BasePluginConfiguration)System.Text.Json.JsonSerializer.Deserialize(body, (Type)type.GetProperty("ConfigurationType").GetValue(Host.Plugin), Json.Options);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw Status(HttpStatusCode.BadRequest, "Invalid configuration: " + ex.Message);
        }

        type.GetMethod("UpdateConfiguration").Invoke(Host.Plugin, new object[] { configuration });
        Host.Print($"plug-in configuration saved ({body.Length} bytes)");
    }

    private Type Plugin(string id) =>
        Host.Plugin != null && Guid.TryParse(id, out var g) && g == Host.PluginId ? Host.Plugin.GetType()
            : throw new ResourceNotFoundException($"No plug-in with id {id}.");
}
