using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SuperVpn.common
{
    /// <summary>
    /// One request to the API server: POSTs param as a JSON object to the setting api_url + key and
    /// hands the reply to response.
    /// </summary>
    public class THGHttp
    {
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string key;
        private readonly Dictionary<string, object> param;
        private readonly IResponse response;
        private readonly int timeout;

        /// <param name="timeout">seconds</param>
        public THGHttp(string key, Dictionary<string, object> param, IResponse response, int timeout)
        {
            this.key = key;
            this.param = param;
            this.response = response;
            this.timeout = timeout;
        }

        /// <summary>
        /// Returns at once. The reply {"code":0,"msg":"","data":...} calls response.Success with data
        /// as JSON text; another code calls response.Failure with msg; no answer, a time-out or a reply
        /// of another shape calls response.Failure with text 006. Both are called off the UI thread.
        /// </summary>
        public void AsyncRequest()
        {
            Task.Run(this.Request);
        }

        private async Task Request()
        {
            int? code;
            JObject reply = null;
            try
            {
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(this.timeout));
                string body = JsonConvert.SerializeObject(this.param ?? new Dictionary<string, object>());
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using HttpResponseMessage httpResponse = await client.PostAsync(AppConfigHelper.GetVal("api_url", "") + this.key, content, cancel.Token);
                reply = JObject.Parse(await httpResponse.Content.ReadAsStringAsync(cancel.Token));
                code = reply.Value<int?>("code");
            }
            catch (Exception)
            {
                code = null;
            }

            if (code == null)
            {
                this.response.Failure(this.key, LanguageHelper.Instance().GetTranslation("006"));
            }
            else if (code == 0)
            {
                this.response.Success(this.key, reply["data"]?.ToString(Formatting.None));
            }
            else
            {
                this.response.Failure(this.key, reply.Value<string>("msg"));
            }
        }
    }
}
