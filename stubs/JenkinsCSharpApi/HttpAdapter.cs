// Stand-in for the JenkinsCSharpApi library, which no registry serves: GETs a URL through a proxy.
using System;
using System.Net;
using System.Text;

namespace JenkinsCSharpApi.Infrastructure
{
    public class HttpAdapter
    {
        private readonly WebProxy _proxy;

        public HttpAdapter(WebProxy proxy)
        {
            _proxy = proxy;
        }

        /// <summary>
        /// GETs the URL with user and token as basic authentication and returns the body.
        /// </summary>
        public string Get(string url, string user, string token)
        {
            using (var client = new WebClient { Proxy = _proxy, Encoding = Encoding.UTF8 })
            {
                string credential = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + token));
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + credential;
                return client.DownloadString(url);
            }
        }
    }
}
