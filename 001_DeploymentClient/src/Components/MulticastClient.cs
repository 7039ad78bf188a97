using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Deployment_Client.Components
{
    /// <summary>
    /// Announces this computer's LAN address to the peers of the same domain by multicast.
    /// </summary>
    internal class MulticastClient
    {
        private readonly LocalSocket _localSocket;
        private readonly Settings _settings;
        private readonly Security _security;

        internal MulticastClient(LocalSocket localSocket, Settings settings, Security security)
        {
            _localSocket = localSocket;
            _settings = settings;
            _security = security;
        }

        /// <summary>
        /// Sends one datagram holding the encrypted local IP, which only the same domain can read.
        /// </summary>
        internal void SendIp()
        {
            try
            {
                using (UdpClient client = new UdpClient())
                {
                    byte[] data = Encoding.UTF8.GetBytes(_security.EncryptString(_localSocket.InternalIp));
                    client.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(_settings.multicastIp), _settings.multicastPort));
                }
            }
            catch (Exception e)
            {
                Log.Write("SendIp: " + e.Message);
            }
        }
    }
}
