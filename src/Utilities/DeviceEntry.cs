/*
 * Holds one device record for the server payload. The constructor copies class, ID, description,
 * name and status from a DeviceInfo, stores the device type and connection event enums as their
 * names, stamps the time and sets version 1. Each property reads or writes its backing field with
 * no checks.
 */
using System;

namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities
{
    public class DeviceEntry
    {
		private string deviceID;
        private string deviceType;
        private string deviceClass;
        private string name;
        private string description;
        private string status;
        private string connectionEvent;
        private DateTime connectionEventTime;
		private int version;  //Producer versioning 

		public string DeviceType 
        {
			get {
				return deviceType;
			}

			set {
				deviceType = value;
			}
		}

		public string DeviceClass
		{
			get
			{
				return deviceClass;
			}

			set
			{    
				deviceClass = value;
			}
		}

		public string DeviceID 
        {
			get {
				return deviceID;
			}

			set {
				deviceID = value;
			}
		}

		public string Name 
        {
			get {
				return name;
			}

			set {
				name = value;
			}
		}

		public string Description 
        {
			get {
				return description;
			}

			set {
				description = value;
			}
		}

		public string Status 
        {
			get {
				return status;
			}

			set {
				status = value;
			}
		}

		public string ConnectionEvent {
			get {
				return connectionEvent;
			}

			set {
				connectionEvent = value;
			}
		}
		public DateTime ConnectionEventTime{
			get {
				return connectionEventTime;
			}

			set {
				connectionEventTime = value;
			}
		}
		public int Version {
			get {
				return version;
			}

			set {
				version = value;
			}
		}

		/// <summary>
		/// connectionEvent defaults to Connected, so callers that omit it record ConnectionEvent as
		/// "Connected".
		/// </summary>
		public DeviceEntry (DeviceType deviceType, DeviceInfo devinfo, ConnectionEventType connectionEvent = ConnectionEventType.Connected)
		{
            this.deviceType = deviceType.ToString();
            // PNPClass becomes DeviceClass; PNPDeviceID and the other DeviceInfo fields are not
            // copied.
            deviceClass = devinfo.PNPClass;
			deviceID = devinfo.DeviceID;
			description = devinfo.Description;
			name = devinfo.Name;
			status = devinfo.Status;
			this.connectionEvent = connectionEvent.ToString();
			// DateTime.Now is local machine time, not UTC.
			connectionEventTime = DateTime.Now;
			version = 1;
		}
    }
}
