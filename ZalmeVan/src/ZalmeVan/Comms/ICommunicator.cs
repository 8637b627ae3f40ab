/*
 * A transport contract: open it with connection data, send text, then close it; incoming text
 * arrives through the OnMsgReceived callback.
 */
using System;
using SyvaZo.Shared;

namespace ZalmeVan.Comms
{
    internal interface ICommunicator
    {
        Action<string> OnMsgReceived
        {
            get;
        }

        int InternalTimeoutMs
        {
            get;
            set;
        }

        void Open(SocketMessageData connData);
        void Send(string message);
        void Close();
    }
}
