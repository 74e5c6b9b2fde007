/*
 * The HTTP side of every cloud call. A request {endpoint, method, param} goes to the named
 * HttpClient's base address plus the endpoint: a Get (or Delete) carries param as the query string,
 * any other method carries it as a JSON body. The signed-in user's access token rides along as a
 * Bearer header. The reply is {result: success flag, statuscode, content: reply body text}; a
 * failed status, an unreachable server or any exception gives result false and empty content.
 * The shared container builds it from the account manager, the per-machine container from
 * IModelCloudUploaderInitializer.
 */
using System.Net.Http.Headers;
using System.Text;
using BrivaVo.ConnectHub3.Core.Cloud;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub3.Core.Dlls.Cloud
{
    public class CloudUploader
    {
        readonly IHttpClientFactory _httpClientFactory;
        readonly Func<IAccountManager?> _accountManager;

        public CloudUploader(IHttpClientFactory httpClientFactory, IAccountManager? accountManager)
        {
            _httpClientFactory = httpClientFactory;
            _accountManager = () => accountManager;
        }

        public CloudUploader(IHttpClientFactory httpClientFactory, IModelCloudUploaderInitializer initializer)
        {
            _httpClientFactory = httpClientFactory;
            _accountManager = () => initializer?.GetAccountManagerInstance();
        }

        /// <summary>
        /// Sends the request through the "D2C" client; never throws.
        /// </summary>
        public Task<JObject> D2CInvoke(JObject request) => Invoke("D2C", request);

        /// <summary>
        /// Posts the notification to "notifications" of the "Notification" client. True when the
        /// server accepted it.
        /// </summary>
        public async Task<bool> NotificationInvoke(JObject notification)
        {
            var request = new JObject { ["endpoint"] = "notifications", ["method"] = "Post", ["param"] = notification };
            return (await Invoke("Notification", request))["result"]?.Value<bool>() == true;
        }

        /// <summary>
        /// Asks the directory which sign-in name belongs to the mail address. Null when the address
        /// is unknown; an unreachable server throws HttpRequestException, which the sign-in flow shows.
        /// </summary>
        public async Task<string?> D2AADInvoke(string mail)
        {
            try
            {
                using var response = await _httpClientFactory.CreateClient("D2AAD").GetAsync("users?mail=" + Uri.EscapeDataString(mail));
                if (!response.IsSuccessStatusCode) return null;
                return JObject.Parse(await response.Content.ReadAsStringAsync())["username"]?.ToString();
            }
            catch (Exception e) when (e is not HttpRequestException)
            {
                throw new HttpRequestException(e.Message, e);
            }
        }

        async Task<JObject> Invoke(string clientName, JObject request)
        {
            try
            {
                string endpoint = request["endpoint"]?.ToString() ?? string.Empty;
                var method = new HttpMethod((request["method"]?.ToString() ?? "Get").ToUpperInvariant());
                var param = request["param"] as JObject ?? new JObject();
                using var message = new HttpRequestMessage(method, endpoint);
                if (method == HttpMethod.Get || method == HttpMethod.Delete)
                {
                    var query = string.Join("&", param.Properties().Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value.ToString())));
                    message.RequestUri = new Uri(query.Length == 0 ? endpoint : endpoint + "?" + query, UriKind.Relative);
                }
                else
                {
                    message.Content = new StringContent(param.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }
                var accountManager = _accountManager();
                if (accountManager?.IsSignIn == true && await accountManager.AccessToken() is string token && token.Length > 0)
                {
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                using var response = await _httpClientFactory.CreateClient(clientName).SendAsync(message);
                return new JObject
                {
                    ["result"] = response.IsSuccessStatusCode,
                    ["statuscode"] = (int)response.StatusCode,
                    ["content"] = response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : string.Empty,
                };
            }
            catch (Exception)
            {
                return new JObject { ["result"] = false, ["statuscode"] = 0, ["content"] = string.Empty };
            }
        }
    }
}
