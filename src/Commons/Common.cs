using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// Settings and plain HTTP calls.
    /// </summary>
    public class Common
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// The appSettings value of the key, or the default when it is empty.
        /// </summary>
        public static string GetSettingsValue(ConfigSettingsEnums key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key.ToString()];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
        /// <summary>
        /// GET of url?query; returns the response text.
        /// </summary>
        public static string GetHttpResponse(string url, string query, int timeout)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, url + "?" + query), timeout);
        }
        /// <summary>
        /// POSTs the body as UTF-8 JSON; returns the response text.
        /// </summary>
        public static string PostHttpResponse(string url, string body, int timeout)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            return Send(request, timeout);
        }
        private static string Send(HttpRequestMessage request, int timeout)
        {
            using (var cancel = new CancellationTokenSource(timeout))
            using (var response = Client.Send(request, cancel.Token))
            using (var reader = new StreamReader(response.Content.ReadAsStream(cancel.Token), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
