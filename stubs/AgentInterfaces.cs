// Stand-in for the Torritix Genoa agent's interfaces and data models (the maker's, which can't be had
// here), with only the members that the plug-in and the host call.
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Genoa.Agent.Interfaces
{
    /// <summary>
    /// A plug-in that the agent hands policies to.
    /// </summary>
    public interface IReceivesPolicy
    {
        void OnSetPolicies(object newPolicies, bool forceApply);
        bool IsValid(PluginPolicy rawPolicy);
    }
}

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
    public sealed class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public string PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginState { get; set; }
        public bool PluginEnabled { get; set; }
        public bool PoliciesEnforced { get; set; }
    }

    public sealed class PluginPolicy
    {
        public string PolicyVersion { get; set; }
        public long PolicyIteration { get; set; }

        /// <summary>
        /// The policy's body, JSON.
        /// </summary>
        public string Policy { get; set; }
    }

    public enum AgentDataType
    {
        ConnectedDevices
    }
}
