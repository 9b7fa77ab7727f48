/*
 * Checks two RAS flows through VPNData. An L2TP connection hung up from outside must show the
 * interrupted status. With the firewall option, IPSec must report a SmartDNS error yet still reach
 * Connected.
 */
using System.Linq;
using calmeVik.Models;
using DotRas;
using Xunit;

namespace valdeLor.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void AConnectionThatDropsUnaskedIsInterrupted()
        {
            VPNData data = Client.Start();
            Client.Connect(data, Protocol.ProtocolValues.L2TP, "localhost");
            Client.WaitFor(data, "Connected");

            // Single throws unless exactly one active connection has this entry name, so the test
            // also fails if the entry is missing or doubled.
            RasConnection.GetActiveConnections().Single(c => c.EntryName == "norlanorL2TP").HangUp();
            Client.WaitFor(data, "Interrupted: The server you were connected to, is not available at this moment");

            data.VPNConnectionDisconnect();
            // No wait here: the status is expected to be Not Connected as soon as the call
            // returns.
            Assert.Equal("Not Connected", data.ConnectionStatus);
        }

        [Fact]
        public void AFailedSmartDNSStepIsShownAndTheConnectionGoesOn()
        {
            VPNData data = Client.Start();
            Client.Connect(data, Protocol.ProtocolValues.IPSec, "localhost", firewall: true);
            Client.WaitFor(data, "Connected");

            Assert.False(string.IsNullOrEmpty(data.SmartDNSError));
            data.VPNConnectionDisconnect();
            Client.WaitFor(data, "Not Connected");
        }
    }
}
