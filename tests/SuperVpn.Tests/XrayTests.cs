/*
 * Tests XrayHandler.StartXray: a nonexistent core throws, and two starts of the system v2ray leave
 * one process that accepts loopback connections on its SOCKS port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SuperVpn.proxy;
using Xunit;

namespace SuperVpn.Tests
{
    public class XrayTests
    {
        [Fact]
        public void A_missing_core_throws_FileNotFoundException()
        {
            Assert.Throws<FileNotFoundException>(() =>
                XrayHandler.StartXray(Path.Combine(AppContext.BaseDirectory, "Resources", "missing.exe"), "config.json"));
        }

        /// <summary>
        /// Debian's v2ray takes the same arguments as the Xray core.
        /// </summary>
        [Fact]
        public void The_core_takes_connections_on_its_socks_port_and_a_second_start_ends_the_first()
        {
            // A second early so the cores this test launches pass the StartTime filter, while
            // older v2ray processes do not.
            DateTime began = DateTime.Now.AddSeconds(-1);
            int port = ApiTests.FreePort();
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "{\"inbounds\":[{\"listen\":\"127.0.0.1\",\"port\":" + port
                + ",\"protocol\":\"socks\",\"settings\":{\"auth\":\"noauth\"}}],\"outbounds\":[{\"protocol\":\"freedom\"}]}");
            // Finds only this test's cores, for both the count check and cleanup.
            Process[] Started() => Process.GetProcessesByName("v2ray").Where(p => p.StartTime >= began).ToArray();
            try
            {
                XrayHandler.StartXray("/usr/bin/v2ray", config);
                XrayHandler.StartXray("/usr/bin/v2ray", config);

                // One process after two starts shows the second start ended the first.
                Assert.Single(Started());
                // Retries for up to 10 seconds, pausing 200 ms after each refused connect, until
                // the core listens.
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    try
                    {
                        using var client = new TcpClient();
                        client.Connect(IPAddress.Loopback, port);
                        return true;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(200);
                        return false;
                    }
                }, TimeSpan.FromSeconds(10)));
            }
            finally
            {
                // Runs even after a failed assert, so no core is left running.
                foreach (Process core in Started())
                {
                    core.Kill();
                }
                File.Delete(config);
            }
        }
    }
}
