using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Deployment_Client.Components
{
    /// <summary>
    /// Listens for the multicast announcements of peers of the same domain and has LocalSocket test each one.
    /// </summary>
    internal class MulticastServer
    {
        private readonly LocalSocket _localSocket;
        private readonly Settings _settings;
        private readonly Security _security;
        private UdpClient _client;
        private Task _receiveTask;

        internal MulticastServer(LocalSocket localSocket, Settings settings, Security security)
        {
            _localSocket = localSocket;
            _settings = settings;
            _security = security;
        }

        internal void Start()
        {
            try
            {
                UdpClient client = new UdpClient();
                // ReuseAddress has to be set before Bind, because it only takes effect on an
                // unbound socket. It lets other listeners share the multicast port.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, _settings.multicastPort));
                // The socket is bound to Any on the multicast port, and joining the group is what
                // delivers the announcements to it.
                client.JoinMulticastGroup(IPAddress.Parse(_settings.multicastIp));
                _client = client;
                // The loop is handed the local client, not the field, because Stop clears the
                // field before it closes the socket.
                _receiveTask = Task.Run(() => ReceiveLoop(client));
                Log.Write("Multicast server listening on port " + _settings.multicastPort);
            }
            catch (Exception e)
            {
                Log.Write("MulticastServer.Start: " + e.Message);
            }
        }

        private async Task ReceiveLoop(UdpClient client)
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await client.ReceiveAsync();
                }
                catch (Exception)
                {
                    // The socket was closed by Stop.
                    return;
                }

                // A datagram that does not decrypt under this domain's key is dropped without any
                // answer.
                if (!_security.TryDecryptString(Encoding.UTF8.GetString(received.Buffer), out string ip))
                    continue;

                IPAddress address;
                // An empty announcement means the peer's own source address is tested.
                if (ip == "")
                    address = received.RemoteEndPoint.Address;
                else if (!IPAddress.TryParse(ip, out address))
                    continue;

                _localSocket.TestClient(address);
            }
        }

        internal async Task Stop()
        {
            // Taking and clearing the field first makes a second Stop, or a Stop without a Start,
            // return at once.
            UdpClient client = _client;
            _client = null;
            if (client == null)
                return;
            client.Close();
            // Close makes the pending ReceiveAsync throw, which ends the loop, so this await
            // completes.
            await _receiveTask;
            Log.Write("Multicast server stopped.");
        }
    }
}
