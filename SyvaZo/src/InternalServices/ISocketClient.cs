/*
 * Sets out the socket client contract: send and close raw text, with settable callbacks for
 * received messages, errors and closure, plus the result of its own initialization.
 */
using System;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
    //Responsible for sending/receiving messages and consequential requirements
    internal interface ISocketClient
    {
        ConnectResult InitializeState { get; }
        Action<string> MessageReceivedEvent { get; set; }
        Action<string> ErrorEvent { get; set; }
        Action<string> CommunicatorClosedEvent { get; set; }

        void Send(string message);
        void Close();
    }
}
