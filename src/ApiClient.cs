using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AccountLogin
{
    /// <summary>
    /// Talks JSON to the server named by the ServerUrl setting. Paths are relative ("api/login").
    /// No call throws: a network failure or timeout comes back as a failed ApiResult.
    /// </summary>
    internal class ApiClient
    {
        private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private const int DefaultTimeoutMs = 15000;

        public string Token { get; set; }
        public string BaseUrl { get; private set; }

        static ApiClient()
        {
            // The sync long poll holds one connection for up to 35 s; the framework's default of
            // two per host would leave every other call waiting behind it.
            ServicePointManager.DefaultConnectionLimit = 64;
        }

        public ApiClient()
        {
            string url = ConfigurationManager.AppSettings["ServerUrl"] ?? "http://localhost:5080/";
            BaseUrl = url.EndsWith("/") ? url : url + "/";
        }

        public Task<ApiResult> GetAsync(string path, int timeoutMs)
        {
            return SendAsync(HttpMethod.Get, path, null, timeoutMs);
        }

        public Task<ApiResult> PostAsync(string path, Dictionary<string, object> body)
        {
            return SendAsync(HttpMethod.Post, path, body ?? new Dictionary<string, object>(), DefaultTimeoutMs);
        }

        private HttpRequestMessage Request(HttpMethod method, string path)
        {
            var req = new HttpRequestMessage(method, BaseUrl + path);
            if (Token != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            return req;
        }

        private async Task<ApiResult> SendAsync(HttpMethod method, string path, Dictionary<string, object> body, int timeoutMs)
        {
            var result = new ApiResult();
            var json = new JavaScriptSerializer();
            try
            {
                using (var cts = new CancellationTokenSource(timeoutMs))
                using (HttpRequestMessage req = Request(method, path))
                {
                    if (body != null) req.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage resp = await http.SendAsync(req, cts.Token).ConfigureAwait(false))
                    {
                        result.Status = (int)resp.StatusCode;
                        result.Ok = resp.IsSuccessStatusCode;
                        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A body that is not a JSON object (an HTML error page, say) leaves Data
                        // empty rather than failing the call.
                        try { result.Data = json.DeserializeObject(text) as Dictionary<string, object> ?? result.Data; }
                        catch (ArgumentException) { }
                        if (!result.Ok) result.Error = result.Get("error") ?? "The server answered " + result.Status + ".";
                    }
                }
            }
            catch (Exception)
            {
                // Timeouts, refused connections and broken answers all read the same to a person.
                result = new ApiResult { Status = 0, Error = "Couldn't reach the server." };
            }
            return result;
        }

        /// <summary>Saves path to file, reporting 0..1 as it goes; false on any failure.</summary>
        public async Task<bool> DownloadAsync(string path, string file, Action<float> progress)
        {
            try
            {
                using (HttpRequestMessage req = Request(HttpMethod.Get, path))
                using (HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return false;
                    long total = resp.Content.Headers.ContentLength ?? -1, done = 0;
                    using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream dst = File.Create(file))
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n).ConfigureAwait(false);
                            done += n;
                            if (total > 0 && progress != null) progress(Math.Min(1f, (float)done / total));
                        }
                    }
                    // A body shorter than its Content-Length is a broken download.
                    if (total >= 0 && done != total) return false;
                    if (progress != null) progress(1f);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
