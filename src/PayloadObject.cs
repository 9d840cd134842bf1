/*
 * Wraps one DeviceEntry in a Device field, so each device in the serialized server payload nests
 * under that name.
 */
using Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities;

namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices
{
    public class PayloadObject
    {
        public DeviceEntry Device;

        public PayloadObject (DeviceEntry dev)
        {
            Device = dev;
        }
    }
}
