using SuperVpn.model;

namespace SuperVpn.common
{
    /// <summary>
    /// State shared by the windows while the program runs.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// The logged-in user, set by HttpHelper.SetUser. null when nobody is logged in.
        /// </summary>
        public static User User { get; set; }

        /// <summary>
        /// The web pages, read from the settings.
        /// </summary>
        public static Link Link { get; set; } = new Link();

        /// <summary>
        /// True while the system proxy points at the core.
        /// </summary>
        public static bool IsConnected { get; set; }
    }
}
