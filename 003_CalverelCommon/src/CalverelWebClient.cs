/*
 * Builds HTTP clients for the service API, as a WebClient subclass and as a factory for single
 * WebRequests. Both take their timeout from CalverelRequest.TimeoutSeconds converted to
 * milliseconds, add CalverelRequest's client headers and use a proxy that ProxyHelper picks for
 * the target URI. WebClient has no timeout setting of its own, so the subclass keeps the value and
 * applies it to every request that GetWebRequest creates.
 */
using System;
using System.Net;

namespace Calverel.Common
{
    /// <summary>
    /// WebClient for the service's API: form content type, client headers, proxy and a timeout
    /// (CalverelRequest.TimeoutSeconds unless given).
    /// </summary>
    public class CalverelWebClient : WebClient
    {
        private readonly int _timeoutMs;

        public CalverelWebClient(string uri) : this(CalverelRequest.TimeoutSeconds * 1000, uri)
        {
        }

        public CalverelWebClient(int timeoutMs, string uri)
        {
            _timeoutMs = timeoutMs;
            Headers[HttpRequestHeader.ContentType] = CalverelRequest.ContentType;
            CalverelRequest.AddClientHeadersToRequestHeaders(Headers);
            Proxy = ProxyHelper.SetProxy(Proxy, uri);
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // With a TimeoutSeconds of 30, this sets 30000 ms on each request.
            request.Timeout = _timeoutMs;
            return request;
        }
    }

    public static class CalverelWebRequest
    {
        public static WebRequest Create(string uri)
        {
            var request = WebRequest.Create(uri);
            request.Timeout = CalverelRequest.TimeoutSeconds * 1000;
            CalverelRequest.AddClientHeadersToRequestHeaders(request.Headers);
            request.Proxy = ProxyHelper.SetProxy(request.Proxy, uri);
            return request;
        }
    }
}
