namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities
{
    /// <summary>
    /// Kinds of devices that the plugin watches, named as WMI's PNPClass names them.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// The order sets the read order: USB entries come before Bluetooth ones.
        /// </summary>
        USB,
        Bluetooth
    }
}
