// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Services;

namespace MediaBrowser.Controller.Net
{
    public interface ISessionContext
    {
        User GetUser(IRequest requestContext);
        SessionInfo GetSession(IRequest requestContext);
    }

    public interface IAuthorizationContext { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
    public class UnauthenticatedAttribute : Attribute { }

    public class StaticResultOptions
    {
        public Guid CacheKey { get; set; }
        public string ContentType { get; set; }
        public TimeSpan? CacheDuration { get; set; }
        public long? ContentLength { get; set; }
        public bool IsHeadRequest { get; set; }
        public Func<long, long?, CancellationToken, Task<StreamHandler>> ContentFactory { get; set; }
        public IDictionary<string, string> ResponseHeaders { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public interface IHttpResultFactory
    {
        Task<object> GetStaticResult(IRequest requestContext, StaticResultOptions options);
    }
}
