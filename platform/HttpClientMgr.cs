/*
 * Hands out IHttpClient wrappers that all send through one HttpClient made with the manager, so
 * cookies set by one call go with the next. GetAsync and PostAsync give the response body as a
 * string; PostAsync sends its text as UTF-8 with the given content type. Disposing a wrapper
 * leaves that shared client open for the other wrappers.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DoDaWord.Common.Model;

namespace DoDaWord.Platform
{
    /// <summary>
    /// IHttpClientMgr over one shared HttpClient with a CookieContainer, so the logon session carries to every later call.
    /// </summary>
    public class HttpClientMgr : IHttpClientMgr
    {
        private HttpClient _httpClient = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });

        public IHttpClient Create()
        {
            return new SharedHttpClient(_httpClient);
        }

        private class SharedHttpClient : IHttpClient
        {
            private HttpClient _httpClient;

            public SharedHttpClient(HttpClient httpClient)
            {
                _httpClient = httpClient;
            }

            public Task<string> GetAsync(string uri)
            {
                return _httpClient.GetStringAsync(uri);
            }

            public async Task<string> PostAsync(string uri, string contentType, string data)
            {
                // Unlike GetAsync, whose GetStringAsync throws on a non-success status, this
                // returns the body of any response, error statuses included.
                var response = await _httpClient.PostAsync(uri, new StringContent(data, Encoding.UTF8, contentType));
                return await response.Content.ReadAsStringAsync();
            }

            public void Dispose()
            {
                // the HttpClient is shared
            }
        }
    }
}
