/*
 * Runs the connected-devices agent plugin: it takes in policies, drives a ConnectedDevicesMonitor
 * and forwards the current device list to the server through the active policy's ProcessData.
 * OnSetPolicies only stores an incoming policy. OnPluginProcess then applies it through
 * ProcessPluginPolicy, moves the state between NoPolicy, Disabled and Active, runs a monitoring
 * pass and flushes data when the interval has elapsed. Device-change events from the monitor
 * trigger an immediate flush. OnPluginStarting must run before processing or stopping, because it
 * creates the cache utility that holds the last applied policy iteration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.Extensions;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy.ConnectedDevices;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities;
using Newtonsoft.Json;
using static Torritix.Genoa.Agent.Plugin.Resources;

namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices
{
    /// <summary>
    /// Connected Devices agent plugin
    /// </summary>
    [PluginAttribute("{C585C5EF-D49E-4D38-9047-2D6A020B20BC}", "ConnectedDevices Agent Plugin", Version = "1.0")]
    [PluginRequires(Id = "{6D5932FF-4BB6-47E7-B486-D233E7991ABC}", Version = "1.0")]
    public sealed class ConnectedDevicesPlugin : BaseAgentPlugin,
                                                 IReceivesPolicy
    {
        #region instance variables

        /// <summary>
        /// Raised after start, after stop, and after each device change the plugin acts on;
        /// PluginDeviceChange passes the device list as its sender.
        /// </summary>
        public event EventHandler PluginStarted;
        public event EventHandler PluginStopped;
        public event EventHandler PluginDeviceChange;

        /// <summary>
        /// Guards the plugin info snapshot and the block in ProcessPluginPolicy that swaps the
        /// policy and its derived settings together.
        /// </summary>
        private readonly object syncObject = new object();
        private readonly string pluginFileVersion = string.Empty;

        // Cache file utility
        private IConnectedDevicesDataUtility _connectedDevicesDataUtility;

        // Main monitoring engine
        private ConnectedDevicesMonitor deviceMonitor;

        // Schema vaildator
        private readonly ISchemaValidator _schemaValidator;

        /// <summary>
        /// Settings variables
        /// </summary>
        private bool localLogging;
        /// <summary>
        /// Default instance so SendDataToServer has a ProcessData target before any policy has been
        /// applied; each validated policy replaces it.
        /// </summary>
        private ConnectedDevicesPolicy_V1_1 _policy = new ConnectedDevicesPolicy_V1_1();
        /// <summary>
        /// Flush interval in seconds: 600 from the constructor until a policy supplies
        /// SecondsPerFlush.
        /// </summary>
        private uint secondsToUpdateServer;
        /// <summary>
        /// Compared against secondsToUpdateServer in OnPluginProcess to decide when a timed flush
        /// is due.
        /// </summary>
        private DateTime lastServerUpdateTime;

        // Plugin state and control variables
        private ConnectedDevicesPluginState connectedDevicesState;
        private bool _enabled = false;
        /// <summary>
        /// Static, so all instances share one value; written from the applied policy under
        /// syncObject.
        /// </summary>
        public static bool EnableBluetooth = false;
        public static bool EnableUsb = false;
        /// <summary>
        /// _hasPolicy becomes true on the first PluginPolicy received; _forceApplyPolicies lets
        /// ProcessPluginPolicy apply a policy whose iteration is not newer than the cached one.
        /// </summary>
        private bool _hasPolicy = false;
        private bool _forceApplyPolicies = false;

        /// <summary>
        /// Policy objects
        /// </summary>
        private PluginPolicy _newPluginPolicy;

        /// <summary>
        /// Enum of possible plugin states 
        /// </summary>
        public enum ConnectedDevicesPluginState
        {
            /// <summary>
            /// NoPolicy is the resting state after start until a policy arrives; Stopping and
            /// Stopped make OnPluginProcess skip all work.
            /// </summary>
            Stopped,
            Stopping,
            Starting,
            Active,
            NoPolicy,
            Disabled
        }
        #endregion

        #region initialization

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="agent"></param>
        public ConnectedDevicesPlugin(IAgent agent) : base(agent, "CONDEV")
        {
            _schemaValidator = new SchemaValidator();
            secondsToUpdateServer = 600;

            // The lambda reads Log each time it is invoked, so the monitor sees the plugin's
            // current logger rather than a value captured at construction.
            deviceMonitor = new ConnectedDevicesMonitor(() => Log);
            deviceMonitor.OnDeviceChangeEvent += DeviceMonitor_OnDeviceChangeEvent;

            // localLogging still has its field default of false at this point.
            deviceMonitor.LocalLogging = localLogging;

            try
            {   // Intentionally using Location here instead of CodeBase to avoid OBE warnings.
                // A failure here is logged and rethrown, so the plugin cannot be constructed
                // without a file version.
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                pluginFileVersion = version.FileVersion;
            }
            catch (Exception ex)
            {
                Log?.Error($"ConnectedDevices-{nameof(ConnectedDevicesPlugin)}: Exception: {ex.Message}");
                Log?.Trace($"ConnectedDevices-{nameof(ConnectedDevicesPlugin)}: Stack Trace: {ex.StackTrace}");
                throw;
            }

        }

        public override AgentPluginInfo GetAgentPluginInfo()
        {
            // Builds a fresh info object under syncObject; PluginEnabled and PoliciesEnforced are
            // fixed at true and do not follow the policy's Enabled flag.
            var info = new AgentPluginInfo();
            lock (syncObject)
            {
                info.PluginName = "ConnectedDevices Agent Plugin";
                info.PluginGuid = PluginLookup.ConnectedDevices.Guid;
                info.PluginVersion = pluginFileVersion;
                info.PluginDescription = PluginDescriptionConnectedDevices;
                info.PluginApiVersion = PluginLookup.ConnectedDevices.ApiVersion;
                info.PluginState = GetManagerStateString(connectedDevicesState);
                info.PluginEnabled = true;
                info.PoliciesEnforced = true;
            }

            return info;
        }

        /// <summary>
        /// Function to handle receiving a new policy.
        /// </summary>
        /// <param name="newPolicies"></param>
        public void OnSetPolicies(object newPolicies, bool forceApply)
        {
            try
            {
                // Null or non-PluginPolicy input is ignored and leaves any pending policy in
                // place.
                if (newPolicies == null)
                {
                    Trace(LogMsgType.InformationMajor, $"OnSetPolicies - newPolicies null");
                    return;
                }

                if (newPolicies is PluginPolicy)
                {
                    // Only stores the policy; parsing and applying happen later in
                    // ProcessPluginPolicy, and a second call before then replaces the first.
                    _newPluginPolicy = newPolicies as PluginPolicy;
                    _forceApplyPolicies = forceApply;
                    Trace(LogMsgType.InformationMajor, $"OnSetPolicies - New policies received");
                    _hasPolicy = true;
                    // ThreadSleepTime is in milliseconds (ProcessPluginPolicy sets it as seconds
                    // times 1000), so this is one minute until the policy's own value is applied.
                    ThreadSleepTime = 60000;
                    WakeUpEvent.Set();
                }
            }
            catch (Exception ex)
            {
                Log?.Error($"ConnectedDevices-{nameof(OnSetPolicies)}: Exception: {ex.Message}");
                Log?.Trace($"ConnectedDevices-{nameof(OnSetPolicies)}: Stack Trace: {ex.StackTrace}");
                throw;
            }
        }

        public bool IsValid(PluginPolicy rawPolicy)
        {
            // Runs the same validate-and-migrate step as ProcessPluginPolicy without applying
            // anything; a null result means the policy is invalid.
            return ConnectedDevicesPolicyManagement.GetInstance(Log).ValidateAndMigrate(rawPolicy) != null;
        }

        /// <summary>
        /// Sets the plugin state and starts or stops monitoring accordingly.
        /// </summary>
        /// <param name="state"></param>
        private void SetManagerState(ConnectedDevicesPluginState state)
        {
            // OnPluginProcess calls this on every pass, so this early return limits Start, Stop
            // and NotifyPluginStateChanged to real transitions.
            if (connectedDevicesState == state)
            {
                return;
            }

            Trace(LogMsgType.InformationDetail, $"SetManagerState - {state}");
            connectedDevicesState = state;

            // Only Disabled and Active touch the monitor; entering NoPolicy, Starting, Stopping or
            // Stopped leaves it as it was.
            if (connectedDevicesState == ConnectedDevicesPluginState.Disabled)
            {
                deviceMonitor.Stop();
            }
            else if (connectedDevicesState == ConnectedDevicesPluginState.Active)
            {
                deviceMonitor.Start();
            }

            Agent.NotifyPluginStateChanged();
        }

        /// <summary>
        /// Static function to translate the manager state to a meaningful string.
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        private string GetManagerStateString(ConnectedDevicesPluginState state)
        {
            // Maps each state to its resource string; any value outside the enum yields
            // ManagerStateUnknown.
            switch (state)
            {
                case ConnectedDevicesPluginState.Active:
                    return ManagerStateActive;
                case ConnectedDevicesPluginState.Stopping:
                    return ManagerStateStopping;
                case ConnectedDevicesPluginState.Stopped:
                    return ManagerStateStopped;
                case ConnectedDevicesPluginState.Starting:
                    return ManagerStateStarting;
                case ConnectedDevicesPluginState.NoPolicy:
                    return ManagerStateNoPolicy;
                case ConnectedDevicesPluginState.Disabled:
                    return ManagerStateDisabled;
                default:
                    return ManagerStateUnknown;
            }
        }

        #endregion

        #region BaseAgentPlugin Event Handlers
        /// <summary>
        /// Main function to return a string describing the agent's current state.
        /// </summary>
        /// <returns></returns>
        protected override string GetPluginState()
        {
            return GetManagerStateString(connectedDevicesState);
        }

        /// <summary>
        /// Function to handle event when plugin is starting... 
        /// </summary>
        protected override void OnPluginStarting()
        {
            SetManagerState(ConnectedDevicesPluginState.Starting);

            // Created here rather than in the constructor, so ProcessPluginPolicy and
            // OnPluginStopping rely on OnPluginStarting having run first.
            _connectedDevicesDataUtility = new ConnectedDevicesDataUtility(Agent, Log);
            if (connectedDevicesState == ConnectedDevicesPluginState.Starting)
            {
                // NoPolicy also lets ProcessPluginPolicy accept the first policy after start even
                // when its iteration is not newer than the cached one.
                SetManagerState(ConnectedDevicesPluginState.NoPolicy);
            }

            deviceMonitor.Initialize();

            // Notify anyone that is subscribed
            PluginStarted?.Invoke(this, EventArgs.Empty);
            // Starting the timer here puts the first timed flush one interval after start, though
            // becoming Active forces an earlier send.
            lastServerUpdateTime = DateTime.Now;
        }


        /// <summary>
        /// Function to handle plugin events.
        /// </summary>
        protected override void OnPluginProcess()
        {
            // If there are no policies set yet, return
            if (!_hasPolicy)
            {
                Log?.Debug($"Haven't received policies yet.");
                SetManagerState(ConnectedDevicesPluginState.NoPolicy);
                return;
            }

            // See if we have a policy change waiting to process... 
            if (_newPluginPolicy != null)
            {
                // ProcessPluginPolicy can return early without clearing _newPluginPolicy, so
                // clearing it here keeps a skipped or rejected policy from being retried on every
                // pass.
                ProcessPluginPolicy();
                _newPluginPolicy = null;
            }

            // Check if connected devices is enabled
            if (!_enabled)
            {
                // _enabled comes from the last applied policy; entering Disabled stops the
                // monitor, and DeviceMonitor_OnDeviceChangeEvent ignores events while in that
                // state.
                SetManagerState(ConnectedDevicesPluginState.Disabled);
                return;
            }

            bool forceSend = false;
            // A stop in progress wins over an enabled policy: no monitoring pass and no flush.
            if (connectedDevicesState == ConnectedDevicesPluginState.Stopping || connectedDevicesState == ConnectedDevicesPluginState.Stopped)
            {
                Trace(LogMsgType.InformationDetail, $"OnPluginProcess - Plugin is stopping or has been stopped ");
                return;
            }

            // Entering Active from NoPolicy or Disabled starts the monitor and forces a send on
            // this same pass.
            if (connectedDevicesState != ConnectedDevicesPluginState.Active)
            {
                SetManagerState(ConnectedDevicesPluginState.Active);
                forceSend = true;
            }

            deviceMonitor.MonitoringProcess();
            // Example: with secondsToUpdateServer at 600 and the last flush 601 seconds ago, data
            // is sent; at 599 seconds nothing is sent unless forceSend is set.
            if ((DateTime.Now.Subtract(lastServerUpdateTime).TotalSeconds > secondsToUpdateServer) || forceSend)
            {
                SendDataToServer();
            }
        }

        private void DeviceMonitor_OnDeviceChangeEvent(List<DeviceEntry> deviceList)
        {
            // Changes arriving while Disabled are dropped with no send and no PluginDeviceChange
            // event.
            if (connectedDevicesState == ConnectedDevicesPluginState.Disabled)
            {
                return;
            }

            Trace(LogMsgType.InformationDetail, $"Device state change detected");
            SendDataToServer();
            // Resets the flush timer even when SendDataToServer returned early or failed, so the
            // periodic flush restarts from this event.
            lastServerUpdateTime = DateTime.Now;

            // Notify anyone that is subscribed
            PluginDeviceChange?.Invoke(deviceList, EventArgs.Empty);
        }

        #endregion

        private List<PayloadObject> CreatePayloadList(List<DeviceEntry> deviceList)
        {
            // Wraps each entry one-to-one; an empty list gives an empty list.
            return deviceList.Select(device => new PayloadObject(device)).ToList();
        }

        private void SendDataToServer()
        {
            try
            {
                // No data to send
                if (!deviceMonitor.CurrentDevices.Any())
                {
                    return;
                }
                var payload = CreatePayloadList(deviceMonitor.CurrentDevices);
                // Json.NET serializes the list as an array of objects, each with a Device member;
                // the active policy's ProcessData handles it, tagged as ConnectedDevices data.
                _policy.ProcessData(JsonConvert.SerializeObject(payload), AgentDataType.ConnectedDevices, Agent);
                lastServerUpdateTime = DateTime.Now;
                Trace(LogMsgType.InformationDetail, $"Sending device data to server:  {deviceMonitor.CurrentDevices.Count} devices present");
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed and the timer is left unchanged, so the next
                // timed check retries.
                Log?.Error($"ConnectedDevices-{nameof(SendDataToServer)}: Exception while sending to server: {e.Message}");
                Log?.Trace($"ConnectedDevices-{nameof(SendDataToServer)}: Stack Trace: {e.StackTrace}");
            }
        }
        #region BaseAgentPlugin operation

        /// <summary>
        /// Main function to handle parts of plugin stopping.
        /// </summary>
        protected override void OnPluginStopping()
        {
            Log?.Trace($"OnPluginStopping: Stopping plugin.");
            SetManagerState(ConnectedDevicesPluginState.Stopping);

            try
            {
                // Stop monitoring and save cache
                _connectedDevicesDataUtility.SecureSavePluginCache();

                if (deviceMonitor != null)
                {
                    // Unsubscribing before Stop keeps a late change event from triggering a send
                    // while the plugin shuts down.
                    deviceMonitor.OnDeviceChangeEvent -= DeviceMonitor_OnDeviceChangeEvent;
                }
                deviceMonitor?.Stop();
                deviceMonitor?.Dispose();
            }
            catch (Exception e)
            {
                // Errors are only logged, so the state still reaches Stopped and PluginStopped is
                // still raised.
                Log?.Error($"ConnectedDevices-{nameof(OnPluginStopping)}: Error while stopping: {e.Message}");
                Log?.Trace($"ConnectedDevices-{nameof(OnPluginStopping)}: Stack Trace: {e.StackTrace}");
            }

            SetManagerState(ConnectedDevicesPluginState.Stopped);

            // Notify anyone that is subscribed
            PluginStopped?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        protected override string PluginFileVersion => pluginFileVersion;

        /// <summary>
        /// Function that handles the parsing and application of a plugin policy
        /// </summary>
        private void ProcessPluginPolicy()
        {
            Trace(LogMsgType.InformationMinor, $"ProcessPluginPolicy - Begin");

            if (_newPluginPolicy != null)
            {
                try
                {
                    Trace(LogMsgType.InformationMajor, $"ProcessPluginPolicy - PolicyVersion: {_newPluginPolicy.PolicyVersion}, PolicyIteration: {_newPluginPolicy.PolicyIteration}");

                    // Check to ensure this is a newer policy version
                    var currentPolicyIteration = _connectedDevicesDataUtility.ReadPluginData(cache => cache.PolicyIteration);
                    // Example: a cached iteration of 5 and a received 5, not forced, in state
                    // Active, is skipped. The same policy is applied while in NoPolicy or with
                    // forceApply set, and a received 6 passes this check.
                    if (_newPluginPolicy.PolicyIteration <= currentPolicyIteration && !_forceApplyPolicies && !(connectedDevicesState == ConnectedDevicesPluginState.NoPolicy))
                    {
                        Trace(LogMsgType.InformationMajor, $"ProcessPluginPolicy - Skipping policy change current PolicyIteration {currentPolicyIteration} received PolicyIteration {_newPluginPolicy?.PolicyIteration}");
                        return;
                    }

                    // Check policy and validate
                    if (string.IsNullOrWhiteSpace(_newPluginPolicy.Policy))
                    {
                        // Empty policy text is logged; the pending policy is still cleared and the
                        // cache saved, but the cached iteration is not updated.
                        Trace(LogMsgType.Error, $"ProcessPluginPolicy - Policy is null or empty unable to process");
                    }
                    else
                    {
                        Log?.Info($"ProcessPluginPolicy - Processing policy: {_newPluginPolicy.Policy}");

                        // Returns null when the policy cannot be validated or migrated to the V1_1
                        // form, and the current settings then stay in force.
                        var validPolicy = ConnectedDevicesPolicyManagement.GetInstance(Log).ValidateAndMigrate(_newPluginPolicy);
                        if (validPolicy == null)
                        {
                            Log?.Error($"{nameof(ProcessPluginPolicy)}: Failed to validate/migrate policy, dropping policy.");
                            return;
                        }

                        // Swaps the policy and its derived settings in one locked block. Example:
                        // SecondsPerPluginWakeUpProcess of 30 gives a ThreadSleepTime of 30000 ms.
                        lock (syncObject)
                        {
                            // Save original policy
                            _policy = validPolicy;

                            // Apply policy settings
                            ThreadSleepTime = (int)_policy.SecondsPerPluginWakeUpProcess * 1000;
                            secondsToUpdateServer = _policy.SecondsPerFlush;

                            // Check status of data collection
                            _enabled = _policy.Enabled;
                            EnableBluetooth = _policy.EnableBluetooth;
                            EnableUsb = _policy.EnableUsb;
                        }

                        // Update policy iteration in cache
                        _connectedDevicesDataUtility.UpdatePluginData(cache => cache.PolicyIteration = _newPluginPolicy.PolicyIteration);
                        // Only traces; a policy with Enabled true but Bluetooth and USB both off
                        // still leads OnPluginProcess to go Active.
                        if (!_enabled || (!EnableBluetooth && !EnableUsb))
                        {
                            Trace(LogMsgType.InformationDetail, $"Data collection is disabled");
                        }
                    }

                    _newPluginPolicy = null;
                    // Persists the cache, including the new iteration when one was recorded above.
                    _connectedDevicesDataUtility.SecureSavePluginCache();
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed so that a bad policy does not break the
                    // processing pass.
                    Trace(LogMsgType.Error, $"ProcessPluginPolicy - Error " + ex.Message);
                    Trace(LogMsgType.InformationDetail, ex.ToString());
                }
            }

            Trace(LogMsgType.InformationMinor, $"ProcessPluginPolicy - End");

        }

        /// <summary>
        /// Control function for handling event tracing
        /// </summary>
        /// <param name="eventType"></param>
        /// <param name="message"></param>
        private void Trace(LogMsgType eventType, string message)
        {
            // Maps levels to log calls: Error to Error, InformationMajor to Info, InformationMinor
            // to Debug, and anything else, such as InformationDetail, to Trace.
            if (!localLogging)
            {
                switch (eventType)
                {
                    case LogMsgType.Error:
                        Log?.Error(message);
                        break;
                    case LogMsgType.InformationMajor:
                        Log?.Info(message);
                        break;
                    case LogMsgType.InformationMinor:
                        Log?.Debug(message);
                        break;
                    default:
                        Log?.Trace(message);
                        break;
                }
            }
            // else disabled
        }
    }

}
