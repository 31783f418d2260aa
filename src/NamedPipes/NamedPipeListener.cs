using System;
using System.IO.Pipes;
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
