// Part of the H.Socket.IO stand-in: an error the server sent for a namespace (e.g. a refused connection).
using System;

namespace H.Socket.IO.EventsArgs
{
    public class ErrorReceivedEventArgs : EventArgs
    {
        public string Namespace { get; }
        public string Value { get; }

        public ErrorReceivedEventArgs(string @namespace, string value)
        {
            Namespace = @namespace;
            Value = value;
        }
    }
}
