/*
 * Checks PPTP and SSTP connections against the user phone book, read through DotRas. A connect
 * must save an entry, a disconnect or a failed connect must leave none, and the IPv6 option must
 * reach the entry. Starting VPNData must also remove registry entries named after a connection and
 * keep others. Some keys are under HKLM, so these tests need rights to write there.
 */
using System;
using calmeVik.Models;
using DotRas;
using Microsoft.Win32;
using Xunit;

namespace valdeLor.Tests
{
    public class RasTests
    {
        private static RasEntry PhoneBookEntry(string name)
        {
            // A fresh phone book is opened on each call so that it reflects what the program has
            // saved or removed since.
            RasPhoneBook book = new RasPhoneBook();
            book.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
            // Gives null when the entry is absent, which the removal checks assert on.
            return book.Entries.Contains(name) ? book.Entries[name] : null;
        }

        [Fact]
        public void ConnectSavesTheEntryAndDisconnectRemovesIt()
        {
            VPNData data = Client.Start();
            Client.Connect(data, Protocol.ProtocolValues.PPTP, "localhost");
            Client.WaitFor(data, "Connected");
            // The server passed to Connect is expected as the entry's phone number.
            Assert.Equal("localhost", PhoneBookEntry("norlanorPPTP").PhoneNumber);

            data.VPNConnectionDisconnect();
            Client.WaitFor(data, "Not Connected");
            Assert.Null(PhoneBookEntry("norlanorPPTP"));
        }

        [Fact]
        public void AServerNameThatDoesNotResolveEndsNotConnected()
        {
            VPNData data = Client.Start();
            Client.Connect(data, Protocol.ProtocolValues.SSTP, "no.such.host.invalid");
            Client.WaitFor(data, "Not Connected");

            // 868 is the RAS error for a remote server name that did not resolve.
            Assert.Contains("[Error 868]", data.TxtLog);
            // The entry must be gone even though the connection never came up.
            Assert.Null(PhoneBookEntry("norlanorSSTP"));
        }

        [Fact]
        public void DisableIPv6TrafficReachesTheSavedEntry()
        {
            VPNData data = Client.Start();
            Client.Connect(data, Protocol.ProtocolValues.SSTP, "localhost", disableIPv6: true);
            Client.WaitFor(data, "Connected");
            Assert.False(PhoneBookEntry("norlanorSSTP").NetworkProtocols.IPv6);

            data.VPNConnectionDisconnect();
            Client.WaitFor(data, "Not Connected");
        }

        [Fact]
        public void TheCacheCleanerRemovesOnlyTheConnectionsOwnEntries()
        {
            const string internet = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\";
            const string networkList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\";
            // The three arrays line up by index; LocalMachine is listed twice because both
            // NetworkList paths are under HKLM.
            RegistryKey[] roots = { Registry.CurrentUser, Registry.LocalMachine, Registry.LocalMachine };
            string[] paths = { internet + "Wpad", networkList + "Profiles", networkList + @"Signatures\Unmanaged" };
            string[] names = { "WpadNetworkName", "ProfileName", "Description" };
            for (int i = 0; i < paths.Length; i++)
            {
                using (RegistryKey key = roots[i].CreateSubKey(paths[i] + @"\{test-own}"))
                    key.SetValue(names[i], "norlanorPPTP");
                using (RegistryKey key = roots[i].CreateSubKey(paths[i] + @"\{test-other}"))
                    key.SetValue(names[i], "Home network");
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(internet + "Connections"))
            {
                key.SetValue("norlanorSSTP", new byte[] { 1 });
                key.SetValue("test-other", new byte[] { 1 });
            }

            // Only the construction is done, so the cleanup is expected to run when VPNData
            // starts.
            Client.Start();

            for (int i = 0; i < paths.Length; i++)
            {
                Assert.Null(roots[i].OpenSubKey(paths[i] + @"\{test-own}"));
                Assert.NotNull(roots[i].OpenSubKey(paths[i] + @"\{test-other}"));
                // The other keys are removed by the test itself, because the program is expected
                // to leave them.
                roots[i].DeleteSubKeyTree(paths[i] + @"\{test-other}");
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(internet + "Connections", true))
            {
                // Equal compares the whole name list, so this holds only if test-other is the sole
                // value left in the key.
                Assert.Equal(new[] { "test-other" }, key.GetValueNames());
                key.DeleteValue("test-other");
            }
        }
    }
}
