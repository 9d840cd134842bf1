using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities
{
    /// <summary>
    /// Watches the USB and Bluetooth devices that the policy allows and reports those connected and disconnected.
    /// </summary>
    public sealed class ConnectedDevicesMonitor : IDisposable
    {
        #region instance variables

        private readonly Func<ILog> _getLog;
        private bool _monitoring;

        /// <summary>
        /// Raised with the entries of the devices connected and disconnected since the last check.
        /// </summary>
        public event Action<List<DeviceEntry>> OnDeviceChangeEvent;

        /// <summary>
        /// True silences the monitor's log lines.
        /// </summary>
        public bool LocalLogging { get; set; }

        /// <summary>
        /// The devices present now.
        /// </summary>
        public List<DeviceEntry> CurrentDevices { get; private set; } = new List<DeviceEntry>();

        #endregion

        #region initialization

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="getLog">Gives the plugin's log</param>
        public ConnectedDevicesMonitor(Func<ILog> getLog)
        {
            _getLog = getLog;
        }

        /// <summary>
        /// The getter is called on each use rather than once; with LocalLogging set, every Log?.
        /// call below does nothing.
        /// </summary>
        private ILog Log => LocalLogging ? null : _getLog();

        /// <summary>
        /// Reads the present devices, without an event.
        /// </summary>
        public void Initialize()
        {
            // A failed read starts from no devices, so the first check then reports every present
            // device as new.
            CurrentDevices = ReadDevices() ?? new List<DeviceEntry>();
        }

        #endregion

        #region monitoring

        public void Start()
        {
            _monitoring = true;
        }

        public void Stop()
        {
            _monitoring = false;
        }

        /// <summary>
        /// Compares the present devices with the current ones and raises OnDeviceChangeEvent with those connected and disconnected.
        /// </summary>
        public void MonitoringProcess()
        {
            // Before Start or after Stop, a check leaves CurrentDevices as it was.
            if (!_monitoring)
            {
                return;
            }

            var presentDevices = ReadDevices();
            // A failed read keeps the last good list, so the next good read is compared with it.
            if (presentDevices == null)
            {
                return;
            }

            var changes = new List<DeviceEntry>();
            foreach (var device in presentDevices)
            {
                var knownDevice = CurrentDevices.FirstOrDefault(current => current.DeviceID == device.DeviceID);
                if (knownDevice == null)
                {
                    changes.Add(device);
                }
                else
                {
                    // An entry already known keeps the time it was first reported rather than the
                    // new entry's.
                    device.ConnectionEventTime = knownDevice.ConnectionEventTime;
                }
            }

            // A device of a kind that is no longer watched is dropped without a report.
            foreach (var device in CurrentDevices.Where(current => IsWatched(Enum.Parse<DeviceType>(current.DeviceType)) && presentDevices.All(present => present.DeviceID != current.DeviceID)))
            {
                device.ConnectionEvent = ConnectionEventType.Disconnected.ToString();
                device.ConnectionEventTime = DateTime.Now;
                changes.Add(device);
            }

            // The list is replaced whole, so entries of kinds no longer watched leave with it.
            CurrentDevices = presentDevices;
            if (changes.Any())
            {
                Log?.Debug($"ConnectedDevices-{nameof(MonitoringProcess)}: {changes.Count} devices connected or disconnected");
                OnDeviceChangeEvent?.Invoke(changes);
            }
        }

        /// <summary>
        /// Reads the present devices of the kinds that the policy allows; null when they can't be read.
        /// </summary>
        private List<DeviceEntry> ReadDevices()
        {
            try
            {
                // ToList reads every kind inside the try, so one kind failing makes the whole read
                // null rather than partial.
                return Enum.GetValues<DeviceType>().Where(IsWatched).SelectMany(ReadDevices).ToList();
            }
            catch (Exception ex)
            {
                Log?.Error($"ConnectedDevices-{nameof(ReadDevices)}: Exception: {ex.Message}");
                Log?.Trace($"ConnectedDevices-{nameof(ReadDevices)}: Stack Trace: {ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Whether the policy lets the plugin watch devices of that kind.
        /// </summary>
        private static bool IsWatched(DeviceType deviceType)
        {
            // Any kind other than USB is governed by EnableBluetooth.
            return deviceType == DeviceType.USB ? ConnectedDevicesPlugin.EnableUsb : ConnectedDevicesPlugin.EnableBluetooth;
        }

        /// <summary>
        /// Reads the present devices of one kind from WMI, filling each DeviceInfo property that WMI gives.
        /// </summary>
        private static List<DeviceEntry> ReadDevices(DeviceType deviceType)
        {
            var devices = new List<DeviceEntry>();
            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_PnPEntity WHERE PNPClass = '{deviceType}'"))
            {
                foreach (ManagementBaseObject device in searcher.Get())
                {
                    var deviceInfo = new DeviceInfo();
                    foreach (PropertyData property in device.Properties)
                    {
                        // Arrays, which no DeviceInfo property holds, are left out.
                        var infoProperty = typeof(DeviceInfo).GetProperty(property.Name);
                        // Null values are skipped too, leaving the property at its default.
                        if (infoProperty != null && property.Value is IConvertible value)
                        {
                            // A value that can't become the property's type throws, and the whole
                            // read then gives null.
                            infoProperty.SetValue(deviceInfo, Convert.ChangeType(value, infoProperty.PropertyType, CultureInfo.InvariantCulture));
                        }
                    }
                    devices.Add(new DeviceEntry(deviceType, deviceInfo));
                }
            }
            return devices;
        }

        #endregion

        /// <summary>
        /// Stops monitoring and releases the devices and the event's handlers.
        /// </summary>
        public void Dispose()
        {
            Stop();
            // Handlers are dropped, so none added before Dispose is reached again.
            OnDeviceChangeEvent = null;
            CurrentDevices = new List<DeviceEntry>();
        }
    }
}
