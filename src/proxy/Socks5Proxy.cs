using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Win32;
using SuperVpn.common;

namespace SuperVpn.proxy
{
    /// <summary>
    /// The Windows system proxy of the current user (Internet Settings).
    /// </summary>
    public class Socks5Proxy
    {
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Sends the system's traffic to the SOCKS proxy at host:port.
        /// </summary>
        public static void SetSocks5Proxy(string host, int port)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettings))
            {
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", $"socks={host}:{port}");
            }
            NotifySettingsChanged();
        }

        /// <summary>
        /// Turns the system proxy off and stands as not connected.
        /// </summary>
        public static void CancelSystemProxy()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettings))
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            }
            NotifySettingsChanged();
            AppConfig.IsConnected = false;
        }

        /// <summary>
        /// Tells WinINet, and the programs that follow it, that the settings changed.
        /// </summary>
        private static void NotifySettingsChanged()
        {
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Waits while the UI keeps pumping its messages.
        /// </summary>
        public static void Delay(int milliSecond)
        {
            var start = Environment.TickCount;
            while (Math.Abs(Environment.TickCount - start) < milliSecond)
            {
                // Runs the dispatcher until the queued work below Background priority is done.
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
        }
    }
}
