// Stand-in for the Torritix Genoa agent, the host that loads the plug-in (the maker's, which can't be had
// here): it prints what it is sent to standard output and keeps it in a list.
using System;
using System.Collections.Concurrent;
using System.IO;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Genoa.Agent
{
    public sealed class StandInAgent : IAgent
    {
        public StandInAgent(string dataFolder)
        {
            DataFolder = Directory.CreateDirectory(dataFolder).FullName;
        }

        public string DataFolder { get; }

        /// <summary>
        /// The data sent to the agent's server, oldest first.
        /// </summary>
        public ConcurrentQueue<string> SentData { get; } = new ConcurrentQueue<string>();

        public void NotifyPluginStateChanged()
        {
            Console.WriteLine("Agent: plug-in state changed");
        }

        public void SendData(AgentDataType dataType, string data)
        {
            SentData.Enqueue(data);
            Console.WriteLine($"Agent: {dataType} data sent: {data}");
        }
    }
}
