/*
 * Recomputes availability from the machine's own interfaces, counting any interface that is up and
 * neither loopback nor tunnel, and expects NetworkStatus.IsAvailable to give the same answer.
 */
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;
using Zalrazo.Utilities;

namespace Zalrazo.Tests
{
    public class NetworkStatusTests
    {
        [Fact]
        public void IsAvailableAgreesWithTheMachinesInterfaces()
        {
            bool expected = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

            Assert.Equal(expected, NetworkStatus.IsAvailable);
        }
    }
}
