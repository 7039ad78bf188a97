/*
 * Builds Wake-on-LAN magic packets and broadcasts them over UDP, one per MAC address, logging each
 * outcome. SendMultiple loops over the addresses and calls Send for each. Send connects a
 * WOLUdpClient to the broadcast address, enables broadcast on its socket, then fills and sends a
 * 102-byte packet. Send catches and logs its own errors rather than throwing them, so callers see
 * a failure only as a false result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;


namespace Deployment_Client.Components
{
    public static class WOL
    {
        //-------------------------------------------------------//
        public class WOLUdpClient : UdpClient
        {
            public WOLUdpClient() : base() { }

            /// <summary>
            /// Acts only when the client is Active, which UdpClient sets after Connect, so Connect
            /// must be called first. Returns false if the client is not Active or if setting the
            /// option throws.
            /// </summary>
            public bool SetClientToBrodcastMode()
            {
                bool result = false;

                if (this.Active)
                {
                    try
                    {
                        this.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.Broadcast,
                        1 );

                        result = true;
                    }

                    catch
                    {
                        result = false;
                    }
                }

                return result;
            }
        }

        //-------------------------------------------------------//

        internal static void SendMultiple(List<string> macAddresses)
        {
            // Send catches its own errors, so this catch mainly covers failures of the loop
            // itself, such as a null list.
            try
            {
                foreach(string macAddress in macAddresses)
                {
                    Log.Write("Waking: " + macAddress + "...");
                    if (WOL.Send(macAddress))
                    {
                        Log.Write("Waking: " + macAddress + " is done.");
                    }
                    else
                    {
                        Log.Write("Waking: " + macAddress + " failed.");
                    }
                }
            }
            catch(Exception e)
            {
                Log.Write("WakeComputers:" + e);
            }
        }

        internal static bool Send(string macAddress)
        {
            try
            {

                using WOLUdpClient m_udpClient = new WOLUdpClient();

                // Connecting sets the default destination for the later Send call and makes the
                // client Active, which the broadcast step requires.
                m_udpClient.Connect(new IPAddress(0xffffffff), 0x2FFF);

                if (m_udpClient.SetClientToBrodcastMode())
                {
                    int remoteMachineMacAdressBytes = 0;

                    // Magic packet layout: 6 bytes of 0xFF plus 16 copies of the 6-byte MAC, so 6
                    // + 96 = 102 bytes.
                    byte[] bytes = new byte[17 * 6];

                    // WOL requires 6 bytes of (FF) at the start of the frane
                    for (int i = 0; i < 6; i++)
                    {
                        bytes[remoteMachineMacAdressBytes++] = 0xff;
                    }

                    // The remainder of the WOL packet consists of the remote
                    // machines mac address
                    for (int i = 0; i < 16; i++)
                    {
                        // Reset for each repetition, so every copy reparses the same first 12
                        // characters. The MAC must be bare hex digits, e.g. "001122334455"; a
                        // separator or a shorter string makes the parse throw, and Send returns
                        // false.
                        int mumberFormatIndex = 0;

                        for (int j = 0; j < 6; j++)
                        {
                            bytes[remoteMachineMacAdressBytes++] = Byte.Parse(macAddress.Substring(mumberFormatIndex, 2), System.Globalization.NumberStyles.HexNumber);
                            mumberFormatIndex += 2;
                        }
                    }

                    // The counter ends at 102, so the whole buffer is sent. True is returned
                    // whatever count comes back.
                    int response = m_udpClient.Send(bytes, remoteMachineMacAdressBytes);
                    Log.Write(response.ToString() + " bytes was sent to " + macAddress);
                    return true;
                }
                else
                {
                    Log.Write("Remote client could not be set to broadcast mode: " + macAddress);
                }
            }
            catch (Exception e)
            {
                Log.Write("WOL.Send " + macAddress + ": " + e.Message);
            }
            
            return false;

        }

    }

}
