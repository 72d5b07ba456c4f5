using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.BraviRa.Interface.Bluetooth;
using NeoSmart.AsyncLock;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.BraviRa.Base.Bluetooth
{
    /// <summary>
    /// Base object for managing bluetooth connections
    /// </summary>
    public abstract class BleAdapterBase : IBleAdapter
    {
        // Discrimination parameters
        public static readonly int RSSI_THRESHOLD = -80;
        /// <summary>
        /// Advertisements whose manufacturer data carries any other company id are rejected in
        /// IsValidBrireToDevice; with RSSI_THRESHOLD, a device must report an RSSI above -80 (for
        /// example, -79 passes and -80 fails).
        /// </summary>
        public static readonly ushort LD_BLE_COMPANY_ID = 0x0789;
        #region members

        /// <summary>
        /// Base reference to the log provider
        /// </summary>
        protected readonly ILogProvider _logProvider;

        /// <summary>
        /// Object keyed off the meter key with our BLE objects.
        /// </summary>
        private Dictionary<string, IBleNode> _knownBleDevices = new Dictionary<string, IBleNode>();
        
        /// <summary>
        /// List of times some devices disconnected
        /// </summary>
        private Dictionary<string, DateTime> bleDevicesDisconnect = new Dictionary<string, DateTime>();
        
        /// <summary>
        /// Converts the Device ID hash to the serial number for mapping to downstream apps from the daemon
        /// </summary>
        private Dictionary<string, Tuple<string, MeterType>> _deviceIDToSN = new Dictionary<string, Tuple<string, MeterType>>();

        /// <summary>
        /// Tracks last advertisement time
        /// </summary>
        private DateTime _lastAdvertisment = LDConstants.Epoch;

        #endregion
        #region constructors

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="logProvider">Logger</param>
        public BleAdapterBase(ILogProvider logProvider)
        {
            // Only the logger is stored here; the device dictionaries are field-initialised and
            // start empty for every instance.
            _logProvider = logProvider;
        }

        #endregion
        #region properties
        /// <summary>
        /// The connection type this adapter services
        /// </summary>
        public ConnectionType ConnectionType => ConnectionType.Bluetooth;

        /// <summary>
        /// True if the connection is active
        /// </summary>
        public bool Active { get; set; }

        #endregion
        #region base abstract functions

        /// <summary>
        /// Native function specific for the implementer to halt advertisement scanning.
        /// This function will be called in the StopScanning
        /// </summary>
        protected abstract void OnStopScanning();

        /// <summary>
        /// Native function specific for the implementer to start advertisement scanning.
        /// This function is called in the StartScanning
        /// </summary>
        protected abstract Task OnStartScanning();

        /// <summary>
        /// Factory function that creates the SDK level BLE object
        /// </summary>
        /// <param name="address">Address string of the object</param>
        /// <param name="key">Key that represents the serial number</param>
        /// <returns></returns>
        protected abstract IBleNode BleNodeFactory(string address, string key);

        #endregion
        #region public IBleAdapter implemenation

        /// <summary>
        /// This event gets fired when data comes in.  Have to handle the full set of possible devices.
        /// </summary>
        public event EventHandler<BleDataIdEventArgs> Receive;

        /// <summary>
        /// This event gets fired when advertising data is updated
        /// </summary>
        public event EventHandler<BleAdvDataEventArgs> AdvertiseUpdate;

        /// <summary>
        /// This event gets triggered when a valid device enters the scan range.
        /// <note>DeviceArgs.Id is the device address, not the serial number</note>
        /// </summary>
        public event EventHandler<BleAdvDataEventArgs> DeviceFound;

        /// <summary>
        /// This event gets triggered when a device drops its BLE connection for <b>Any</b> reason and <b>Disconnected</b> events are automatically published if a GATT Connection was made.
        /// Unlike USB, BLE devices have brief periods where Advertising Data is not transmitted for normal operation such as a disk flush or firmware unpack.
        /// Temporary loss of tracking due to these reasons is not acceptable and device tracking shall wait 10 seconds before considering the device lost.
        /// </summary>
        public event EventHandler<DeviceDetectionEventArgs> DeviceLost;

        /// <summary>
        /// Send data to the device specified in the tuple
        /// </summary>
        /// <param name="id">the Device id</param>
        /// <param name="data">data to send</param>
        public void Send(string id, byte[] data)
        {
            // Try to send
            if (_knownBleDevices.ContainsKey(id))
            {
                // Retrieve the device
                IBleNode ble = _knownBleDevices[id];
                // Null characters are stripped and whitespace trimmed before matching, so "R2\0\0"
                // or "R2\r\n" still hits the R2 case. Any other text falls through to the node as
                // the original unmodified bytes.
                var request = System.Text.Encoding.UTF8.GetString(data).Replace("\0", "").Trim();
                string response;
                // These requests are answered locally from advertisement data or fixed strings, so
                // no GATT connection is opened for them. Every local reply ends in "\n".
                switch (request)
                {
                    // The full advertising record is serialised as a single-line JSON object.
                    // Formatting.None keeps it on one line, so the trailing "\n" marks the end of
                    // the reply.
                    case "AdvData":
                        // The string is encoded as ASCII below, so any non-ASCII characters in the
                        // advertising data become '?'.
                        response = JObject.FromObject(_knownBleDevices[id].CurrentAdvertsingData).ToString(Newtonsoft.Json.Formatting.None) + "\n";

                        // IsConnected false marks the reply as coming from advertisement data and
                        // not from a live connection.
                        Receive?.Invoke(this, new BleDataIdEventArgs()
                        {
                            Id = id,
                            Data = System.Text.Encoding.ASCII.GetBytes(response),
                            IsConnected = false,// flush the buffer no matter what.
                            IsAdvertisingData = true
                        });

                        break;
                    // The serial number is read from the last stored advertisement, not from the
                    // meter itself.
                    case "R2":
                        Receive?.Invoke(this, new BleDataIdEventArgs()
                        {
                            Id = id,
                            Data = System.Text.Encoding.ASCII.GetBytes(_knownBleDevices[id].CurrentAdvertsingData.SerialNumber + "\n"),
                            IsConnected = false
                        });
                        break;
                    // A fixed value is returned for every device.
                    case "R3":
                        //Hard code; BluPLUS doesn't report this.
                        Receive?.Invoke(this, new BleDataIdEventArgs()
                        {
                            Id = id,
                            Data = System.Text.Encoding.ASCII.GetBytes("0.500B14\n"),
                            IsConnected = false
                        });
                        break;
                    // A fixed value is returned for every device.
                    case "R115":
                        //Hard code; BluPLUS doesn't report this.
                        Receive?.Invoke(this, new BleDataIdEventArgs()
                        {
                            Id = id,
                            Data = System.Text.Encoding.ASCII.GetBytes("730\n"),
                            IsConnected = false
                        });
                        break;
                    // Only unrecognised requests reach the device. The Task returned by Send is
                    // not awaited, so failures in it are not observed here.
                    default:
                        // Send the data
                        ble.Send(data);
                        break;

                }
            }
        }

        /// <summary>
        /// Does whatever it takes to halt the BLE advertising scanning.
        /// <para>Specifically, it sets <b>Active</b> to false and then calls the native function</para>
        /// </summary>
        public void StopScanning()
        {
            // Active is cleared first, so the CleanUpConnections loop exits after its current
            // one-second pass.
            Active = false;

            // Nodes are disconnected but kept in _knownBleDevices. An advertisement arriving after
            // a restart updates the existing node and does not raise DeviceFound again.
            foreach(var b in _knownBleDevices)
            {
                b.Value.Disconnect();
            }

            //Call the native handler.
            OnStopScanning();
        }

        /// <summary>
        /// Does whatever it takes to start the Advertising Scan
        /// <para>Specifically, it sets <b>Active</b> is set to true and then calls the native implementation as well as starting the bluetooth connection cleaner</para>
        /// </summary>
        /// <returns></returns>
        public async Task StartScanning()
        {
            // Active is set only after native scanning has started. If OnStartScanning throws, the
            // cleanup loop never begins.
            await OnStartScanning();
            Active = true;
            // This call is not awaited, so StartScanning returns while the loop keeps running in
            // the background until Active becomes false.
            CleanUpConnections();
        }

        /// <summary>
        /// Called immediately after a batch of crash files has been transfdered via BLE. Removes the device from the known devices tracked by the BLE adapter.
        /// This will trigger a rediscovery.
        /// </summary>
        /// <param name="key"></param>
        public void Include(string key)
        {
            // Removing the key makes the next valid advertisement go through the DeviceFound path
            // again. The entry in bleDevicesDisconnect is left as it is.
            _knownBleDevices.Remove(key);
        }

        #endregion
        #region helpers

        /// <summary>
        /// This function runs in a non-blocking loop to make sure devices get cleaned up.
        /// </summary>
        /// <returns></returns>
        async private Task CleanUpConnections()
        {
            //Begin clean up loop
            while (Active)
            {
                // The try block covers each whole pass, so an exception is logged and the loop
                // continues on its next tick.
                try
                {
                    //Wait
                    await Task.Delay(1000);

                        //Begin Cleaning
                        foreach (KeyValuePair<string, IBleNode> kv in _knownBleDevices.ToList())
                        {
                            //Is the device connected?
                            if (!kv.Value.Connected)
                            {
                                // On the first pass that sees a device disconnected, the time is
                                // only recorded. The device is reported lost after more than 10
                                // seconds of continuous disconnection, checked once per second, so
                                // in practice after about 11 seconds.
                                if (!bleDevicesDisconnect.ContainsKey(kv.Key))
                                {
                                    //Add the device disconnected time
                                    bleDevicesDisconnect.Add(kv.Key, DateTime.Now);
                                }
                                else if (DateTime.Now.Subtract(bleDevicesDisconnect[kv.Key]).TotalSeconds > 10)
                                {
                                    //Surpassed grace period; clean up
                                    DeviceLost?.Invoke(this, new DeviceDetectionEventArgs()
                                    {
                                        MeterType = kv.Value.CurrentAdvertsingData.GetMeterType(),
                                        ConnectionType = ConnectionType.Bluetooth.ToString(),
                                        Id = kv.Value.Id,
                                        SerialNumber = kv.Value.CurrentAdvertsingData.SerialNumber
                                    });
                                    // Both entries are removed together, so a device that
                                    // reappears starts with a fresh grace period and goes through
                                    // DeviceFound.
                                    bleDevicesDisconnect.Remove(kv.Key);
                                    _knownBleDevices.Remove(kv.Key);
                                }
                            }
                            else
                            {
                                //Clear disconnect time if there.
                                ClearDeviceDisconnect(kv.Key);
                            }
                        }

                }
                catch (Exception e)
                {
                    // Errors go to the console and not to _logProvider.
                    System.Console.WriteLine("Exception during CleanUpConnections: " + e.Message);
                }
            }
        }


        /// <summary>
        /// Resets the disconnect time of the key in the reconnect timer dictionary.
        /// </summary>
        /// <param name="key"></param>
        private void ClearDeviceDisconnect(string key)
        {
            // The timer is restarted, not removed, so a later disconnect is measured from this
            // moment. A device that never went disconnected gets no entry.
            if (bleDevicesDisconnect.ContainsKey(key))
            {
                // Any connected pass or valid advertisement pushes the lost deadline out by a
                // further 10 seconds.
                bleDevicesDisconnect[key] = DateTime.Now;
            }
        }

        /// <summary>
        /// Validates a device using RSSI, CID,
        /// and Serial number against an all-digit Regex.
        /// This should eliminate third party devices.
        /// </summary>
        /// <param name="advData">The BLE Advertising Data for the device</param>
        /// <returns></returns>
        protected virtual bool IsValidBrireToDevice(LDBleAdvData advData)
        {
            // The serial number must be at least four characters: a leading 'A' or digit, then
            // three or more digits. For example "A1234" and "1234" match, but "A12" and "B1234" do
            // not.
            return advData.Rssi > RSSI_THRESHOLD && advData.CompanyId == LD_BLE_COMPANY_ID &&
                   Regex.IsMatch(advData.SerialNumber, @"^(A|\d)\d{3,}$");
        }

        /// <summary>
        /// Everything expected to be called on a valid advertisement lives here.
        /// </summary>
        /// <param name="advData"></param>
        protected void AddOrUpdateDevice(LDBleAdvData advData)
        {

            //Test the device
            if (!string.IsNullOrWhiteSpace(advData.SerialNumber) && advData.GetMeterType().IsSupported())
            {

                //Make a key by syn and address.  This gets rediscovered later when it enters the advertisement range.
                string key = MeterKeyProvider.GetMeterKey(advData.GetMeterType().GetConnectionString(), advData.SerialNumber);
                // Known devices are updated without re-running IsValidBrireToDevice, so a weak
                // RSSI does not remove a device that is already tracked.
                if (_knownBleDevices.ContainsKey(key))
                {
                    //No need to update the rssi; we have a list of these that are complete
                    AdvertiseUpdate?.Invoke(this, new BleAdvDataEventArgs()
                    {
                        Id = key,
                        AdvData = advData
                    });

                    //Update the data
                    _knownBleDevices[key].CurrentAdvertsingData = advData;
                }
                else if (IsValidBrireToDevice(advData) && (DateTime.Now - _lastAdvertisment > TimeSpan.FromMilliseconds(100)))
                {

                    //This flag prevents a few mobile OSs from throwing spurious advertisements 

                    _lastAdvertisment = DateTime.Now;

                    //Raise the found event
                    DeviceFound?.Invoke(this, new BleAdvDataEventArgs()
                    {
                        Id = advData.Address,
                        AdvData = advData
                    });

                    //Create the node
                    IBleNode newNode = BleNodeFactory(advData.Address, key);
                    // The advertising data is set before the node is added, so the cleanup loop
                    // and Send never see a node without it.
                    newNode.CurrentAdvertsingData = advData;
                    // Node data is forwarded through NewNode_Receive, which drops empty payloads.
                    newNode.Receive += NewNode_Receive;

                    //Add the node to the dictionary by serial number
                    _knownBleDevices.Add(key, newNode);
                }

                //Clear the reconnect timer if there
                ClearDeviceDisconnect(key);
            }
        }

        /// <summary>
        /// Sends the available device data
        /// </summary>
        private void NewNode_Receive(object sender, BleDataIdEventArgs e)
        {
            // Empty payloads are never passed on to Receive subscribers.
            if (e.Data.Length > 0)
            {
                Receive?.Invoke(sender, e);
            }
        }

        #endregion
        #region IDisposable Support

        /// <summary>
        /// To detect redundant dispose calls
        /// </summary>
        private bool _isDisposed = false; 

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing">True when called from Dispose</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the flag is set; no nodes, timers or event handlers are released here.
            if (!_isDisposed)
            {
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Public method to set up object disposal
        /// </summary>
        public void Dispose()
        {
            // GC.SuppressFinalize is not called.
            Dispose(true);
        }

        #endregion
    }
}
