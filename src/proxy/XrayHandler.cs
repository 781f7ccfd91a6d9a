using System.Diagnostics;

namespace SuperVpn.proxy
{
    /// <summary>
    /// Runs the Xray core as a process of its own.
    /// </summary>
    public static class XrayHandler
    {
        /// <summary>
        /// The core that StartXray started last.
        /// </summary>
        private static Process xrayProcess;

        /// <summary>
        /// Ends the core started before, if it still runs, and starts xrayPath with no window on
        /// configPath. Throws FileNotFoundException where xrayPath is missing.
        /// </summary>
        public static void StartXray(string xrayPath, string configPath)
        {
            if (!File.Exists(xrayPath))
            {
                throw new FileNotFoundException("The Xray core is missing.", xrayPath);
            }
            if (xrayProcess != null && !xrayProcess.HasExited)
            {
                // Each connect starts a new core on the same port.
                xrayProcess.Kill();
                xrayProcess.WaitForExit();
            }
            xrayProcess = Process.Start(new ProcessStartInfo(xrayPath, $"-c \"{configPath}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
    }
}
