/*
 * Identity and connection record for a meter, with two notions of equality. IsSameMeter decides
 * whether two records describe the same meter, while IsIdenticalTo, which Equals uses, compares
 * most stored fields. New records start in the Known state with no available connections unless
 * given, and none start with a verified IP address. Connection availability is a flag set queried
 * through IsAvailConnection.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class MeterUniqueId : IEquatable<MeterUniqueId>
    {
        #region ctors
        public MeterUniqueId()
        {
            MeterName = String.Empty;
            Model = MeterType.Unknown;
            SerialNumber = String.Empty;
            IpAddress = String.Empty;
            Port = 0;
            Password = String.Empty;
            LastConnected = String.Empty;
            AvailConnections = 0;
            ConnectionState = ConnectionStates.Known;
            Favored = false;
            IpAddressVerified = false;
        }

        public MeterUniqueId(MeterType type, String serNum, String ipAddress, UInt16 port)
        {
            MeterName = String.Empty;
            Model = type;
            SerialNumber = serNum;
            IpAddress = ipAddress;
            Port = port;
            Password = String.Empty;
            LastConnected = String.Empty;
            AvailConnections = 0;
            ConnectionState = ConnectionStates.Known;
            Favored = false;
            IpAddressVerified = false;
        }

        public MeterUniqueId(String meterName, MeterType type, String serNum, String ipAddress, UInt16 port, String password, AvailConnTypes availConns, ConnectionStates connState, Boolean favored)
        {
            MeterName = meterName;
            Model = type;
            SerialNumber = serNum;
            IpAddress = ipAddress;
            Port = port;
            Password = password;
            LastConnected = String.Empty;
            // AvailConnections starts at zero, so this leaves it equal to availConns.
            AvailConnections |= availConns;
            ConnectionState = connState;
            Favored = favored;
            IpAddressVerified = false;
        }

        /// <summary>
        /// Copies the stored fields from meter; UsbId is not copied and IpAddressVerified is set to
        /// false regardless of the source.
        /// </summary>
        public MeterUniqueId(MeterUniqueId meter)
        {
            this.ID = meter.ID;
            this.MeterName = meter.MeterName;
            this.Model = meter.Model;
            this.SerialNumber = meter.SerialNumber;
            this.IpAddress = meter.IpAddress;
            this.Port = meter.Port;
            this.Password = meter.Password;
            this.LastConnected = meter.LastConnected;
            this.AvailConnections = meter.AvailConnections;
            this.ConnectionState = meter.ConnectionState;
            this.Favored = meter.Favored;
            this.IpAddressVerified = false;
        }
        #endregion ctors

        #region properties
        public int ID { get; set; }
        public String MeterName { get; set; }
        public MeterType Model { get; set; }
        public String SerialNumber { get; set; }
        public String IpAddress { get; set; }
        public UInt16 Port { get; set; }
        public String Password { get; set; }
        public Int32 UsbId { get; set; }
        public AvailConnTypes AvailConnections { get; set; }
        public ConnectionStates ConnectionState { get; set; }
        public Boolean Favored { get; set; }
        public String LastConnected { get; set; }
        public Boolean IpAddressVerified { get; set; }
        #endregion properties

        /// <summary>
        /// Needs the same model and then either the same serial number or the same IP address and
        /// port, so two records with empty serials and the same model match. other must not be
        /// null.
        /// </summary>
        public bool IsSameMeter(MeterUniqueId other)
        {
            Boolean ret = false;

            if (this.Model == other.Model)
            {
                //compare serial numbers first
                if ((this.SerialNumber == other.SerialNumber) || ((this.IpAddress == other.IpAddress) && (this.Port == other.Port)))
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Compares ID, name, model, serial, address, port, password, last connection, available
        /// connections and the favored flag. ConnectionState, UsbId and IpAddressVerified are left
        /// out, so records differing only there count as identical.
        /// </summary>
        public bool IsIdenticalTo(MeterUniqueId other)
        {
            Boolean ret = true;

            ret = (this.ID == other.ID) ? ret : false;
            ret = (this.MeterName == other.MeterName) ? ret : false;
            ret = (this.Model == other.Model) ? ret : false;
            ret = (this.SerialNumber == other.SerialNumber) ? ret : false;
            ret = (this.IpAddress == other.IpAddress) ? ret : false;
            ret = (this.Port == other.Port) ? ret : false;
            ret = (this.Password == other.Password) ? ret : false;
            ret = (this.LastConnected == other.LastConnected) ? ret : false;
            ret = (this.AvailConnections == other.AvailConnections) ? ret : false;
            ret = (this.Favored == other.Favored) ? ret : false;
            return ret;
        }

        public Boolean Equals(MeterUniqueId other)
        {
            Boolean ret = this.IsIdenticalTo(other);
            return ret;
        }

        public Boolean IsAvailConnection(AvailConnTypes connType)
        {
            // True only when every bit of connType is set. With AvailConnections USB (1), asking
            // for TCPIP (2) gives 1 & 2 = 0, so false. Asking for USB | TCPIP needs both, and
            // asking for 0 is always true.
            return (this.AvailConnections & connType) == connType ? true : false;
        }

        #region enums
        /// <summary>
        /// Bit flags, so a meter can offer USB and TCP/IP together (value 3).
        /// </summary>
        [Flags]
        public enum AvailConnTypes
        {
            USB = 0x01,
            TCPIP = 0x02
        }

        /// <summary>
        /// TcpConnected is the zero value, but the first two constructors set Known explicitly.
        /// </summary>
        public enum ConnectionStates
        {
            TcpConnected,
            UsbConnected,
            SerialConnected,
            AnalogConnected,
            TcpVisible,
            UsbVisible,
            Known,
            Unknown,
            TcpUpgrading,
            UsbUpgrading,
        }

        #endregion enums
    }
}
