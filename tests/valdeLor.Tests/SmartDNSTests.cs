/*
 * Checks secure DNS against the registry NameServer values of the adapters that are up. While
 * connected, each must hold the secure servers and a backup file must sit beside the executable.
 * After a disconnect the old values come back and the file is gone. A backup found on disk must be
 * applied and deleted when VPNData starts.
 */
using System.IO;
using calmeVik.Models;
using NetCfg;
using Xunit;

namespace valdeLor.Tests
{
    public class SmartDNSTests
    {
        private static readonly string BackupPath = Client.BesideExecutable("SmartDNSAdaptersBackup.xml");

        [Fact]
        public void SecureDNSIsSetWhileConnectedAndRestoredAfter()
        {
            using (AdapterDNS dns = new AdapterDNS())
            {
                Assert.NotEmpty(dns.Ids);
                foreach (string id in dns.Ids)
                    dns[id] = "192.0.2.53";

                VPNData data = Client.Start();
                Client.Connect(data, Protocol.ProtocolValues.OpenVPNTCP, "localhost", forceSecureDNS: true);
                Client.WaitFor(data, "Connected");
                Assert.True(File.Exists(BackupPath));
                foreach (string id in dns.Ids)
                    Assert.Equal("1.2.3.4,91.239.100.100", dns[id]);

                data.VPNConnectionDisconnect();
                Client.WaitFor(data, "Not Connected");
                Assert.False(File.Exists(BackupPath));
                foreach (string id in dns.Ids)
                    Assert.Equal("192.0.2.53", dns[id]);
            }
        }

        [Fact]
        public void ABackupLeftFromAnInterruptedRunIsAppliedAtStart()
        {
            using (AdapterDNS dns = new AdapterDNS())
            {
                SmartDNSAdapters backup = new SmartDNSAdapters();
                backup.Add(new SmartDNSAdapter { Id = dns.Ids[0], DNSServerSearchOrder = new[] { "192.0.2.54" } });
                // This backup stands for one left by a run that ended while connected, and it is
                // written before VPNData exists.
                backup.SaveBackup();

                Client.Start();

                Assert.Equal("192.0.2.54", dns[dns.Ids[0]]);
                Assert.False(File.Exists(BackupPath));
            }
        }
    }
}
