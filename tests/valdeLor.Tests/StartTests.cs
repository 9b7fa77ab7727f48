/*
 * Checks that a new VPNData reports Not Connected. It also checks that, for each ProtocolValues
 * member, GetProtocol with its integer gives the same label as GetStringValue.
 */
using System;
using calmeVik.Models;
using Xunit;

namespace valdeLor.Tests
{
    public class StartTests
    {
        [Fact]
        public void VPNDataOnAWindowReportsNotConnected()
        {
            Assert.Equal("Not Connected", Client.Start().ConnectionStatus);
        }

        [Fact]
        public void EachProtocolValueHasTheLabelOfItsIndex()
        {
            foreach (Protocol.ProtocolValues value in Enum.GetValues(typeof(Protocol.ProtocolValues)))
                Assert.Equal(Protocol.GetProtocol((int)value), Protocol.GetStringValue(value));
        }
    }
}
