using Newtonsoft.Json;

namespace SuperVpn.model
{
    /// <summary>
    /// The logged-in account, as the API server sends it.
    /// </summary>
    public class User
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>
        /// The token that the web pages take.
        /// </summary>
        [JsonProperty("user_str")]
        public string UserStr { get; set; }

        /// <summary>
        /// "0" guest, "1" account.
        /// </summary>
        [JsonProperty("user_type")]
        public string UserType { get; set; }

        /// <summary>
        /// Seconds of paid time left.
        /// </summary>
        [JsonProperty("time_left")]
        public long TimeLeft { get; set; }

        /// <summary>
        /// The time left as the text shown.
        /// </summary>
        [JsonProperty("vip_time_hour")]
        public string VipTimeHour { get; set; }

        /// <summary>
        /// 1 once the free time was claimed.
        /// </summary>
        [JsonProperty("received")]
        public int Received { get; set; }
    }
}
