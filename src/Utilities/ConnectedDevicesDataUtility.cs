using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities
{
    /// <summary>
    /// Persists ConnectedDevicesPluginData through the shared base utility, under the cache
    /// identifier given below for this plugin.
    /// </summary>
    public sealed class ConnectedDevicesDataUtility : BasePluginDataUtility<ConnectedDevicesPluginData>,
                                                      IConnectedDevicesDataUtility
    {
        /// <summary>
        /// Set cache identifier for the data utility
        /// </summary>
        protected override string PluginCacheIdentifier => "ConnectedDevices Agent Plugin";

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="p_agent"></param>
        /// <param name="p_log"></param>
        public ConnectedDevicesDataUtility(IAgent p_agent, ILog p_log)
            : base(p_agent, p_log)
        {
        }
    }
}
