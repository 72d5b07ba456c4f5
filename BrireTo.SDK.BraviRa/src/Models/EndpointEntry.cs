/*
 * Holds a host, port and secure flag for an endpoint, set directly or copied from an
 * ILDConnection. Equality and hashing use only host and port, so entries that differ only in
 * Secure are equal.
 */
namespace BrireTo.SDK.BraviRa.Models
{
    using System;
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Interface;

    public class EndpointEntry : IEquatable<EndpointEntry>
    {
        public string Host
        {
            get; set;
        }
        public ushort Port
        {
            get; set;
        }

        public bool Secure
        {
            get; set;
        }

        public EndpointEntry(string host, ushort port = 80, bool secure = false)
        {
            Host = host;
            Port = port;
            Secure = secure;
        }

        public EndpointEntry(ILDConnection conn)
        {
            // A null connection leaves Host null, Port 0 and Secure false.
            if(conn != null)
            {
                Host = conn.Host;
                Port = conn.Port;
                Secure = conn.IsSecure;
            }
        }

        public bool Equals(EndpointEntry other)
        {
            // A null other compares unequal, since Port never equals a null port.
            return Host == other?.Host && Port == other?.Port;
        }

        public override string ToString()
        {
            // The port is omitted only for a non-secure entry on the default non-secure port.
            return Host + (Port != LDConstants.DefaultNonSecurePort || Secure ? ":" + Port : "");
        }

        public override int GetHashCode()
        {
            return ($"{Host}:{Port}").GetHashCode();
        }
    }
}
