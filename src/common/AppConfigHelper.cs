using System.Configuration;

namespace SuperVpn.common
{
    /// <summary>
    /// Reads and writes the appSettings of the program's config file (App.config beside the exe).
    /// </summary>
    public static class AppConfigHelper
    {
        /// <summary>
        /// The stored value of key, or defaultValue when the key is missing.
        /// </summary>
        public static string GetVal(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        /// <summary>
        /// Stores value under key and saves the config file at once.
        /// </summary>
        public static void SetVal(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            KeyValueConfigurationCollection settings = config.AppSettings.Settings;
            if (settings[key] == null)
            {
                settings.Add(key, value);
            }
            else
            {
                settings[key].Value = value;
            }
            config.Save(ConfigurationSaveMode.Modified);
            // AppSettings is cached: reload it so that GetVal sees the new value.
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
