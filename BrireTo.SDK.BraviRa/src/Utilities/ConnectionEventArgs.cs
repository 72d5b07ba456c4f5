/*
 * Event data that pairs a connection with a ConnectionState value; the constructor sets both once
 * and they are read-only after that.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.BraviRa.Utilities
{
    public class ConnectionEventArgs : EventArgs
    {
        public ILDConnection Connection { get; }

        public ConnectionState State { get; }

        public ConnectionEventArgs(ILDConnection conn, ConnectionState state)
        {
            Connection = conn;

            State = state;
        }
    }
}
