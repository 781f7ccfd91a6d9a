/*
 * Turns the Windows system proxy on and off and drives a native v2ray engine through P/Invoke.
 * ProxyHelper uses the OS version to choose between launching elevated helper executables and
 * calling MyTools, then records the state in AppConfig.IsConnected. Stop clears the proxy first
 * and then stops the engine. v2ray_helper keeps one engine handle in a static field: start gets a
 * handle when none is held, pushes a JSON config, then starts the engine, while stop halts it but
 * keeps the handle. GnVMESSConfig builds that JSON: local SOCKS and HTTP inbounds, a VMess
 * outbound to the given server, direct and block outbounds, and optional bypass rules.
 */
using SuperVpn;
using SuperVpn.common;
using SuperVpn.model;
using System;
using System.CodeDom;
using System.Diagnostics;
using System.IO;

namespace SuperVpn.proxy
{
    public class ProxyHelper
    {
        /// <summary>
        /// 系统代理
        /// </summary>
        public static void UpdateSystemProxy()
        {
            // Version strings beginning with "6." are the NT 6.x Windows releases; every other
            // version goes to MyTools.
            if (System.Environment.OSVersion.Version.ToString().StartsWith("6."))
            {
                string path = Directory.GetCurrentDirectory();
                // The helper path is built from the current working directory, not the
                // executable's folder, so it resolves only if the process was started from the
                // folder that holds Win7Proxy.exe.
                string exepath = path + "\\Win7Proxy.exe";
                // The "runas" verb needs UseShellExecute set to true, and it asks for elevation
                // through a UAC prompt.
                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    FileName = exepath,
                    Arguments = "",
                    WorkingDirectory = path,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                };
                // Start returns without waiting for the helper to finish. Disposing the Process
                // object only releases the local handle, and the helper keeps running.
                using (Process process = new Process())
                {
                    process.StartInfo = psi;
                    process.Start();
                }
            }
            else
            {
                MyTools.UpdateSystemProxy();
            }
            // This is reached after either branch finishes without throwing. If Start throws, for
            // example because elevation was refused, the flag is left unchanged.
            common.AppConfig.IsConnected = true;
        }

        /// <summary>
        /// 取消系统代理
        /// </summary>
        public static void CancelSystemProxy()
        {
            if (System.Environment.OSVersion.Version.ToString().StartsWith("6."))
            {
                string path = Directory.GetCurrentDirectory();
                // This mirrors UpdateSystemProxy but launches the undo helper from the same
                // working directory.
                string exepath = path + "\\Win7UNProxy.exe";
                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    FileName = exepath,
                    Arguments = "",
                    WorkingDirectory = path,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                };
                using (Process process = new Process())
                {
                    process.StartInfo = psi;
                    process.Start();
                }
            }
            else
            {
                MyTools.CancelSystemProxy();
            }

            // This is cleared even though the elevated helper may still be running at this point.
            common.AppConfig.IsConnected = false;
        }

        public static void Stop()
        {
            // The system proxy is cleared before the engine is stopped, so traffic is not left
            // pointing at local ports that have stopped listening.
            ProxyHelper.CancelSystemProxy();
            v2ray_helper.stop();
        }

        public static string GetIp(string host)
        {
            // Dns.GetHostAddresses throws when the host cannot be resolved. Otherwise the first
            // address in the list is used, and it may be IPv4 or IPv6.
            var ipAddress = System.Net.Dns.GetHostAddresses(host)[0];
            return Convert.ToString(ipAddress);
        }

        public static bool IsIp(string str)
        {
            var s = str.Replace("http://", "").Replace("https://", "");
            var idx = s.IndexOf("/");
            if (idx >= 0)
                s = s.Substring(0, idx);
            if (System.Net.IPAddress.TryParse(s, out var _))
                return true;
            return false;
        }

        /// <summary>
        /// Sleep Plus
        /// </summary>
        public static void Delay(int milliSecond)
        {
            // The loop busy-waits on the tick count and pumps the dispatcher on every pass, so the
            // UI keeps handling messages during the delay instead of freezing as it would with
            // Thread.Sleep.
            var start = Environment.TickCount;
            while (Math.Abs(Environment.TickCount - start) < milliSecond)
            {
                DispatcherHelper.DoEvents();
            }
        }

    }

    internal class v2ray_helper
    {
        /// <summary>
        /// A value of 0 means no instance is held: start calls init in that case, and DirectStop
        /// and DirectDrop do nothing.
        /// </summary>
        private static int v2ray_id;

        [System.Runtime.InteropServices.DllImport("v2ray.dll", EntryPoint = "DirectGetInstance", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int _DirectGetInstance();

        [System.Runtime.InteropServices.DllImport("v2ray.dll", EntryPoint = "DirectSetV2rayConfig", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int _DirectSetV2rayConfig(int id, string config);

        [System.Runtime.InteropServices.DllImport("v2ray.dll", EntryPoint = "DirectStart", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int _DirectStart(int id);

        [System.Runtime.InteropServices.DllImport("v2ray.dll", EntryPoint = "DirectStop", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int _DirectStop(int id);

        [System.Runtime.InteropServices.DllImport("v2ray.dll", EntryPoint = "DirectDrop", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int _DirectDrop(int id);

        private static void init()
        {
            v2ray_id = _DirectGetInstance();
        }

        /// <summary>
        /// 设置配置文件
        /// </summary>
        private static void DirectSetV2rayConfig(string config)
        {
            // The native return code is only written to the console and is not checked, so a
            // rejected config still goes on to DirectStart.
            System.Console.WriteLine(_DirectSetV2rayConfig(v2ray_id, config));
        }

        /// <summary>
        /// 启动
        /// </summary>
        private static int DirectStart()
        {
            return _DirectStart(v2ray_id);
        }

        /// <summary>
        /// 停止
        /// </summary>
        private static void DirectStop()
        {
            if (v2ray_id != 0)
            {
                _DirectStop(v2ray_id);
            }
        }

        /// <summary>
        /// 释放
        /// </summary>
        private static void DirectDrop()
        {
            if (v2ray_id != 0)
            {
                _DirectDrop(v2ray_id);
                // Resetting the handle makes the next start call init and get a fresh instance.
                v2ray_id = 0;
            }
        }

        /// <summary>
        /// 启动代理
        /// </summary>
        public static int start(string config)
        {
            // Because stop never releases the handle, a restart reuses the same instance and
            // simply loads the new config into it.
            if (v2ray_id==0)
            {
                init();
            }
            DirectSetV2rayConfig(config);
            return DirectStart();
        }

        /// <summary>
        /// 停止代理
        /// </summary>
        public static void stop()
        {
            DirectStop();
        }

        /// <summary>
        /// 生成VMESS配置
        /// </summary>
        public static string GnVMESSConfig(string ip, string uuid, int port, bool is_part)
        {
            V2rayConfigModel v2rayConfigModel = new V2rayConfigModel();
            v2rayConfigModel.log = new LogModel()
            {
                error = "",
                loglevel = "info",
                access = ""
            };
            v2rayConfigModel.inbounds = new System.Collections.Generic.List<Inbound>();
            // The SOCKS listener is bound to loopback on port 10088 with no authentication and UDP
            // turned off. The HTTP listener on port 10087 follows, and both ports are written as
            // strings.
            Inbound inbound = new Inbound()
            {
                listen = "127.0.0.1",
                protocol = "socks",
                settings = new InboundsSetting()
                {
                    auth = "noauth",
                    udp = false
                },
                port = "10088"
            };
            v2rayConfigModel.inbounds.Add(inbound);
            Inbound inbound1 = new Inbound()
            {
                listen = "127.0.0.1",
                protocol = "http",
                settings = new InboundsSetting()
                {
                    timeout = 360
                },
                port = "10087"
            };
            v2rayConfigModel.inbounds.Add(inbound1);

            v2rayConfigModel.outbounds = new System.Collections.Generic.List<Outbound>();
            // The "proxy" outbound is added first, so it receives any traffic that no routing rule
            // claims. It sends that traffic to the given ip and port and authenticates with uuid
            // as the user id, with alterId set to 0.
            Outbound outbound = new Outbound()
            {
                mux = new OutboundMux()
                {
                    enabled = false,
                    concurrency = 8
                },
                protocol = "vmess",
                tag = "proxy",
                settings = new OutboundSetting()
                {
                    vnext = new System.Collections.Generic.List<OutboundSettingVnext>()
                    {
                        new OutboundSettingVnext()
                        {
                            address = ip,
                            users = new System.Collections.Generic.List<OutboundSettingVnextUser>()
                            {
                                new OutboundSettingVnextUser()
                                {
                                    id = uuid,
                                    alterId = 0,
                                    security = "auto",
                                    level = 0
                                }
                            },
                            port = port
                        }
                    }
                }
            };
            v2rayConfigModel.outbounds.Add(outbound);
            // The "direct" outbound sends traffic out without the proxy and resolves domains to
            // IPs itself.
            Outbound outbound1 = new Outbound()
            {
                tag = "direct",
                protocol = "freedom",
                settings = new OutboundSetting()
                {
                    domainStrategy = "UseIP",
                    userLevel = 0
                }
            };
            v2rayConfigModel.outbounds.Add(outbound1);
            // The "block" outbound drops traffic. None of the rules built below point to it.
            Outbound outbound2 = new Outbound()
            {
                tag = "block",
                protocol = "blackhole",
                settings = new OutboundSetting()
                {
                    response = new OutboundSettingResponse()
                    {
                        type = "none"
                    }
                }
            };
            v2rayConfigModel.outbounds.Add(outbound2);
            v2rayConfigModel.dns = new DnsModel();

            // The rule list starts empty. When is_part is false it stays empty, so all traffic
            // goes through the first outbound, "proxy".
            v2rayConfigModel.routing = new Routing()
            {
                domainStrategy = "AsIs",
                rules = new System.Collections.Generic.List<RoutingRules>()
            };
            // Split mode sends localhost and the geosite:cn domains, plus private and geoip:cn
            // addresses, to "direct", so only the remaining traffic goes through the VMess server.
            if (is_part)
            {
                v2rayConfigModel.routing.rules.Add(new RoutingRules()
                {
                    type = "field",
                    outboundTag = "direct",
                    domain = new System.Collections.Generic.List<string>()
                    {
                        "localhost",
                        "geosite:cn"
                    }
                });
                v2rayConfigModel.routing.rules.Add(new RoutingRules()
                {
                    type = "field",
                    outboundTag = "direct",
                    ip = new System.Collections.Generic.List<string>()
                    {
                        "geoip:private",
                        "geoip:cn"
                    }
                });
            }
            v2rayConfigModel.transport = new Transport();

            // Ignoring nulls drops every property left unset, so the empty DnsModel and Transport,
            // and the settings fields each inbound leaves unset, are left out of the indented
            // JSON.
            return Newtonsoft.Json.JsonConvert.SerializeObject(v2rayConfigModel, Newtonsoft.Json.Formatting.Indented, new Newtonsoft.Json.JsonSerializerSettings()
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
            });
        }

    }
}
