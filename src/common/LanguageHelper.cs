using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace SuperVpn.common
{
    /// <summary>
    /// The texts of the windows in the chosen language, read from language/&lt;code&gt;.json beside
    /// the exe. The choice is kept under the setting "language"; English until one is chosen.
    /// </summary>
    public class LanguageHelper
    {
        /// <summary>
        /// The languages that LanguageWindow lists: code, name.
        /// </summary>
        public static readonly Dictionary<string, string> Languages = new Dictionary<string, string>
        {
            { "en", "English" },
            { "zh", "简体中文" },
        };

        private static readonly LanguageHelper instance = new LanguageHelper();

        private Dictionary<string, string> texts;

        /// <summary>
        /// The code of the chosen language.
        /// </summary>
        public string Language { get; private set; }

        private LanguageHelper()
        {
            this.Load(AppConfigHelper.GetVal("language", "en"));
        }

        public static LanguageHelper Instance()
        {
            return instance;
        }

        /// <summary>
        /// Chooses the language and keeps the choice.
        /// </summary>
        public void SetLanguage(string language)
        {
            this.Load(language);
            AppConfigHelper.SetVal("language", language);
        }

        private void Load(string language)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "language", language + ".json");
            this.texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            this.Language = language;
        }

        /// <summary>
        /// The text of code in the chosen language, or code itself where the language has none.
        /// </summary>
        public string GetTranslation(string code)
        {
            return this.texts.TryGetValue(code, out string text) ? text : code;
        }

        /// <summary>
        /// The image of the chosen language, which opens LanguageWindow.
        /// </summary>
        public ImageSource GetLanguageImage()
        {
            return new BitmapImage(new Uri($"pack://application:,,,/image/language_{this.Language}.png"));
        }
    }
}
