/*
 * Checks that switching the shared LanguageHelper between "en" and "zh" changes the text for key
 * "001" and saves the choice in app config under "language".
 */
using SuperVpn.common;
using Xunit;

namespace SuperVpn.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void Choosing_Chinese_changes_the_texts_and_is_kept()
        {
            try
            {
                LanguageHelper.Instance().SetLanguage("en");
                Assert.Equal("Log In", LanguageHelper.Instance().GetTranslation("001"));

                LanguageHelper.Instance().SetLanguage("zh");
                Assert.Equal("登录", LanguageHelper.Instance().GetTranslation("001"));
                Assert.Equal("zh", AppConfigHelper.GetVal("language", "en"));
            }
            finally
            {
                // Restores English so the shared language and config are not left in Chinese.
                LanguageHelper.Instance().SetLanguage("en");
            }
        }
    }
}
