// Stand-in for the host program's utilities: the REST client the SDK calls, over System.Net.Http.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VALNEVIK.Huxley.Utilities.RestClient
{
    public interface IHttpRestClient : IDisposable
    {
        T GetJson<T>(string url);

        Task<HttpResponseMessage> Get(string url);

        Task<HttpResponseMessage> Post(string url);

        Task<HttpResponseMessage> PostJson(string url, object body);

        Task<HttpResponseMessage> Put(string url, string content);

        Task<HttpResponseMessage> PutJson(string url, object body);

        Task<HttpResponseMessage> Delete(string url, object body);
    }

    /// <summary>
    /// Sends the given headers on every request to urls relative to the base url; redirects are
    /// not followed, so a caller can read a Location header.
    /// </summary>
    public class HttpRestClient : IHttpRestClient
    {
        private readonly HttpClient _client;
        private readonly TimeSpan? _requestTimeout;

        public HttpRestClient(string baseUrl, StringDictionary headers, TimeSpan? requestTimeout = null)
        {
            _requestTimeout = requestTimeout;
            _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/")
            };
            if (requestTimeout.HasValue)
            {
                _client.Timeout = requestTimeout.Value;
            }
            foreach (DictionaryEntry header in headers)
            {
                _client.DefaultRequestHeaders.TryAddWithoutValidation((string)header.Key, (string)header.Value);
            }
        }

        public T GetJson<T>(string url) => Get(url).WaitForResponseAndDeserializeAsJson<T>(_requestTimeout);

        public Task<HttpResponseMessage> Get(string url) => Send(HttpMethod.Get, url, null);

        public Task<HttpResponseMessage> Post(string url) => Send(HttpMethod.Post, url, null);

        public Task<HttpResponseMessage> PostJson(string url, object body) => Send(HttpMethod.Post, url, Json(body));

        public Task<HttpResponseMessage> Put(string url, string content) => Send(HttpMethod.Put, url, new StringContent(content));

        public Task<HttpResponseMessage> PutJson(string url, object body) => Send(HttpMethod.Put, url, Json(body));

        public Task<HttpResponseMessage> Delete(string url, object body) => Send(HttpMethod.Delete, url, Json(body));

        public void Dispose() => _client.Dispose();

        private static HttpContent Json(object body) =>
            body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        private Task<HttpResponseMessage> Send(HttpMethod method, string url, HttpContent content) =>
            _client.SendAsync(new HttpRequestMessage(method, url) { Content = content });
    }

    /// <summary>
    /// An answer whose status is not a success; the message holds the answer's body.
    /// </summary>
    public class RestClientException : Exception
    {
        public RestClientException(int statusCode, string body) : base($"HTTP {statusCode}: {body}")
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; private set; }
    }

    public static class HttpResponseTaskExtensions
    {
        public static void WaitForResponseAndEnsureSuccess(this Task<HttpResponseMessage> task, TimeSpan? timeout)
        {
            if (!task.Wait(timeout ?? Timeout.InfiniteTimeSpan))
            {
                throw new TimeoutException("No answer within " + timeout);
            }
            var response = task.Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new RestClientException((int)response.StatusCode, ReadBody(response));
            }
        }

        public static T WaitForResponseAndDeserializeAsJson<T>(this Task<HttpResponseMessage> task, TimeSpan? timeout)
        {
            task.WaitForResponseAndEnsureSuccess(timeout);
            return JsonConvert.DeserializeObject<T>(ReadBody(task.Result));
        }

        private static string ReadBody(HttpResponseMessage response) =>
            response.Content == null ? string.Empty : response.Content.ReadAsStringAsync().Result;
    }
}
