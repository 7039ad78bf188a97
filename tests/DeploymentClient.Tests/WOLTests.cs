using Deployment_Client.Components;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DeploymentClient.Tests
{
    /// <summary>
    /// Runs inside the test run's network namespace (tests/run), where the broadcast stays on loopback.
    /// </summary>
    public class WOLTests
    {
        [Fact]
        public void Send_broadcasts_the_magic_packet_of_a_plain_hex_address_only()
        {
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Any, 0x2FFF)))
            {
                listener.Client.ReceiveTimeout = 5000;

                Assert.True(WOL.Send("0011223344FF"));
                IPEndPoint sender = null;
                byte[] packet = listener.Receive(ref sender);

                byte[] mac = { 0x00, 0x11, 0x22, 0x33, 0x44, 0xFF };
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(x => x)), packet);
                Assert.False(WOL.Send("00:11:22:33:44:FF"));
            }
        }
    }
}
