// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using System.Collections.Specialized;

namespace MediaBrowser.Model.Services
{
    public interface IRequest
    {
        NameValueCollection Headers { get; }
        NameValueCollection QueryString { get; }
        string[] AcceptTypes { get; }
        string UserAgent { get; }
        IResponse Response { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path) : this(path, null) { }
        public RouteAttribute(string path, string verbs) { Path = path; Verbs = verbs; }
        public string Path { get; set; }
        public string Verbs { get; set; }
        public string Summary { get; set; }
    }

    public interface IReturn { }

    public interface IReturn<T> : IReturn { }

    public interface IReturnVoid : IReturn { }
}
