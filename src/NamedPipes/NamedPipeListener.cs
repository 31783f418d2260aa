using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;

namespace BtMinersInTray.NamedPipes
{
    /// <summary>
    /// Delegate for handling message received events
    /// </summary>
    public delegate void NamedPipeMessageReceivedHandler<TMessage>(object sender, NamedPipeListenerMessageReceivedEventArgs<TMessage> e);

    /// <summary>
    /// Delegate for handling message error events
    /// </summary>
    public delegate void NamedPipeMessageErrorHandler(object sender, NamedPipeListenerErrorEventArgs e);
}

namespace BtMinersInTray.NamedPipes
{
    /// <summary>
    /// Listens on a named pipe of this application and user for messages of one type, one
    /// connection at a time, and raises MessageReceived for each; SendMessage is the other end.
    /// </summary>
    public class NamedPipeListener<TMessage> : IDisposable
    {
        private const int ConnectTimeout = 1000;

        private static readonly string PipeName = Properties.Resources.ApplicationName + "_" + WindowsIdentity.GetCurrent().Name.Replace('\\', '_');

        private NamedPipeServerStream PipeServer;
        private volatile bool _stopped;

        public event NamedPipeMessageReceivedHandler<TMessage> MessageReceived;

        public event NamedPipeMessageErrorHandler Error;

        public void Start()
        {
            _stopped = false;
            WaitForConnection();
        }

        private void WaitForConnection()
        {
            try
            {
                PipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                PipeServer.BeginWaitForConnection(OnConnection, PipeServer);
            }
            catch (Exception e)
            {
                NotifyError(NamedPipeListenerErrorType.BeginWaitForConnection, e);
            }
        }

        private void OnConnection(IAsyncResult result)
        {
            var pipe = (NamedPipeServerStream)result.AsyncState;
            bool received = false;
            TMessage message = default(TMessage);

            try
            {
                pipe.EndWaitForConnection(result);
                try
                {
                    message = (TMessage)new BinaryFormatter().Deserialize(pipe);
                    received = true;
                }
                catch (Exception e)
                {
                    NotifyError(NamedPipeListenerErrorType.DeserializeMessage, e);
                }
            }
            catch (Exception e)
            {
                // Disposing the listener ends the wait this way too; that is no error.
                if (!_stopped)
                    NotifyError(NamedPipeListenerErrorType.EndWaitForConnection, e);
            }

            try
            {
                pipe.Close();
                pipe.Dispose();
            }
            catch (Exception e)
            {
                NotifyError(NamedPipeListenerErrorType.CloseAndDisposePipe, e);
            }

            if (received && MessageReceived != null)
            {
                try
                {
                    MessageReceived(this, new NamedPipeListenerMessageReceivedEventArgs<TMessage>(message));
                }
                catch (Exception e)
                {
                    NotifyError(NamedPipeListenerErrorType.NotifyMessageReceived, e);
                }
            }

            if (!_stopped)
                WaitForConnection();
        }

        private void NotifyError(NamedPipeListenerErrorType errorType, Exception exception)
        {
            if (Error != null)
                Error(this, new NamedPipeListenerErrorEventArgs(errorType, exception));
        }

        /// <summary>
        /// Sends one message to the listener of this application and user. Nothing is sent when
        /// no listener answers within a second.
        /// </summary>
        public static void SendMessage(TMessage message)
        {
            using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                try
                {
                    client.Connect(ConnectTimeout);
                    new BinaryFormatter().Serialize(client, message);
                }
                catch (TimeoutException)
                {
                    Debug.WriteLine("No listener answered on pipe " + PipeName);
                }
            }
        }

        public void Dispose()
        {
            _stopped = true;
            if (PipeServer != null)
                PipeServer.Dispose();
        }
    }

    /// <summary>
    /// Event data holding the message received.
    /// </summary>
    public class NamedPipeListenerMessageReceivedEventArgs<TMessage> : EventArgs
    {
        public TMessage Message { get; private set; }

        public NamedPipeListenerMessageReceivedEventArgs(TMessage message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// Event data naming the step of the listener that failed and the exception it raised.
    /// </summary>
    public class NamedPipeListenerErrorEventArgs : EventArgs
    {
        public NamedPipeListenerErrorType ErrorType { get; private set; }
        public Exception Exception { get; private set; }

        public NamedPipeListenerErrorEventArgs(NamedPipeListenerErrorType errorType, Exception exception)
        {
            ErrorType = errorType;
            Exception = exception;
        }
    }
}
