// Stand-in for the Torritix client framework (the maker's, which can't be had here): the log, the agent's
// interface and the plug-in annotations, with only the members that the plug-in calls.
using System;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Client.Framework.Interfaces
{
    public interface ILog
    {
        void Error(string message);
        void Info(string message);
        void Debug(string message);
        void Trace(string message);
    }

    public interface IAgent
    {
        /// <summary>
        /// Folder where the plug-ins keep their files.
        /// </summary>
        string DataFolder { get; }

        void NotifyPluginStateChanged();

        /// <summary>
        /// Sends a plug-in's data to the agent's server.
        /// </summary>
        void SendData(AgentDataType dataType, string data);
    }
}

namespace Torritix.Client.Framework.Common
{
    public enum LogMsgType
    {
        Error,
        InformationMajor,
        InformationMinor,
        InformationDetail
    }

    /// <summary>
    /// Log that writes its name, the level and the message to standard error.
    /// </summary>
    public sealed class ConsoleLog : ILog
    {
        private readonly string _logName;

        public ConsoleLog(string logName)
        {
            _logName = logName;
        }

        public void Error(string message) => Write("ERROR", message);
        public void Info(string message) => Write("INFO", message);
        public void Debug(string message) => Write("DEBUG", message);
        public void Trace(string message) => Write("TRACE", message);

        private void Write(string level, string message) => Console.Error.WriteLine($"{_logName} {level} {message}");
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
        }

        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}
