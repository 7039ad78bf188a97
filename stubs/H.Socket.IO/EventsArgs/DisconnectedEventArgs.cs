// Part of the H.Socket.IO stand-in: what the Disconnected event tells.
using System;
using System.Net.WebSockets;

namespace H.Socket.IO.EventsArgs
{
    public class DisconnectedEventArgs : EventArgs
    {
        public string Reason { get; }
        public WebSocketCloseStatus? Status { get; }

        public DisconnectedEventArgs(string reason, WebSocketCloseStatus? status)
        {
            Reason = reason;
            Status = status;
        }
    }
}
