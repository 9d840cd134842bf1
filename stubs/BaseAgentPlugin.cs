// Stand-in for the Torritix Genoa agent's plug-in base, plug-in lookup and resources (the maker's, which
// can't be had here), with only the members that the plug-in calls.
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common
{
    /// <summary>
    /// Base of the agent's plug-ins: runs the plug-in on a worker thread between the host's Start() and Stop().
    /// </summary>
    public abstract class BaseAgentPlugin
    {
        private Thread _workerThread;
        private volatile bool _stopping;

        protected BaseAgentPlugin(IAgent agent, string logName)
        {
            Agent = agent;
            Log = new ConsoleLog(logName);
        }

        protected IAgent Agent { get; }
        protected ILog Log { get; }

        /// <summary>
        /// Milliseconds between two calls of OnPluginProcess().
        /// </summary>
        protected int ThreadSleepTime { get; set; } = 60000;

        /// <summary>
        /// Set to call OnPluginProcess() at once.
        /// </summary>
        protected AutoResetEvent WakeUpEvent { get; } = new AutoResetEvent(false);

        public abstract AgentPluginInfo GetAgentPluginInfo();
        protected abstract string GetPluginState();
        protected abstract void OnPluginStarting();
        protected abstract void OnPluginProcess();
        protected abstract void OnPluginStopping();
        protected abstract string PluginFileVersion { get; }

        public void Start()
        {
            _stopping = false;
            _workerThread = new Thread(Run) { IsBackground = true };
            _workerThread.Start();
        }

        /// <summary>
        /// Stops the plug-in and returns when its worker thread has ended.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            WakeUpEvent.Set();
            _workerThread?.Join();
        }

        private void Run()
        {
            OnPluginStarting();
            while (true)
            {
                WakeUpEvent.WaitOne(ThreadSleepTime);
                if (_stopping)
                {
                    break;
                }
                OnPluginProcess();
            }
            OnPluginStopping();
        }
    }

    public static class PluginLookup
    {
        public static readonly (string Guid, string ApiVersion) ConnectedDevices = ("{C585C5EF-D49E-4D38-9047-2D6A020B20BC}", "1.0");
    }
}

namespace Torritix.Genoa.Agent.Plugin
{
    public static class Resources
    {
        public const string PluginDescriptionConnectedDevices = "Reports the USB and Bluetooth devices connected to this computer.";
        public const string ManagerStateActive = "Active";
        public const string ManagerStateStopping = "Stopping";
        public const string ManagerStateStopped = "Stopped";
        public const string ManagerStateStarting = "Starting";
        public const string ManagerStateNoPolicy = "No policy";
        public const string ManagerStateDisabled = "Disabled";
        public const string ManagerStateUnknown = "Unknown";
    }
}
