/*
 * Adapts HttpWebRequest to the shared HttpWebRequestAdapter abstraction. The URI goes to both the
 * base class and a request made with WebRequest.CreateHttp, and every overridden property reads
 * and writes straight through to that request. Set properties before calling GetRequestStreamAsync
 * or GetResponseAsync, because HttpWebRequest rejects many changes once a request has started.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Cyvotro.Common.Net;

namespace Cyvotro.Common.Android.Net
{
    public class AndroidHttpWebRequestAdapter : HttpWebRequestAdapter
    {
        private readonly HttpWebRequest _request;

        public AndroidHttpWebRequestAdapter(Uri uri) : base(uri)
        {
            _request = WebRequest.CreateHttp(uri);
        }

        public AndroidHttpWebRequestAdapter(string url) : base(url)
        {
            _request = WebRequest.CreateHttp(url);
        }

        public override string Method { get => _request.Method; set => _request.Method = value; }
        public override WebHeaderCollection Headers { get => _request.Headers; set => _request.Headers = value; }
        public override bool PreAuthenticate { get => _request.PreAuthenticate; set => _request.PreAuthenticate = value; }
        public override bool SendChunked { get => _request.SendChunked; set => _request.SendChunked = value; }
        public override bool AllowWriteStreamBuffering { get => _request.AllowWriteStreamBuffering; set => _request.AllowWriteStreamBuffering = value; }
        public override bool AllowReadStreamBuffering { get => _request.AllowReadStreamBuffering; set => _request.AllowReadStreamBuffering = value; }
        public override string ContentType { get => _request.ContentType; set => _request.ContentType = value; }

        public override async Task<Stream> GetRequestStreamAsync()
        {
           return await _request.GetRequestStreamAsync();
        }

        /// <summary>
        /// The cast holds because CreateHttp only builds HTTP or HTTPS requests. Error status codes
        /// arrive as a WebException thrown from the await, not as a returned response.
        /// </summary>
        public override async Task<HttpWebResponse> GetResponseAsync()
        {
            var response = await _request.GetResponseAsync();
         
            return (HttpWebResponse)response;
        }
    }
}
