using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleVia.Helpers;
using EvleVia.Models;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace EvleVia.Services
{
    /// <summary>
    /// HTTP plumbing of the backend client: requests with the bearer token when the instance
    /// uses it, parsing of the replies, and the stored session.
    /// </summary>
    public class HttpRequestsHelpers
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        protected bool _instanceUsesBearerToken;

        protected Task<HttpResponseMessage> GetRequest(string url, int timeoutSeconds = 60)
        {
            return SendRequest(new HttpRequestMessage(HttpMethod.Get, url), timeoutSeconds, true, false);
        }

        /// <summary>
        /// Posts the JSON payload (an empty body when null). textResponse also accepts a text/plain
        /// reply; noCache asks that no cached reply is used.
        /// </summary>
        protected Task<HttpResponseMessage> PostRequest(string url, string payload = null, int timeoutSeconds = 60, bool textResponse = true, bool noCache = false)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payload ?? string.Empty, Encoding.UTF8, "application/json")
            };
            return SendRequest(request, timeoutSeconds, textResponse, noCache);
        }

        /// <summary>
        /// The headers, the token included, are set before the first await, so a caller may clear
        /// the session right after starting a request.
        /// </summary>
        async Task<HttpResponseMessage> SendRequest(HttpRequestMessage request, int timeoutSeconds, bool textResponse, bool noCache)
        {
            request.Headers.Accept.ParseAdd("application/json");
            if (textResponse)
                request.Headers.Accept.ParseAdd("text/plain");
            if (noCache)
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            if (_instanceUsesBearerToken && !string.IsNullOrWhiteSpace(App.WebApiToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", App.WebApiToken);

            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                var response = await client.SendAsync(request, cts.Token);
                // Read now, so the body is still there after the timeout's token is gone.
                await response.Content.LoadIntoBufferAsync();
                return response;
            }
        }

        /// <summary>
        /// A null reply gives null. A BaseApiResponseModel subclass comes back also on an error
        /// status, with statusCode, result and error filled from the reply; a StringMessageRequest
        /// gets the body text in Content. Any other type is null on an error status.
        /// </summary>
        protected async Task<T> ParseHttpResponse<T>(HttpResponseMessage response)
        {
            if (response == null)
                return default;

            string body = await response.Content.ReadAsStringAsync();
            bool isApiResponse = typeof(BaseApiResponseModel).IsAssignableFrom(typeof(T));
            if (!response.IsSuccessStatusCode && !isApiResponse)
                return default;

            T model = default;
            if (typeof(T) == typeof(StringMessageRequest))
            {
                model = (T)(object)new StringMessageRequest { Content = body };
            }
            else
            {
                try
                {
                    model = JsonConvert.DeserializeObject<T>(body);
                }
                catch (JsonException)
                {
                }
                if (model == null && isApiResponse)
                    model = Activator.CreateInstance<T>();
            }

            if (model is BaseApiResponseModel apiModel)
            {
                var status = new BaseApiResponseModel(response);
                apiModel.statusCode = status.statusCode;
                apiModel.result = status.result;
                // On an error status the server's error text (ERR-AUTH, PENDING, ...) is the error.
                apiModel.error = response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body) ? status.error : body.Trim();
            }
            return model;
        }

        /// <summary>
        /// Ends the session: token, user id and the user's data are cleared, the stored token and
        /// user id removed (email and password stay for the login page). The push token is
        /// unregistered from the server first when asked.
        /// </summary>
        protected void RemoveLoginInfoFromApp(bool unregisterPushToken)
        {
            if (unregisterPushToken)
            {
                PushNotificationsRegistrationService.PushUnregisterAll().ContinueWith(
                    t => AppCenterHelpers.TrackError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }

            App.WebApiToken = string.Empty;
            App.UserId = -1;
            App.UserInfo = null;
            App.TrackersList = null;
            App.TrackerSelectedUid = string.Empty;
            SecureStorage.Remove(StorageConstants.WebToken);
            SecureStorage.Remove(StorageConstants.UserId);
        }
    }
}
