// Stand-in for the Torritix Genoa agent's ConnectedDevices policy and its validation (the maker's, which
// can't be had here), with only the members that the plug-in calls.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.ConnectedDevices
{
    /// <summary>
    /// Settings of a ConnectedDevices policy body, version 1.1.
    /// </summary>
    public class ConnectedDevicesPolicy_V1_1
    {
        public bool Enabled { get; set; }
        public bool EnableUsb { get; set; }
        public bool EnableBluetooth { get; set; }
        public uint SecondsPerPluginWakeUpProcess { get; set; } = 60;
        public uint SecondsPerFlush { get; set; } = 600;
    }

    public sealed class ConnectedDevicesPolicyManagement
    {
        private static ConnectedDevicesPolicyManagement _instance;

        // A body naming any other setting is refused.
        private static readonly JsonSerializer PolicySerializer = JsonSerializer.Create(new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });

        private readonly ILog _log;

        private ConnectedDevicesPolicyManagement(ILog log)
        {
            _log = log;
        }

        public static ConnectedDevicesPolicyManagement GetInstance(ILog log)
        {
            return _instance ??= new ConnectedDevicesPolicyManagement(log);
        }

        /// <summary>
        /// Reads a 1.1 or 1.0 policy body into a V1_1 policy, a 1.0 body taking V1_1's defaults for what it lacks; null when it can't.
        /// </summary>
        public ConnectedDevicesPolicy_V1_1 ValidateAndMigrate(PluginPolicy rawPolicy)
        {
            if (rawPolicy.PolicyVersion != "1.1" && rawPolicy.PolicyVersion != "1.0")
            {
                _log?.Error($"{nameof(ValidateAndMigrate)}: Unknown policy version {rawPolicy.PolicyVersion}");
                return null;
            }

            try
            {
                return JObject.Parse(rawPolicy.Policy).ToObject<ConnectedDevicesPolicy_V1_1>(PolicySerializer);
            }
            catch (Exception ex)
            {
                _log?.Error($"{nameof(ValidateAndMigrate)}: Invalid policy {rawPolicy.PolicyVersion} body: {ex.Message}");
                return null;
            }
        }
    }
}
