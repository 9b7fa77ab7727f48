/*
 * Redirects the machine's DNS while a VPN session is up and puts it back afterwards, by two
 * optional means: rewriting each adapter's DNS server list through WMI, and adding a Windows
 * Firewall rule that blocks outbound DNS to the servers used before. StepConnecting records the
 * up, non-loopback adapters and, in firewall mode, the current DNS servers. StepConnected applies
 * the two fixed servers and the block, and StepDisconnected restores the saved settings and
 * deletes the rule. The adapter snapshot is also saved as a backup, so RestoreFromBackup can undo
 * the changes from a fresh instance. Every step ends by flushing the resolver cache.
 */
namespace NetCfg
{
    using calmeVik;
    using calmeVik.Helpers;
    using calmeVik.VPNClient;
    using Microsoft.Win32;
    using NetFwTypeLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    internal class SmartDNS
    {
        /// <summary>
        /// These two addresses are written as every recorded adapter's new DNS list, and both are
        /// skipped when remembering servers, so the firewall rule never blocks them.
        /// </summary>
        private const string PREFERRED_DNS = "1.2.3.4";
        private const string ALTERNATE_DNS = "91.239.100.100";
        private Logger logger = new Logger();
        private string appName = Assembly.GetExecutingAssembly().GetName().Name;
        private string appPath = Application.ExecutablePath;
        /// <summary>
        /// Null until TcpipPrepareAdaptors or RestoreFromBackup fills it, so TcpipClearAdaptorsDNS
        /// and TcpipRestoreAdaptors need one of those to run first.
        /// </summary>
        private SmartDNSAdapters adaptors;
        /// <summary>
        /// Null until ForceClearDnsServers runs, so ForceRememberDnsServers and
        /// ForceBlockDnsServers depend on StepConnecting having cleared it in firewall mode.
        /// </summary>
        private List<string> dnsServers;

        public event EventHandler<VPNLogEventArgs> VPNLog;

        public SmartDNS()
        {
            // An empty handler is always attached, so the raw VPNLog(...) calls below never throw
            // when no one has subscribed.
            this.VPNLog += delegate (object a, VPNLogEventArgs c) {
            };
            // Defaults: only the adapter-rewrite mode is on, so the firewall rule is used only
            // when a caller sets UseFirewall.
            this.UseFirewall = false;
            this.UseTcpip = true;
            this.StartLogger();
        }

        private void ForceBlockDnsServers()
        {
            string remoteAddresses = "";
            logger.log("SmartDNS-ForceBlockDnsServers() - step 1");
            for (int i = 0; i < this.dnsServers.Count; i++)
            {
                remoteAddresses = remoteAddresses + this.dnsServers[i];
                if (i != (this.dnsServers.Count - 1))
                {
                    remoteAddresses = remoteAddresses + ",";
                }
            }
            logger.log("SmartDNS-ForceBlockDnsServers() - step 2");
            // With no remembered servers no rule is added, because an empty address list would not
            // name any target to block.
            if (!string.IsNullOrWhiteSpace(remoteAddresses))
            {
                INetFwRule rule = (INetFwRule) Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                logger.log("SmartDNS-ForceBlockDnsServers() - step 3");
                rule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
                rule.Description = "Smart DNS Rule";
                rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
                rule.Enabled = true;
                rule.InterfaceTypes = "All";
                rule.Name = "SMART DNS";
                rule.RemoteAddresses = remoteAddresses;
                // Protocol number 17 is UDP, so together with port 53 the rule blocks plain DNS
                // queries over UDP to the listed servers, in the outbound direction only, on all
                // interface types.
                rule.Protocol = 0x11;
                rule.RemotePorts = "53";
                logger.log("SmartDNS-ForceBlockDnsServers() - step 4");
                INetFwPolicy2 policy = (INetFwPolicy2) Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                logger.log("SmartDNS-ForceBlockDnsServers() - step 5");
                // The rule is added under the name "SMART DNS", which is the only key
                // ForceUnblockDnsServers uses to find it again.
                policy.Rules.Add(rule);
                logger.log("SmartDNS-ForceBlockDnsServers() - step 6");
                rule = null;
                GC.Collect();
                logger.log("SmartDNS-ForceBlockDnsServers() - step 7");
                this.VPNLog(null, new VPNLogEventArgs("[SmartDNS] [Firewall] BLOCK DNS: " + remoteAddresses));
                logger.log("SmartDNS-ForceBlockDnsServers() - step 8");
            }
        }

        private void ForceClearDnsServers()
        {
            this.dnsServers = new List<string>();
        }

        private void ForceRememberDnsServers()
        {
            // First source: the search order that WMI reports for each adapter configuration;
            // adapters with no list give null and are skipped.
            foreach (ManagementObject networkCard in new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances())
            {
                string[] dnsServerSearchOrder = networkCard["DNSServerSearchOrder"] as string[];
                if (dnsServerSearchOrder != null)
                {
                    foreach (string dnsServer in dnsServerSearchOrder)
                    {
                        // Blank entries, the two redirect servers and duplicates are skipped, so a
                        // server reported by several adapters is stored once.
                        if (((!string.IsNullOrWhiteSpace(dnsServer) && (dnsServer != PREFERRED_DNS)) && (dnsServer != ALTERNATE_DNS)) && !this.dnsServers.Contains(dnsServer))
                        {
                            this.dnsServers.Add(dnsServer);
                        }
                    }
                }
            }
            // Second source: the DNS addresses that .NET reports for every non-loopback interface,
            // merged into the same list with the same filters, so servers that only one source
            // reports are still caught.
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (IPAddress address in networkInterface.GetIPProperties().DnsAddresses)
                    {
                        string item = address.ToString();
                        if (((!string.IsNullOrWhiteSpace(item) && (item != PREFERRED_DNS)) && (item != ALTERNATE_DNS)) && !this.dnsServers.Contains(item))
                        {
                            this.dnsServers.Add(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the firewall rule by the same name ForceBlockDnsServers gave it; StepConnecting
        /// calls this first so a rule left over from an earlier connect does not block servers
        /// before the new list is taken.
        /// </summary>
        private void ForceUnblockDnsServers()
        {
            logger.log("SmartDNS-ForceUnblockDnsServers() - step 1");
            INetFwPolicy2 policy = (INetFwPolicy2) Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            logger.log("SmartDNS-ForceUnblockDnsServers() - step 2");
            policy.Rules.Remove("SMART DNS");
            logger.log("SmartDNS-ForceUnblockDnsServers() - step 3");
            GC.Collect();
            logger.log("SmartDNS-ForceUnblockDnsServers() - step 4");
            this.VPNLog(null, new VPNLogEventArgs("[SmartDNS] [Firewall] DELETE DNS RULE"));
            logger.log("SmartDNS-ForceUnblockDnsServers() - step 5");
        }

        [DllImport("dnsapi.dll", EntryPoint="DnsFlushResolverCache", SetLastError=false)]
        private static extern uint DnsFlushResolverCache();
        /// <summary>
        /// Calls the Windows resolver API so cached answers from the previous servers are not
        /// reused after a switch; its return value is ignored.
        /// </summary>
        private static void FlushDNSCache()
        {
            DnsFlushResolverCache();
        }

        private static string[] GetManualGateways(string adaptorId)
        {
            // Reads the manually set gateways stored in the interface's TCP/IP registry key; a
            // missing value or an empty array both give null, so callers test a single case.
            string[] gateways = (string[]) Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + adaptorId, "DefaultGateway", null);
            if ((gateways == null) || (gateways.Length == 0))
            {
                return null;
            }
            return gateways;
        }

        private static bool IsManualDNSEnabled(string adaptorId)
        {
            // A non-blank NameServer value in the interface's registry key is taken to mean DNS
            // servers were set by hand rather than received from DHCP.
            string nameServer = (string) Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + adaptorId, "NameServer", null);
            return !string.IsNullOrWhiteSpace(nameServer);
        }

        /// <summary>
        /// Undoes adapter changes from a saved backup using a fresh instance; with the constructor
        /// defaults only the adapter restore runs, not the firewall part, and nothing happens when
        /// no backup loads.
        /// </summary>
        public static void RestoreFromBackup()
        {
            SmartDNS sdns = new SmartDNS();
            sdns.adaptors = SmartDNSAdapters.LoadBackup();
            if (sdns.adaptors != null)
            {
                sdns.StepDisconnected();
            }
        }

        private void StartLogger()
        {
            // Cuts the executable name and four more characters from the path and appends
            // debug.txt; for example "C:\App\Client.exe" with name "Client" has length 17, 17 − 6
            // − 4 = 7, giving "C:\App\debug.txt".
            string filePath = this.appPath.Substring(0, this.appPath.Length - this.appName.Length - 4) + @"debug.txt";
            logger.filePath = filePath;
        }

        /// <summary>
        /// Requires StepConnecting first: the adapter list and the remembered server list it builds
        /// are read here.
        /// </summary>
        public void StepConnected()
        {
            if (this.UseTcpip)
            {
                this.TcpipClearAdaptorsDNS();
            }
            if (this.UseFirewall)
            {
                // Servers are remembered again so any seen since StepConnecting are added to the
                // list; the two redirect servers stay excluded.
                this.ForceRememberDnsServers();
                this.ForceBlockDnsServers();
            }
            FlushDNSCache();
        }

        public void StepConnecting()
        {
            if (this.UseFirewall)
            {
                // The order matters: the old rule goes first, the list is emptied, then refilled
                // from the adapters' current settings before the tunnel changes them.
                this.ForceUnblockDnsServers();
                this.ForceClearDnsServers();
                this.ForceRememberDnsServers();
            }
            if (this.UseTcpip)
            {
                // Takes and backs up the adapter snapshot that TcpipRestoreAdaptors later uses.
                this.TcpipPrepareAdaptors();
            }
            FlushDNSCache();
        }

        public void StepDisconnected()
        {
            if (this.UseTcpip)
            {
                // Adapters are restored before the firewall rule is removed, so the old servers
                // are only reachable again once they are back in place.
                this.TcpipRestoreAdaptors();
            }
            if (this.UseFirewall)
            {
                this.ForceUnblockDnsServers();
                this.ForceClearDnsServers();
            }
            FlushDNSCache();
        }

        private void TcpipClearAdaptorsDNS()
        {
            ManagementClass networkCardConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject networkCard in networkCardConfig.GetInstances())
            {
                string adaptorId = networkCard["SettingID"] as string;
                // Only adapters recorded by TcpipPrepareAdaptors are changed; a configuration
                // whose SettingID has no match, such as one that came up later, is left as is.
                SmartDNSAdapter adaptor = this.adaptors.Find(a => a.Id == adaptorId);
                if (adaptor != null)
                {
                    ManagementBaseObject newDNS = networkCard.GetMethodParameters("SetDNSServerSearchOrder");
                    if (newDNS != null)
                    {
                        newDNS["DNSServerSearchOrder"] = new string[] { PREFERRED_DNS, ALTERNATE_DNS };
                        networkCard.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                        this.VPNLog(null, new VPNLogEventArgs("[SmartDNS] Set DNS to 1.2.3.4 for \"" + adaptor.Description + "\""));
                    }
                }
            }
        }

        private void TcpipPrepareAdaptors()
        {
            // A new snapshot replaces any earlier one, holding only interfaces that are up and not
            // loopback.
            this.adaptors = new SmartDNSAdapters();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if ((nic.NetworkInterfaceType != NetworkInterfaceType.Loopback) && (nic.OperationalStatus == OperationalStatus.Up))
                {
                    IPInterfaceProperties props = nic.GetIPProperties();
                    SmartDNSAdapter adaptor = new SmartDNSAdapter();
                    adaptor.Id = nic.Id;
                    // Recorded here because, for DHCP adapters, TcpipRestoreAdaptors uses this
                    // flag to decide whether to write the saved list back or clear it.
                    adaptor.IsManualDNS = IsManualDNSEnabled(nic.Id);
                    this.adaptors.Add(adaptor);
                }
            }
            ManagementClass networkCardConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject networkCard in networkCardConfig.GetInstances())
            {
                string adaptorId = networkCard["SettingID"] as string;
                SmartDNSAdapter adaptor = this.adaptors.Find(a => a.Id == adaptorId);
                if (adaptor != null)
                {
                    // For static adapters only the saved DNS list matters, since restoring writes
                    // it back as it was.
                    bool isDHCP = (bool) networkCard["DHCPEnabled"];
                    adaptor.DHCPEnabled = isDHCP;
                    adaptor.Description = networkCard["Description"] as string;
                    adaptor.DNSServerSearchOrder = networkCard["DNSServerSearchOrder"] as string[];
                    if (!isDHCP)
                    {
                        this.VPNLog(null, new VPNLogEventArgs("[SmartDNS] Save DNS of \"" + adaptor.Description + "\""));
                    }
                    else
                    {
                        // For DHCP adapters, gateways the adapter reports that also appear in the
                        // registry's manual list are kept along with their metrics.
                        string[] manualGateways = GetManualGateways(adaptorId);
                        if (manualGateways != null)
                        {
                            string[] gateways = networkCard["DefaultIPGateway"] as string[];
                            ushort[] gatewaysMetric = networkCard["GatewayCostMetric"] as ushort[];
                            List<string> newGateways = new List<string>();
                            List<ushort> newGatewaysMetric = new List<ushort>();
                            for (int i = 0; gateways != null && i < gateways.Length; i++)
                            {
                                if (manualGateways.Contains<string>(gateways[i]))
                                {
                                    newGateways.Add(gateways[i]);
                                    // A missing or zero metric becomes 1; for example gateways A
                                    // and B with metrics 0 and 5, where only A is manual, keep A
                                    // with metric 1.
                                    if (gatewaysMetric == null || i >= gatewaysMetric.Length || gatewaysMetric[i] == 0)
                                    {
                                        newGatewaysMetric.Add(1);
                                    }
                                    else
                                    {
                                        newGatewaysMetric.Add(gatewaysMetric[i]);
                                    }
                                }
                            }
                            // The flag and arrays are set only when at least one reported gateway
                            // matched the manual list.
                            if (newGateways.Count > 0)
                            {
                                adaptor.IsManualGateways = true;
                                adaptor.GatewayCostMetric = newGatewaysMetric.ToArray();
                                adaptor.DefaultIPGateway = newGateways.ToArray();
                            }
                        }
                        ManagementBaseObject newIP = networkCard.GetMethodParameters("EnableStatic");
                        newIP["IPAddress"] = networkCard["IPAddress"] as string[];
                        newIP["SubnetMask"] = networkCard["IPSubnet"] as string[];
                        ManagementBaseObject newGateway = networkCard.GetMethodParameters("SetGateways");
                        string[] manualGateway = networkCard["DefaultIPGateway"] as string[];
                        ushort[] manualGatewayMetric = networkCard["GatewayCostMetric"] as ushort[];
                        newGateway["DefaultIPGateway"] = manualGateway;
                        ManagementBaseObject newDNS = networkCard.GetMethodParameters("SetDNSServerSearchOrder");
                        newDNS["DNSServerSearchOrder"] = networkCard["DNSServerSearchOrder"] as string[];
                        this.VPNLog(null, new VPNLogEventArgs("[SmartDNS] Changed to static \"" + adaptor.Description + "\"" + manualGateway));
                    }
                }
            }
            // The snapshot is saved so RestoreFromBackup can undo the changes even when this
            // instance is gone.
            this.adaptors.SaveBackup();
        }

        private void TcpipRestoreAdaptors()
        {
            ManagementClass networkCardConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject networkCard in networkCardConfig.GetInstances())
            {
                string adaptorId = networkCard["SettingID"] as string;
                SmartDNSAdapter adaptor = this.adaptors.Find(a => a.Id == adaptorId);
                if (adaptor != null)
                {
                    ManagementBaseObject newDNS = networkCard.GetMethodParameters("SetDNSServerSearchOrder");
                    // Static adapters get their saved list back as it was.
                    if (!adaptor.DHCPEnabled)
                    {
                        newDNS["DNSServerSearchOrder"] = adaptor.DNSServerSearchOrder;
                        networkCard.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                        this.VPNLog(null, new VPNLogEventArgs("[SmartDNS] DNS restored for \"" + adaptor.Description + "\""));
                    }
                    else
                    {
                        // DHCP adapters get their saved list back only if it was set by hand;
                        // otherwise null is passed to clear the static list, matching the "DHCP
                        // restored" log line.
                        newDNS["DNSServerSearchOrder"] = adaptor.IsManualDNS ? adaptor.DNSServerSearchOrder : null;
                        networkCard.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                        this.VPNLog(null, new VPNLogEventArgs("[SmartDNS] DHCP restored for \"" + adaptor.Description + "\""));
                    }
                }
            }
            // The backup is deleted once restoring is done, so a later RestoreFromBackup finds
            // nothing and does nothing.
            SmartDNSAdapters.DeleteBackup();
        }

        public bool Enabled
        {
            get
            {
                // True when at least one of the two modes is on.
                return (this.UseFirewall || this.UseTcpip);
            }
        }

        public bool UseFirewall { get; set; }

        public bool UseTcpip { get; set; }
    }
}
