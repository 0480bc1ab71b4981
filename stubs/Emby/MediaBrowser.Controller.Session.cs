// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using System.Net;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Events;
using MediaBrowser.Model.Session;

namespace MediaBrowser.Controller.Session
{
    public interface ISessionManager
    {
        IEnumerable<SessionInfo> Sessions { get; }
        Task SendMessageCommand(string controllingSessionId, string sessionId, MessageCommand command, CancellationToken cancellationToken);
        Task SendGeneralCommand(string controllingSessionId, string sessionId, GeneralCommand command, CancellationToken cancellationToken);
        event EventHandler<GenericEventArgs<AuthenticationResult>> AuthenticationSucceeded;
        event EventHandler<PlaybackProgressEventArgs> PlaybackStart;
        event EventHandler<SessionEventArgs> SessionStarted;
        event EventHandler<SessionEventArgs> CapabilitiesChanged;
    }

    public class SessionInfo
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public long UserInternalId { get; set; }
        public string UserName { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string Client { get; set; }
        public string ApplicationVersion { get; set; }
        public IPAddress RemoteEndPoint { get; set; }
        public DateTimeOffset LastActivityDate { get; set; }
        public ISessionController[] SessionControllers { get; set; } = Array.Empty<ISessionController>();
    }

    public interface ISessionController
    {
        bool IsSessionActive { get; }
        bool SupportsMessage(string messageType);
    }

    public class SessionEventArgs : EventArgs
    {
        public SessionInfo SessionInfo { get; set; }
    }
}
