// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
using System.Net;

namespace MediaBrowser.Model.Net
{
    public class HttpException : Exception
    {
        public HttpException(string message) : base(message) { }
        public HttpException(string message, Exception innerException) : base(message, innerException) { }
        public HttpStatusCode? StatusCode { get; set; }
    }
}
