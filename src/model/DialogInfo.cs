namespace SuperVpn.model
{
    /// <summary>
    /// The texts of a CustomDialog.
    /// </summary>
    public class DialogInfo
    {
        public string title { get; set; }

        public string content { get; set; }

        public string cancel_button_text { get; set; }

        public string confirm_button_text { get; set; }
    }
}
