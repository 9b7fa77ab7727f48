using System.IO;
using System.Linq;
using calmeVik.Models;
using Xunit;

namespace valdeLor.Tests
{
    public class OpenVPNTests
    {
        /// <summary>
        /// The config path is shared by every connect, so each connect overwrites the file the
        /// previous one wrote.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "tempvpncfg", "norlanorPrototype.ovpn");

        private static int LogLines(VPNData data)
        {
            // Splitting on '\n' leaves '\r' on each line, so only the final empty piece is dropped
            // from the count.
            return data.TxtLog.Split('\n').Count(l => l.Length > 0);
        }

        [Fact]
        public void ConnectRunsOpenVPNAndDisconnectEndsIt()
        {
            VPNData data = Client.Start();
            Client.Connect(data, Protocol.ProtocolValues.OpenVPNTCP, "localhost");
            Client.WaitFor(data, "Connected");
            Assert.EndsWith("Initialization Sequence Completed\r\n", data.TxtLog);

            data.VPNConnectionDisconnect();
            Client.WaitFor(data, "Not Connected");
        }

        [Fact]
        public void TheConfigFollowsProtocolLogLevelAndSecureDNS()
        {
            using (new AdapterDNS())
            {
                VPNData data = Client.Start();
                Client.Connect(data, Protocol.ProtocolValues.OpenVPNUDP, "no.such.host.invalid", forceSecureDNS: true, logLevel: 3);
                Client.WaitFor(data, "Not Connected");
                string[] udp = File.ReadAllLines(ConfigPath);

                Client.Connect(data, Protocol.ProtocolValues.OpenVPNTCP, "no.such.host.invalid");
                Client.WaitFor(data, "Not Connected");
                string[] tcp = File.ReadAllLines(ConfigPath);

                // The two runs differ in protocol, log level and forceSecureDNS at once, so these
                // asserts do not tell which of those options brings fragment or route-up.
                Assert.Equal("remote no.such.host.invalid 1196 udp", udp[0]);
                Assert.Contains("verb 3", udp);
                Assert.Contains("fragment 1300", udp);
                Assert.Contains(udp, l => l.StartsWith("route-up "));

                Assert.Equal("remote no.such.host.invalid 1196 tcp", tcp[0]);
                Assert.Contains("verb 0", tcp);
                Assert.DoesNotContain("fragment 1300", tcp);
                Assert.DoesNotContain(tcp, l => l.StartsWith("route-up "));
            }
        }

        [Fact]
        public void AboveLogLevelZeroTheLogArrivesInBatchesOfEleven()
        {
            VPNData data = Client.Start();
            Client.Connect(data, Protocol.ProtocolValues.OpenVPNTCP, "localhost", logLevel: 1);
            Client.WaitFor(data, "Connected");

            Assert.NotEqual(0, LogLines(data));
            // At Connected the line count must be a nonzero multiple of 11.
            Assert.Equal(0, LogLines(data) % 11);
            data.VPNConnectionDisconnect();
            Client.WaitFor(data, "Not Connected");
        }

        [Fact]
        public void AnEmptyUserNameEndsNotConnected()
        {
            VPNData data = Client.Start();
            Client.Connect(data, Protocol.ProtocolValues.OpenVPNTCP, "localhost", user: "");
            Client.WaitFor(data, "Not Connected");

            Assert.Contains("AUTH_FAILED", data.TxtLog);
        }
    }
}
