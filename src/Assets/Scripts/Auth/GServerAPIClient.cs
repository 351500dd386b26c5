/*
 * Reaches the game server over HTTP from coroutines. GServerAPIClient builds each request from the
 * base URL, an optional bearer token and the anonymous id header, runs it as a task, yields once
 * per frame until the task finishes, then hands an ApiResult to the callback.
 * GServerConnectivityService repeats a GET /health probe on a host MonoBehaviour and raises
 * OnlineStateChanged on the first answer and on every change. The probe shares the client's base
 * URL, so with no URL set every probe fails and the service reports offline. StartMonitoring must
 * run first, since ProbeNow does nothing without a host.
 */
using System;
using System.Collections;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Assets.Scripts.App;
using UnityEngine;

namespace Assets.Scripts.Auth
{
    /// <summary>The outcome of a call to the game server.</summary>
    public class ApiResult
    {
        /// <summary>
        /// True only for a 2xx status; otherwise ErrorDetail holds the response body, the exception
        /// message, or the missing-server note.
        /// </summary>
        public bool Success;
        /// <summary>The HTTP status; 0 when the server could not be reached.</summary>
        public long StatusCode;
        public string ErrorDetail;
        public string Body;
    }

    /// <summary>Where the server clients run their coroutines.</summary>
    public static class AuthRuntime
    {
        public static MonoBehaviour CoroutineHost;
    }

    /// <summary>
    /// Calls the game server over HTTP, at the base URL from <see cref="ApplicationSettings"/>, as
    /// coroutines that end when the answer is in.
    /// </summary>
    public static class GServerAPIClient
    {
        /// <summary>
        /// One client is shared by all calls; a request over ten seconds ends in
        /// TaskCanceledException, which Exchange turns into status 0.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static IEnumerator PostJson(string path, string json, Action<ApiResult> callback, bool authorized)
            => Send(HttpMethod.Post, path, json, callback, authorized);

        public static IEnumerator PutJson(string path, string json, Action<ApiResult> callback, bool authorized)
            => Send(HttpMethod.Put, path, json, callback, authorized);

        public static IEnumerator GetJson(string path, Action<ApiResult> callback, bool authorized)
            => Send(HttpMethod.Get, path, null, callback, authorized);

        private static IEnumerator Send(HttpMethod method, string path, string json, Action<ApiResult> callback, bool authorized)
        {
            string baseUrl = ApplicationSettings.ServerBaseUrl;
            // Without a base URL the callback gets a failed result with status 0 and no request is
            // made.
            if (string.IsNullOrEmpty(baseUrl))
            {
                callback?.Invoke(new ApiResult { ErrorDetail = "No game server is set (" + ApplicationSettings.ServerUrlVariable + ")." });
                yield break;
            }

            var request = new HttpRequestMessage(method, baseUrl + path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            string token = AuthSession.Instance.AccessToken;
            // The token is sent only for authorized calls and when present; the anonymous header
            // below is added whenever anonymous play is active, whatever authorized says.
            if (authorized && !string.IsNullOrEmpty(token))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            if (AnonymousUserService.IsAnonymousActive())
                request.Headers.Add("X-Anonymous-Id", AnonymousUserService.EnsureInstallationId());

            Task<ApiResult> task = Exchange(request);
            // Yielding null waits one frame per check, so a caller's yield return on this
            // coroutine resumes only after the answer.
            while (!task.IsCompleted)
                yield return null;
            // The task has completed, so Result does not block; an exception other than the two
            // caught in Exchange is rethrown here as an AggregateException.
            callback?.Invoke(task.Result);
        }

        private static async Task<ApiResult> Exchange(HttpRequestMessage request)
        {
            try
            {
                // ConfigureAwait(false) lets the rest run off the main thread; only the finished
                // result crosses back, through the polling in Send.
                using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new ApiResult
                    {
                        Success = response.IsSuccessStatusCode,
                        StatusCode = (long)response.StatusCode,
                        Body = body,
                        ErrorDetail = response.IsSuccessStatusCode ? null : body
                    };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new ApiResult { StatusCode = 0, ErrorDetail = ex.Message };
            }
        }
    }

    /// <summary>
    /// Whether the game server answers: a probe of GET /health now and then while monitoring, with
    /// an event when the answer changes (and on the first answer).
    /// </summary>
    public static class GServerConnectivityService
    {
        public const float ProbeIntervalSeconds = 5f;

        /// <summary>
        /// False until the first probe answers.
        /// </summary>
        public static bool IsOnline { get; private set; }
        /// <summary>True while the first probe has not been answered yet.</summary>
        public static bool IsFirstAnswerPending => probing && !known;
        public static event Action<bool> OnlineStateChanged;

        private static MonoBehaviour host;
        private static Coroutine monitor;
        private static bool known;
        /// <summary>
        /// True while a probe is out; ProbeNow checks it so probes do not overlap, and
        /// IsFirstAnswerPending needs it together with no answer yet.
        /// </summary>
        private static bool probing;

        public static void StartMonitoring(MonoBehaviour monitorHost)
        {
            // Stopping first keeps a second start from leaving two loops running.
            StopMonitoring();
            host = monitorHost;
            monitor = host.StartCoroutine(MonitorRoutine());
        }

        public static void StopMonitoring()
        {
            if (host != null && monitor != null)
                host.StopCoroutine(monitor);
            // The host is kept, so ProbeNow still works after monitoring stops.
            monitor = null;
        }

        public static void ProbeNow()
        {
            if (host != null && !probing)
                host.StartCoroutine(ProbeRoutine());
        }

        public static void ResetForTests()
        {
            StopMonitoring();
            host = null;
            IsOnline = false;
            known = false;
            probing = false;
        }

        private static IEnumerator MonitorRoutine()
        {
            while (true)
            {
                // Waiting on the probe before the pause makes the period five seconds plus the
                // request time, up to the ten-second timeout.
                yield return ProbeRoutine();
                yield return new WaitForSeconds(ProbeIntervalSeconds);
            }
        }

        private static IEnumerator ProbeRoutine()
        {
            probing = true;
            ApiResult result = null;
            yield return GServerAPIClient.GetJson("/health", r => result = r, false);
            probing = false;
            bool online = result != null && result.Success;
            // Only the first answer or a change fires the event: online, online, offline fires
            // twice, for the first and the third.
            if (known && online == IsOnline)
                yield break;
            known = true;
            IsOnline = online;
            OnlineStateChanged?.Invoke(online);
        }
    }
}
