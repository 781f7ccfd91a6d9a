using SuperVpn.common;

namespace SuperVpn.model
{
    /// <summary>
    /// The web pages that the windows open, read from the settings. Pay and Changepassword hold a
    /// query already; Customer none.
    /// </summary>
    public class Link
    {
        public string Register { get; set; } = AppConfigHelper.GetVal("link_register", "");

        public string Pay { get; set; } = AppConfigHelper.GetVal("link_pay", "");

        public string Changepassword { get; set; } = AppConfigHelper.GetVal("link_changepassword", "");

        public string Customer { get; set; } = AppConfigHelper.GetVal("link_customer", "");

        public string Help { get; set; } = AppConfigHelper.GetVal("link_help", "");
    }
}
