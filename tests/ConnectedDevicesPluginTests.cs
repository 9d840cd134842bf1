/*
 * These tests run a fresh plug-in for each test over a new temporary data folder. WMI_DATA_FILE
 * points at a devices.json in that folder, which Devices rewrites to set what each WMI query
 * returns. Log lines written to standard error are captured so that HandPolicy can wait for a
 * given line. Each test starts the plug-in, hands it policies or devices, then polls with WaitFor
 * until the agent's sent data, the queued device changes or the reported state match. Process-wide
 * settings (standard error, the environment variable, the static enable flags) are set again in
 * the constructor for each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities;
using Xunit;

namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices.Tests
{
    /// <summary>
    /// Runs the plug-in as the agent does, over a data folder and a WMI data file that each test writes.
    /// </summary>
    public sealed class ConnectedDevicesPluginTests : IDisposable
    {
        /// <summary>
        /// Mouse carries an array property that the monitor's reflection copy skips, and the tests
        /// still expect Mouse to be reported. Keyboard's PNPClass is neither USB nor Bluetooth, so
        /// no query ever returns it.
        /// </summary>
        private const string Mouse = @"{""DeviceID"":""USB\\MOUSE"",""PNPClass"":""USB"",""Name"":""Mouse"",""ConfigManagerErrorCode"":0,""PowerManagementCapabilities"":[1,4]}";
        private const string Stick = @"{""DeviceID"":""USB\\STICK"",""PNPClass"":""USB"",""Name"":""Stick""}";
        private const string Camera = @"{""DeviceID"":""USB\\CAMERA"",""PNPClass"":""USB"",""Name"":""Camera""}";
        private const string Headset = @"{""DeviceID"":""BTHENUM\\HEADSET"",""PNPClass"":""Bluetooth"",""Name"":""Headset""}";
        private const string Keyboard = @"{""DeviceID"":""HID\\KEYBOARD"",""PNPClass"":""Keyboard"",""Name"":""Keyboard""}";
        /// <summary>
        /// Sets a one-second wake-up interval, which the few-second waits below rely on.
        /// </summary>
        private const string UsbPolicy = @"{""Enabled"":true,""EnableUsb"":true,""SecondsPerPluginWakeUpProcess"":1}";

        private readonly string _dataFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _syncLog;
        private readonly StandInAgent _agent;
        private readonly ConnectedDevicesPlugin _plugin;
        private readonly ConcurrentQueue<List<DeviceEntry>> _changes = new ConcurrentQueue<List<DeviceEntry>>();

        public ConnectedDevicesPluginTests()
        {
            // Synchronized because the worker thread logs while the test reads the captured text.
            Console.SetError(_syncLog = TextWriter.Synchronized(_log));
            // Until Devices writes this file, no file exists and every query returns no instances.
            Environment.SetEnvironmentVariable("WMI_DATA_FILE", Path.Combine(_dataFolder, "devices.json"));
            // The flags are static and outlive a plug-in, so one test's policy would otherwise
            // carry into the next.
            ConnectedDevicesPlugin.EnableUsb = ConnectedDevicesPlugin.EnableBluetooth = false;
            _agent = new StandInAgent(_dataFolder);
            _plugin = new ConnectedDevicesPlugin(_agent);
            // The event is raised on the worker thread, so the changes go into a concurrent queue.
            _plugin.PluginDeviceChange += (sender, e) => _changes.Enqueue((List<DeviceEntry>)sender);
        }

        public void Dispose()
        {
            // Stop saves the cache, so it must come before the folder is deleted.
            _plugin.Stop();
            Directory.Delete(_dataFolder, true);
        }

        private string State => _plugin.GetAgentPluginInfo().PluginState;

        private string CacheFile => Path.Combine(_dataFolder, "ConnectedDevices Agent Plugin.json");

        private static PluginPolicy Policy(string body, long iteration = 1, string version = "1.1") =>
            new PluginPolicy { PolicyVersion = version, PolicyIteration = iteration, Policy = body };

        /// <summary>
        /// Turns a sent payload into its device IDs. For example,
        /// [{"Device":{"DeviceID":"USB\\MOUSE"}}] gives ["USB\MOUSE"].
        /// </summary>
        private static string[] SentDeviceIds(string payload) =>
            JArray.Parse(payload).Select(entry => (string)entry["Device"]["DeviceID"]).ToArray();

        private static void WaitFor(Func<bool> condition)
        {
            // The deadline makes a stuck condition fail the test with "timed out" instead of
            // hanging; the condition is polled every 20 ms.
            var deadline = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Writes the WMI data file in one move, so that the plug-in never reads half of it.
        /// </summary>
        private void Devices(params string[] devices)
        {
            var file = Environment.GetEnvironmentVariable("WMI_DATA_FILE");
            // For example, Devices(Mouse, Stick) writes {"Win32_PnPEntity":[Mouse,Stick]}, and
            // Devices() writes an empty array.
            File.WriteAllText(file + ".tmp", $"{{\"Win32_PnPEntity\":[{string.Join(",", devices)}]}}");
            File.Move(file + ".tmp", file, true);
        }

        private void StartWithPolicy(string body, long iteration = 1)
        {
            _plugin.Start();
            _plugin.OnSetPolicies(Policy(body, iteration), false);
            WaitFor(() => State == Resources.ManagerStateActive);
        }

        /// <summary>
        /// Hands a policy to the plug-in and waits for the line that it logs on handling it.
        /// </summary>
        private void HandPolicy(PluginPolicy policy, bool forceApply, string logged)
        {
            lock (_syncLog)
            {
                // Clearing first means only a line logged for this policy can end the wait.
                _log.GetStringBuilder().Clear();
            }
            _plugin.OnSetPolicies(policy, forceApply);
            WaitFor(() => { lock (_syncLog) { return _log.ToString().Contains(logged); } });

            // The worker ends its cycle after that line by clearing the policy it took, and would clear one handed meanwhile.
            Thread.Sleep(200);
        }

        [Fact]
        public void StartRaisesStartedAndStopSavesTheCacheAndRaisesStopped()
        {
            // Started is raised on the worker thread and needs a wait handle. A plain bool serves
            // for stopped, because Stop joins the worker before returning.
            var started = new ManualResetEventSlim();
            var stopped = false;
            _plugin.PluginStarted += (sender, e) => started.Set();
            _plugin.PluginStopped += (sender, e) => stopped = true;

            _plugin.Start();
            Assert.True(started.Wait(15000));
            // No policy has been handed yet.
            Assert.Equal(Resources.ManagerStateNoPolicy, State);

            _plugin.Stop();
            Assert.True(stopped);
            Assert.Equal(Resources.ManagerStateStopped, State);
            Assert.True(File.Exists(CacheFile));
        }

        [Fact]
        public void PluginInfoNamesThePluginAndItsState()
        {
            var info = _plugin.GetAgentPluginInfo();

            Assert.Equal("ConnectedDevices Agent Plugin", info.PluginName);
            Assert.Equal("{C585C5EF-D49E-4D38-9047-2D6A020B20BC}", info.PluginGuid);
            Assert.Equal("1.0", info.PluginApiVersion);
            // The version comes from the assembly's file version attribute, and before Start the
            // state is Stopped.
            Assert.Equal(typeof(ConnectedDevicesPlugin).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version, info.PluginVersion);
            Assert.Equal(Resources.PluginDescriptionConnectedDevices, info.PluginDescription);
            Assert.Equal(Resources.ManagerStateStopped, info.PluginState);
        }

        [Fact]
        public void ReceivedPolicyIsAppliedAndItsIterationKept()
        {
            StartWithPolicy(UsbPolicy, 5);
            _plugin.Stop();
            Assert.Equal(5, (long)JObject.Parse(File.ReadAllText(CacheFile))["PolicyIteration"]);

            // A new plug-in reads the iteration back and saves it again on stopping.
            var restarted = new ConnectedDevicesPlugin(_agent);
            restarted.Start();
            restarted.Stop();
            Assert.Equal(5, (long)JObject.Parse(File.ReadAllText(CacheFile))["PolicyIteration"]);
        }

        [Fact]
        public void StaleAndBadPoliciesAreDropped()
        {
            const string disabling = @"{""Enabled"":false}";
            StartWithPolicy(UsbPolicy, 5);

            // Each case is handed without force and must leave the policy applied: the same
            // iteration 5 is skipped, and an empty body, truncated JSON and version 2.0 are each
            // dropped.
            HandPolicy(Policy(disabling, 5), false, "Skipping policy change");
            Assert.Equal(Resources.ManagerStateActive, State);
            HandPolicy(Policy("", 6), false, "Policy is null or empty");
            Assert.Equal(Resources.ManagerStateActive, State);
            HandPolicy(Policy(@"{""Enabled"":", 6), false, "dropping policy");
            Assert.Equal(Resources.ManagerStateActive, State);
            HandPolicy(Policy(disabling, 6, "2.0"), false, "dropping policy");
            Assert.Equal(Resources.ManagerStateActive, State);

            // With forceApply the same iteration 5 is applied after all.
            _plugin.OnSetPolicies(Policy(disabling, 5), true);
            WaitFor(() => State == Resources.ManagerStateDisabled);
        }

        [Fact]
        public void IsValidChecksVersionAndBody()
        {
            // A 1.0 body with only Enabled passes. A truncated body fails, and so does a body
            // naming an unknown setting.
            Assert.True(_plugin.IsValid(Policy(UsbPolicy)));
            Assert.True(_plugin.IsValid(Policy(@"{""Enabled"":true}", 1, "1.0")));
            Assert.False(_plugin.IsValid(Policy(@"{""Enabled"":")));
            Assert.False(_plugin.IsValid(Policy(@"{""Colour"":""red""}")));
        }

        [Fact]
        public void DisablingPolicyStopsMonitoringAndSending()
        {
            Devices(Mouse);
            StartWithPolicy(UsbPolicy);
            _plugin.OnSetPolicies(Policy(@"{""Enabled"":false,""EnableUsb"":true,""SecondsPerPluginWakeUpProcess"":1}", 2), false);
            WaitFor(() => State == Resources.ManagerStateDisabled);
            // Counts are taken after disabling. A device added afterwards must change neither
            // count over 2.5 seconds, more than two wake-ups.
            var sent = _agent.SentData.Count;
            var changes = _changes.Count;

            Devices(Mouse, Stick);
            Thread.Sleep(2500);
            Assert.Equal(sent, _agent.SentData.Count);
            Assert.Equal(changes, _changes.Count);
        }

        [Fact]
        public void DeviceChangesAreReportedAndSent()
        {
            // The first check reports Mouse and Stick connected in one change; Keyboard is never
            // queried.
            Devices(Mouse, Stick, Keyboard);
            StartWithPolicy(UsbPolicy);
            WaitFor(() => _changes.Count == 1);

            // Swapping Stick for Camera reports only those two. Mouse was already known, so it is
            // left out, while the sent list holds every present device in file order.
            Devices(Mouse, Camera, Keyboard);
            WaitFor(() => _changes.Count == 2);
            var change = _changes.Last().ToDictionary(entry => entry.DeviceID, entry => entry.ConnectionEvent);
            Assert.Equal(new Dictionary<string, string> { [@"USB\CAMERA"] = "Connected", [@"USB\STICK"] = "Disconnected" }, change);
            Assert.Equal(new[] { @"USB\MOUSE", @"USB\CAMERA" }, SentDeviceIds(_agent.SentData.Last()));
        }

        [Fact]
        public void OnlyTheKindsThatThePolicyAllowsAreReported()
        {
            Devices(Mouse, Headset);
            // USB is off, so only Headset is read, and Mouse never appears.
            StartWithPolicy(@"{""Enabled"":true,""EnableUsb"":false,""EnableBluetooth"":true,""SecondsPerPluginWakeUpProcess"":1}");
            WaitFor(() => _changes.Count == 1);

            Assert.Equal("Bluetooth", Assert.Single(_changes.Single()).DeviceType);
            Assert.Equal(new[] { @"BTHENUM\HEADSET" }, SentDeviceIds(_agent.SentData.Last()));
        }

        [Fact]
        public void PresentDevicesAreSentOnActivationAndAfterEachFlush()
        {
            Devices(Mouse);
            StartWithPolicy(@"{""Enabled"":true,""EnableUsb"":true,""SecondsPerPluginWakeUpProcess"":1,""SecondsPerFlush"":1}");
            WaitFor(() => _agent.SentData.Count >= 1);

            // The first check's change and the activation each send once: a third send is the flush's.
            WaitFor(() => _agent.SentData.Count >= 3);
            // Mouse never changes, so only one change is raised across all the sends.
            Assert.Single(_changes);
            Assert.All(_agent.SentData, payload => Assert.Equal(new[] { @"USB\MOUSE" }, SentDeviceIds(payload)));
        }

        [Fact]
        public void MonitorReportsOnlyWhileStartedAndNotWhenWmiFails()
        {
            Devices(Mouse);
            ConnectedDevicesPlugin.EnableUsb = true;
            var changes = new List<DeviceEntry>();
            // The log getter returns null, so the monitor's log calls do nothing.
            using var monitor = new ConnectedDevicesMonitor(() => null);
            monitor.OnDeviceChangeEvent += changes.AddRange;

            // Initialize reads Mouse without an event. Before Start, MonitoringProcess returns at
            // once, so Stick is not seen and Mouse stays current.
            monitor.Initialize();
            Devices(Stick);
            monitor.MonitoringProcess();
            Assert.Empty(changes);
            Assert.Equal(@"USB\MOUSE", Assert.Single(monitor.CurrentDevices).DeviceID);

            monitor.Start();
            // "{" fails to parse, ReadDevices returns null, and the check changes nothing.
            File.WriteAllText(Environment.GetEnvironmentVariable("WMI_DATA_FILE"), "{");
            monitor.MonitoringProcess();
            Assert.Empty(changes);

            Devices(Stick);
            monitor.MonitoringProcess();
            // Connected devices come first because present devices are compared before current
            // ones.
            Assert.Equal(new[] { "Connected", "Disconnected" }, changes.Select(entry => entry.ConnectionEvent));

            // With USB off no kind is read, and Stick is dropped without a report because its kind
            // is no longer watched.
            ConnectedDevicesPlugin.EnableUsb = false;
            monitor.MonitoringProcess();
            Assert.Equal(2, changes.Count);
            Assert.Empty(monitor.CurrentDevices);
        }
    }
}
