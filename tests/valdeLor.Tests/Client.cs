using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using calmeVik.Models;
using Microsoft.Win32;
using Xunit;

// The tests share the phone book, the registry and the files beside the executable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace valdeLor.Tests
{
    /// <summary>
    /// Drives VPNData as the main window does.
    /// </summary>
    internal static class Client
    {
        /// <summary>
        /// Runs before the first use of any Client member, so the binary is in place before any
        /// test can start a connection.
        /// </summary>
        static Client()
        {
            // The program starts <executable folder>\OpenVPN\bin\openvpn.exe.
            string bin = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "OpenVPN", "bin");
            Directory.CreateDirectory(bin);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openvpn.exe"), Path.Combine(bin, "openvpn.exe"), true);
        }

        /// <summary>
        /// A file beside the executable, worked out as the program does.
        /// </summary>
        public static string BesideExecutable(string fileName)
        {
            string exe = Application.ExecutablePath;
            // Takes off the last 12 characters, the length of "valdeLor" plus four; for
            // C:\t\valdeLor.exe that leaves C:\t\, and fileName is appended to it.
            return exe.Substring(0, exe.Length - "valdeLor".Length - 4) + fileName;
        }

        public static VPNData Start()
        {
            return new VPNData(new Form());
        }

        public static void Connect(VPNData data, Protocol.ProtocolValues protocol, string server, string user = "alice",
            bool forceSecureDNS = false, bool firewall = false, bool disableIPv6 = false, int logLevel = 0)
        {
            // Every connection uses the password "secret"; Protocol.GetStringValue turns the enum
            // member into the label VPNConnectionConnect takes.
            data.VPNConnectionConnect(Protocol.GetStringValue(protocol), forceSecureDNS, firewall, disableIPv6, server, user, "secret", logLevel, true, true);
        }

        public static void WaitFor(VPNData data, string status)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 50 ms for at most 30 seconds; the status must match exactly.
            while (data.ConnectionStatus != status && watch.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(50);
            // After a timeout this fails and shows the last status seen, rather than letting the
            // test go on.
            Assert.Equal(status, data.ConnectionStatus);
        }
    }

    /// <summary>
    /// The NameServer values of the adapters that are up, put back when disposed.
    /// </summary>
    internal sealed class AdapterDNS : IDisposable
    {
        private const string Interfaces = @"SYSTEM\CurrentControlSet\services\Tcpip\Parameters\Interfaces\";
        private readonly Dictionary<string, string> saved;

        public AdapterDNS()
        {
            // The set is fixed here; adapters that come up later are neither saved nor restored.
            Ids = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
                .Select(n => n.Id).ToArray();
            // An adapter with no NameServer value is saved as null, so Dispose deletes the value
            // again instead of writing an empty one.
            saved = Ids.ToDictionary(id => id, id => this[id]);
        }

        public string[] Ids { get; private set; }

        public string this[string id]
        {
            // Gives null when the key or the value is absent, and also when the value is not a
            // string.
            get { return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + Interfaces + id, "NameServer", null) as string; }
            set
            {
                // CreateSubKey opens the key, or creates it if it is missing; deleting with false
                // does not throw when there is no value.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Interfaces + id))
                {
                    if (value == null)
                        key.DeleteValue("NameServer", false);
                    else
                        key.SetValue("NameServer", value);
                }
            }
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, string> adapter in saved)
                this[adapter.Key] = adapter.Value;
        }
    }
}
