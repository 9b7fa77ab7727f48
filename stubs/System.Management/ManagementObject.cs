// Stand-in for the System.Management assembly (WMI), whose every call throws under Mono: only the
// members this program calls, for the class Win32_NetworkAdapterConfiguration. Adapters come from
// NetworkInterface; their DNS servers are kept in the registry value NameServer of
// HKLM\SYSTEM\CurrentControlSet\services\Tcpip\Parameters\Interfaces\<SettingID>, as on Windows.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get
            {
                object value;
                // An unknown property name gives null in this stub, unlike System.Management,
                // where reading a property the object does not have throws a ManagementException.
                properties.TryGetValue(propertyName, out value);
                return value;
            }
            set { properties[propertyName] = value; }
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal const string InterfacesKey = @"SYSTEM\CurrentControlSet\services\Tcpip\Parameters\Interfaces\";

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// SetDNSServerSearchOrder writes the servers to NameServer; null clears it.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (methodName != "SetDNSServerSearchOrder")
                throw new NotSupportedException(methodName);

            string[] servers = inParameters["DNSServerSearchOrder"] as string[];
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InterfacesKey + this["SettingID"]))
            {
                if (servers == null)
                    key.DeleteValue("NameServer", false);
                else
                    key.SetValue("NameServer", string.Join(",", servers));
            }
            ManagementBaseObject result = new ManagementBaseObject();
            // ReturnValue is always 0 here, while WMI reports a nonzero code when
            // SetDNSServerSearchOrder fails; in this stub a registry failure throws instead.
            result["ReturnValue"] = 0u;
            return result;
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (path != "Win32_NetworkAdapterConfiguration")
                throw new NotSupportedException(path);

            ManagementObjectCollection instances = new ManagementObjectCollection();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties props = nic.GetIPProperties();
                IPv4InterfaceProperties ipv4Props = props.GetIPv4Properties();
                UnicastIPAddressInformation[] ipv4 = props.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();
                string[] gateways = props.GatewayAddresses.Select(g => g.Address.ToString()).ToArray();
                string[] dns = props.DnsAddresses.Select(a => a.ToString()).ToArray();
                string nameServer = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + InterfacesKey + nic.Id, "NameServer", null) as string;

                ManagementObject adapter = new ManagementObject();
                adapter["SettingID"] = nic.Id;
                adapter["Description"] = nic.Description;
                adapter["DHCPEnabled"] = ipv4Props != null && ipv4Props.IsDhcpEnabled;
                adapter["IPAddress"] = ipv4.Select(a => a.Address.ToString()).ToArray();
                adapter["IPSubnet"] = ipv4.Select(a => a.IPv4Mask.ToString()).ToArray();
                adapter["DefaultIPGateway"] = gateways;
                // Each metric is zero in this stub, where WMI reports the metrics the adapter's
                // gateways really have.
                adapter["GatewayCostMetric"] = new ushort[gateways.Length];
                adapter["DNSServerSearchOrder"] = !string.IsNullOrWhiteSpace(nameServer) ? nameServer.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries) : dns.Length > 0 ? dns : null;
                instances.Add(adapter);
            }
            return instances;
        }
    }
}
