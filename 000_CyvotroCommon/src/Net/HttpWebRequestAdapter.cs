using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Cyvotro.Common.Net
{
    /// <summary>
    /// A web request that each platform supplies; shared code sets it up and sends it through
    /// these members.
    /// </summary>
    public abstract class HttpWebRequestAdapter
    {
        protected HttpWebRequestAdapter(Uri uri)
        {
        }

        protected HttpWebRequestAdapter(string url)
        {
        }

        public abstract string Method { get; set; }
        public abstract WebHeaderCollection Headers { get; set; }
        public abstract bool PreAuthenticate { get; set; }
        public abstract bool SendChunked { get; set; }
        public abstract bool AllowWriteStreamBuffering { get; set; }
        public abstract bool AllowReadStreamBuffering { get; set; }
        public abstract string ContentType { get; set; }
        public abstract Task<Stream> GetRequestStreamAsync();
        public abstract Task<HttpWebResponse> GetResponseAsync();
    }
}
