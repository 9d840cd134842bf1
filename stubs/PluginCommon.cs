// Stand-in for the Torritix Genoa agent's common plug-in library (the maker's, which can't be had here):
// sending data, the schema validator and the plug-in cache, with only the members that the plug-in calls.
using System;
using System.IO;
using Newtonsoft.Json;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy.ConnectedDevices;

namespace Torritix.Genoa.Agent.Plugin.Common.Extensions
{
    public static class PolicyExtensions
    {
        /// <summary>
        /// Hands a plug-in's data to the agent, which sends it to its server.
        /// </summary>
        public static void ProcessData(this ConnectedDevicesPolicy_V1_1 policy, string data, AgentDataType dataType, IAgent agent)
        {
            agent.SendData(dataType, data);
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface ISchemaValidator
    {
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public sealed class SchemaValidator : ISchemaValidator
    {
    }

    public interface IPolicyReceiverPluginData
    {
        long PolicyIteration { get; set; }
    }

    /// <summary>
    /// A plug-in's cache: kept in memory and saved to &lt;DataFolder&gt;/&lt;PluginCacheIdentifier&gt;.json.
    /// </summary>
    public abstract class BasePluginDataUtility<T> where T : IPolicyReceiverPluginData, new()
    {
        private readonly object _syncObject = new object();
        private readonly string _cacheFile;
        private readonly T _pluginData;

        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            _cacheFile = Path.Combine(agent.DataFolder, $"{PluginCacheIdentifier}.json");
            _pluginData = File.Exists(_cacheFile) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(_cacheFile)) : new T();
        }

        protected abstract string PluginCacheIdentifier { get; }

        public TResult ReadPluginData<TResult>(Func<T, TResult> reader)
        {
            lock (_syncObject)
            {
                return reader(_pluginData);
            }
        }

        public void UpdatePluginData(Action<T> updater)
        {
            lock (_syncObject)
            {
                updater(_pluginData);
            }
        }

        /// <summary>
        /// Writes the cache to a temporary file and moves it over the cache file, so that a crash never leaves half a cache.
        /// </summary>
        public void SecureSavePluginCache()
        {
            lock (_syncObject)
            {
                var temporaryFile = _cacheFile + ".tmp";
                File.WriteAllText(temporaryFile, JsonConvert.SerializeObject(_pluginData));
                File.Move(temporaryFile, _cacheFile, true);
            }
        }
    }
}
