namespace Torritix.Genoa.Agent.Plugin.ConnectedDevices.Utilities
{
    /// <summary>
    /// What happened to a device.
    /// </summary>
    public enum ConnectionEventType
    {
        /// <summary>
        /// Names are reported as text in ConnectionEvent, so renaming changes the output.
        /// </summary>
        Connected,
        Disconnected
    }
}
