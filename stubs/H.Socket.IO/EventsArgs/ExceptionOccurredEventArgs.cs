// Part of the H.Socket.IO stand-in: the exception of a connection that could not be made.
using System;

namespace H.Socket.IO.EventsArgs
{
    public class ExceptionOccurredEventArgs : EventArgs
    {
        public Exception Value { get; }

        public ExceptionOccurredEventArgs(Exception value)
        {
            Value = value;
        }
    }
}
