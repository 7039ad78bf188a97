using Deployment_Client.Components;
using Deployment_Client.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace DeploymentClient.Tests
{
    /// <summary>
    /// Runs inside the test run's network namespace (tests/run), where multicast stays on loopback.
    /// </summary>
    public class MulticastTests
    {
        // Ports of their own, apart from those of the service that ServiceTests starts in this process.
        private static readonly Settings settings = new Settings(true) { internalSocketPort = 45444, multicastPort = 45446 };
        // The announcing peer: its listener answers the connection test of the same domain.
        private static readonly LocalSocket announcer = CreatePeer("domain", "127.0.0.2", true);

        private static LocalSocket CreatePeer(string domainKey, string ip, bool listen = false)
        {
            LocalSocket peer = new LocalSocket(null, settings, new Security(settings) { DomainKey = domainKey }) { InternalIp = ip };
            if (listen)
                peer.StartListnerTask();
            return peer;
        }

        private static List<Computer> Online(LocalSocket peer)
        {
            FieldInfo field = typeof(LocalSocket).GetField("_computersOnline", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((BlockingCollection<Computer>)field.GetValue(peer)).ToList();
        }

        private static async Task<List<Computer>> WaitForOnline(LocalSocket peer)
        {
            for (int i = 0; i < 50 && !Online(peer).Any(); i++)
                await Task.Delay(100);
            return Online(peer);
        }

        [Fact]
        public async Task SendIp_lists_a_peer_of_the_same_domain_and_ignores_other_domains()
        {
            LocalSocket receiver = CreatePeer("domain", "127.0.0.3");
            receiver.multicastServer.Start();
            try
            {
                CreatePeer("other", "127.0.0.4").multicastClient.SendIp();
                announcer.multicastClient.SendIp();

                await WaitForOnline(receiver);
                // The foreign datagram came first: had it been tested, its answer would be in by now too.
                await Task.Delay(1000);
                Assert.Equal(new[] { "127.0.0.2" }, Online(receiver).Select(x => x.Ip));
            }
            finally
            {
                await receiver.multicastServer.Stop();
            }
        }

        [Fact]
        public async Task MulticastServer_receives_again_after_Stop_and_Start_and_tests_the_sender_of_an_empty_address()
        {
            LocalSocket receiver = CreatePeer("domain", "127.0.0.3");
            receiver.multicastServer.Start();
            await receiver.multicastServer.Stop();
            receiver.multicastServer.Start();
            try
            {
                CreatePeer("domain", "").multicastClient.SendIp();

                Assert.Equal(new[] { "127.0.0.1" }, (await WaitForOnline(receiver)).Select(x => x.Ip));
            }
            finally
            {
                await receiver.multicastServer.Stop();
            }
        }
    }
}
