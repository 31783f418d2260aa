namespace BtMinersInTray.NamedPipes
{
    /// <summary>
    /// Error types.
    /// </summary>
    public enum NamedPipeListenerErrorType : byte
    {
        /// <summary>
        /// BeginWaitForConnection
        /// </summary>
        BeginWaitForConnection = 1,

        /// <summary>
        /// EndWaitForConnection
        /// </summary>
        EndWaitForConnection = 2,

        /// <summary>
        /// DeserializeMessage
        /// </summary>
        DeserializeMessage = 3,

        /// <summary>
        /// CloseAndDisposePipe
        /// </summary>
        CloseAndDisposePipe = 4,

        /// <summary>
        /// NotifyMessageReceived
        /// </summary>
        NotifyMessageReceived = 5
    }
}
