using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.BraviRa.Interface.Bluetooth;
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.BraviRa.Base.Bluetooth
{
    /// <summary>
    /// Base object for management of Bluetooth devices.
    /// </summary>
    public abstract class BleNodeBase: IBleNode
    {
        /// <summary>
        /// BleService UUID
        /// </summary>
        public static readonly Guid ServiceUUID = Guid.Parse("6e400001-b5a3-f393-e0a9-e50e24dcca9e");

        /// <summary>
        /// BleProtocol Send UUID
        /// </summary>
        public static readonly Guid TransmitUUID = Guid.Parse("6e400002-b5a3-f393-e0a9-e50e24dcca9e");

        /// <summary>
        /// BleProtocol Received UUID
        /// </summary>
        public static readonly Guid ReceiveUUID = Guid.Parse("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

        #region members & properties
       
        /// <summary>
        /// Trigger for when data is received
        /// </summary>
        public event EventHandler<BleDataIdEventArgs> Receive;

        /// <summary>
        /// True if the device is actively connected
        /// </summary>
        public bool Connected { get; set; }

        /// <summary>
        /// The original 12 character num used to distinguish downstream connections
        /// </summary>
        public string RouteId { get; set; }

        /// <summary>
        /// Bluetooth BleAddress
        /// </summary>
        public string BleAddress { get; set; }

        /// <summary>
        /// The string used to identify the DeviceDetection events
        /// <note>For Bluetooth, this is the BleAddress, but the SerialNumber for all downstream connections</note>
        /// </summary>
        public string Id { get; protected set; }

        /// <summary>
        /// Full Advertising Data attached to the device
        /// </summary>
        public LDBleAdvData CurrentAdvertsingData { get; set; }

        /// <summary>
        /// Timestamp of last sent message.
        /// </summary>
        protected DateTime _lastTimeSent = DateTime.Now;

        /// <summary>
        /// Timestamp of last received message.
        /// </summary>
        protected DateTime _lastTimeActive = DateTime.Now;

        #endregion
        #region constructors

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="address">The device address</param>
        /// <param name="routeId">The Device SDK key based on serial number.</param>
        public BleNodeBase(string address,string routeId)
        {
            // Id and RouteId both hold the key passed in by the adapter, not the BLE address.
            BleAddress = address;
            Id = routeId;
            RouteId = routeId;
        }

        #endregion
        #region public functions

        /// <summary>
        /// Native function to connect the device over GATT.
        /// </summary>
        /// <returns></returns>
        abstract public Task Connect();

        /// <summary>
        /// Native function to cleanly disconnect the device over GATT.
        /// </summary>
        abstract public void Disconnect();

        /// <summary>
        /// Native function to send a command down to the device
        /// </summary>
        /// <param name="data">Raw data to send</param>
        abstract public Task Send(byte[] data);

        #endregion

        #region protected helpers

        /// <summary>
        /// Raises the control-flow event for when data is received.
        /// </summary>
        /// <param name="data"></param>
        protected void RaiseReceive(byte[] data)
        {
            // Exceptions thrown by subscribers are swallowed, so a failing handler cannot break
            // the native receive path that called this method.
            try
            {
                Receive?.Invoke(this, new BleDataIdEventArgs()
                {
                    Id = Id,
                    Data = data,
                    IsConnected = true
                });
            }
            catch
            {
                //pass
            }
        }

        /// <summary>
        /// Disconnect times are initiated after the last advertisement time has elapsed.
        /// </summary>
        /// <returns></returns>
        protected async Task DisconnectTimer()
        {
            // The loop stops as soon as Connected becomes false, including when Disconnect clears
            // it.
            while (Connected)
            {
                // Inactivity is checked every 250 ms, so a disconnect happens between 5 and about
                // 5.25 seconds after the last activity.
                await Task.Delay(250);

                // Only _lastTimeActive is compared; _lastTimeSent does not keep the connection
                // alive.
                if (_lastTimeActive < DateTime.Now.Subtract(TimeSpan.FromSeconds(5)))
                {
                    // If Disconnect leaves Connected true, this call repeats on every tick.
                    Disconnect();
                }
            }
        }

        #endregion
        #region public static functions
        
        /// <summary>
        /// A nifty one-liner to format a BLE address using the string formatter's hidden gem.
        /// </summary>
        /// <param name="BluetoothAddress"></param>
        /// <returns></returns>
        public static string formatBluetoothAddress(ulong BluetoothAddress)
        {
            // The most significant of the low six bytes is printed first, and bits above 48 are
            // ignored. For example, 0x0011223344AA becomes "00:11:22:33:44:AA".
            return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                (BluetoothAddress >> (5 * 8)) & 0xFF,
                (BluetoothAddress >> (4 * 8)) & 0xFF,
                (BluetoothAddress >> (3 * 8)) & 0xFF,
                (BluetoothAddress >> (2 * 8)) & 0xFF,
                (BluetoothAddress >> (1 * 8)) & 0xFF,
                (BluetoothAddress >> (0 * 8)) & 0xFF);
        }

        #endregion
    }
}
