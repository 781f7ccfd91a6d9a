namespace SuperVpn.view.serverList
{
    /// <summary>
    /// A line of the line_list reply. The line list binds title and delay.
    /// </summary>
    public class LineBean
    {
        public string id { get; set; }

        public string flag { get; set; }

        public string title { get; set; }

        /// <summary>
        /// 1 free, 0 paid.
        /// </summary>
        public int is_free { get; set; }

        public int usable { get; set; }

        public string summary { get; set; }

        /// <summary>
        /// The ping with "ms".
        /// </summary>
        public string delay { get; set; }
    }
}
