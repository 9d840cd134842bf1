// The host's part: starts the ConnectedDevices plug-in under the stand-in agent and hands it the
// policies, checks and info requests read from standard input, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Torritix.Genoa.Agent;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.ConnectedDevices;
using Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities;

// Exactly one argument, the data folder, is taken; any other count prints the usage and exits with
// code 1.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- DATA_FOLDER");
    return 1;
}

var plugin = new ConnectedDevicesPlugin(new StandInAgent(args[0]));
plugin.PluginStarted += (sender, e) => Console.WriteLine("PluginStarted");
plugin.PluginStopped += (sender, e) => Console.WriteLine("PluginStopped");
// The handler reads the changed devices from sender, cast to List<DeviceEntry>, not from e.
plugin.PluginDeviceChange += (sender, e) =>
{
    foreach (var device in (List<DeviceEntry>)sender)
    {
        Console.WriteLine($"PluginDeviceChange: {device.ConnectionEvent} {device.DeviceType} {device.Name}");
    }
};
// Start runs the plug-in on a background worker thread, so the read loop below runs beside it.
plugin.Start();

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        // ReadPolicy reads the words only when a command calls it. For example, "policy 1.1 5
        // p.json force" gives version 1.1, iteration 5, the text of p.json and forceApply true. A
        // missing word, a bad number or a missing file throws and is caught below.
        PluginPolicy ReadPolicy() => new PluginPolicy { PolicyVersion = words[1], PolicyIteration = long.Parse(words[2]), Policy = File.ReadAllText(words[3]) };
        // A blank line has no words and falls to the command list.
        switch (words.Length > 0 ? words[0] : "")
        {
            case "policy":
                plugin.OnSetPolicies(ReadPolicy(), words.Length > 4 && words[4] == "force");
                break;
            case "check":
                Console.WriteLine($"IsValid: {plugin.IsValid(ReadPolicy())}");
                break;
            case "info":
                Console.WriteLine(JsonConvert.SerializeObject(plugin.GetAgentPluginInfo()));
                break;
            default:
                Console.WriteLine("commands: policy VERSION ITERATION FILE [force] | check VERSION ITERATION FILE | info | stop");
                break;
        }
    }
    catch (Exception ex)
    {
        // A failing command is printed and the loop goes on to the next line.
        Console.WriteLine($"error: {ex.Message}");
    }
}

// Stop returns only after the worker thread has ended.
plugin.Stop();
return 0;
