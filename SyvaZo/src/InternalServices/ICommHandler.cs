/*
 * Sets out the channel handler contract: open a connection with callbacks for received text and
 * errors, send messages on behalf of a CommAPI, and close either with a close request or a
 * shutdown request.
 */
using SyvaZo.Services;
using SyvaZo.Shared;
using System;

namespace SyvaZo.InternalServices
{
    internal interface ICommHandler
    {
        ConnectionData ConnectionData { get; }
        Version AACommServerVersion { get; }
        bool HasCustomSocketFactory { get; }
        ConnectResult OpenCommHandler(ConnectionData connectionData,
                                             Action<string> messageReceivedEvent, Action<string> errorEvent);
        void SendMessage(SyvaZoMessage msgArgs, CommAPI api);
        void SendCloseAndCloseSocket();
        void SendShutDownAndCloseSocket(bool isForce);
    }
}
