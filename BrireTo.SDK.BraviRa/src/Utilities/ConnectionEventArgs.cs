using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.BraviRa.Utilities
{
    public class ConnectionEventArgs : EventArgs
    {
        public IWelnoVo Connection { get; }

        public ConnectionState State { get; }

        public ConnectionEventArgs(IWelnoVo conn, ConnectionState state)
        {
            Connection = conn;

            State = state;
        }
    }
}
