namespace BtMinersInTray.NamedPipes
{
    /// <summary>
    /// Message names.
    /// </summary>
    internal enum InternalEvents
    {
        /// <summary>
        /// Open GUI for instance
        /// </summary>
        OpenGUI = 0
    }
}
