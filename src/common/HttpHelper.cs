using Newtonsoft.Json;
using SuperVpn.model;

namespace SuperVpn.common
{
    public static class HttpHelper
    {
        /// <summary>
        /// Sets AppConfig.User from the user JSON of a login, receive or user_info reply. A reply
        /// that holds no user with a token sets null. It never throws.
        /// </summary>
        public static void SetUser(string result)
        {
            try
            {
                User user = JsonConvert.DeserializeObject<User>(result);
                AppConfig.User = string.IsNullOrEmpty(user?.Token) ? null : user;
            }
            catch (Exception)
            {
                AppConfig.User = null;
            }
        }
    }
}
