// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Services;

namespace MediaBrowser.Controller.Api
{
    public abstract class BaseApiService
    {
        protected BaseApiService() { }
        public IRequest Request { get; set; }
        public IHttpResultFactory ResultFactory { get; set; }
        public IAuthorizationContext AuthorizationContext { get; set; }
        protected virtual User GetUserForRequest(Guid requestedUserId, bool autoRevertToLoggedInUser) => null;
        protected virtual User GetUserForRequest(string requestedUserId, bool autoRevertToLoggedInUser) => null;
        protected virtual DtoOptions GetDtoOptions(IAuthorizationContext authContext, object request) => new DtoOptions();
    }

    public class BaseItemsRequest
    {
        public string UserId { get; set; }
        public int? StartIndex { get; set; }
        public int? Limit { get; set; }
        public string SearchTerm { get; set; }
        public string IncludeItemTypes { get; set; }
        public string ParentId { get; set; }
        public string Fields { get; set; }
        public bool? EnableUserData { get; set; }
        public bool EnableTotalRecordCount { get; set; } = true;
    }
}
