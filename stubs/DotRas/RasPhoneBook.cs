// Stand-in for the DotRas library (Windows Remote Access Service), which no package registry
// serves: only the members this program calls. The phone book is a plain text file of
// [entry] sections, kept where Windows keeps rasphone.pbk.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace DotRas
{
    public enum RasPhoneBookType { User }

    public enum RasVpnStrategy { PptpOnly, L2tpOnly, SstpOnly, IkeV2Only }

    public enum RasEncryptionType { Require }

    public enum RasDeviceType { Vpn }

    public class RasDevice
    {
        private static readonly string[] VpnDevices = { "WAN Miniport (PPTP)", "WAN Miniport (L2TP)", "WAN Miniport (SSTP)", "WAN Miniport (IKEv2)" };

        public string Name { get; private set; }

        /// <summary>
        /// The WAN Miniport device whose name contains the given text, or null.
        /// </summary>
        public static RasDevice GetDeviceByName(string name, RasDeviceType deviceType)
        {
            // Matches the given text as a substring against four fixed miniport names, whereas
            // DotRas looks the device up among the RAS devices installed on the machine.
            string found = VpnDevices.FirstOrDefault(d => d.Contains(name));
            return found == null ? null : new RasDevice { Name = found };
        }
    }

    public class RasNetworkProtocols
    {
        public bool IPv6 { get; set; }
    }

    public class RasEntryOptions
    {
        public bool ReconnectIfDropped { get; set; }
    }

    public class RasEntry
    {
        public RasEntry(string name)
        {
            Name = name;
            NetworkProtocols = new RasNetworkProtocols { IPv6 = true };
            Options = new RasEntryOptions();
        }

        public string Name { get; private set; }
        public string PhoneNumber { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasDevice Device { get; set; }
        public RasNetworkProtocols NetworkProtocols { get; private set; }
        public RasEncryptionType EncryptionType { get; set; }
        public int IdleDisconnectSeconds { get; set; }
        public int RedialCount { get; set; }
        public RasEntryOptions Options { get; private set; }
        internal RasPhoneBook Owner { get; set; }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            return new RasEntry(name) { PhoneNumber = serverAddress, VpnStrategy = strategy, Device = device };
        }

        /// <summary>
        /// Writes the entry back to the phone book that holds it.
        /// </summary>
        public bool Update()
        {
            Owner.Save();
            return true;
        }

        /// <summary>
        /// Writes only these nine key=value lines per entry, not the many settings Windows keeps
        /// for an entry in rasphone.pbk.
        /// </summary>
        internal IEnumerable<string> Lines()
        {
            yield return "[" + Name + "]";
            yield return "PhoneNumber=" + PhoneNumber;
            yield return "VpnStrategy=" + VpnStrategy;
            yield return "Device=" + (Device == null ? "" : Device.Name);
            yield return "IPv6=" + NetworkProtocols.IPv6;
            yield return "EncryptionType=" + EncryptionType;
            yield return "IdleDisconnectSeconds=" + IdleDisconnectSeconds;
            yield return "RedialCount=" + RedialCount;
            yield return "ReconnectIfDropped=" + Options.ReconnectIfDropped;
        }

        internal void Set(string key, string value)
        {
            switch (key)
            {
                case "PhoneNumber": PhoneNumber = value; break;
                case "VpnStrategy": VpnStrategy = (RasVpnStrategy)Enum.Parse(typeof(RasVpnStrategy), value); break;
                case "Device": Device = value.Length == 0 ? null : RasDevice.GetDeviceByName(value, RasDeviceType.Vpn); break;
                case "IPv6": NetworkProtocols.IPv6 = bool.Parse(value); break;
                case "EncryptionType": EncryptionType = (RasEncryptionType)Enum.Parse(typeof(RasEncryptionType), value); break;
                case "IdleDisconnectSeconds": IdleDisconnectSeconds = int.Parse(value); break;
                case "RedialCount": RedialCount = int.Parse(value); break;
                case "ReconnectIfDropped": Options.ReconnectIfDropped = bool.Parse(value); break;
            }
        }
    }

    /// <summary>
    /// Adding or removing an entry writes the phone book file.
    /// </summary>
    public class RasEntryCollection : KeyedCollection<string, RasEntry>
    {
        private readonly RasPhoneBook owner;
        private bool loading;

        internal RasEntryCollection(RasPhoneBook owner)
        {
            this.owner = owner;
        }

        internal void Load(IEnumerable<RasEntry> entries)
        {
            loading = true;
            foreach (RasEntry entry in entries)
                Add(entry);
            loading = false;
        }

        protected override string GetKeyForItem(RasEntry item)
        {
            return item.Name;
        }

        protected override void InsertItem(int index, RasEntry item)
        {
            base.InsertItem(index, item);
            item.Owner = owner;
            if (!loading)
                owner.Save();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            owner.Save();
        }
    }

    public class RasPhoneBook
    {
        private string path;

        public RasEntryCollection Entries { get; private set; }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        /// <summary>
        /// Reads the phone book at the path; a file that does not exist yet is an empty book.
        /// </summary>
        public void Open(string phoneBookPath)
        {
            path = phoneBookPath;
            Entries = new RasEntryCollection(this);
            List<RasEntry> entries = new List<RasEntry>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        entries.Add(new RasEntry(line.Substring(1, line.Length - 2)));
                    else if (equals > 0 && entries.Count > 0)
                        entries[entries.Count - 1].Set(line.Substring(0, equals), line.Substring(equals + 1));
                }
            }
            Entries.Load(entries);
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, Entries.SelectMany(e => e.Lines()));
        }
    }
}
