// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;

namespace MediaBrowser.Controller.Authentication
{
    public class AuthenticationResult
    {
        public UserDto User { get; set; }
        public SessionInfo SessionInfo { get; set; }
    }
}
