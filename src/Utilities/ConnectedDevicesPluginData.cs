using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities
{
    /// <summary>
    /// Plugin data structure and logic
    /// </summary>
    public sealed class ConnectedDevicesPluginData : IPolicyReceiverPluginData
    {
        /// <summary>
        /// Iteration of the last applied policy; incoming policies with an equal or lower value are
        /// skipped.
        /// </summary>
        public long PolicyIteration { get; set; }
    }
}
