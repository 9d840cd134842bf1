using System;

namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities
{
    /// <summary>
    /// Cache file utility of the plugin
    /// </summary>
    public interface IConnectedDevicesDataUtility
    {
        /// <summary>
        /// Data is reached through delegates, letting an implementation guard each read or update
        /// as one step.
        /// </summary>
        TResult ReadPluginData<TResult>(Func<ConnectedDevicesPluginData, TResult> reader);

        void UpdatePluginData(Action<ConnectedDevicesPluginData> updater);

        /// <summary>
        /// Saves the cache file without ever leaving half of it.
        /// </summary>
        void SecureSavePluginCache();
    }
}
