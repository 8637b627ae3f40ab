/*
 * Carries a sent command and its reply to reply handlers. IsError tests three error prefixes at
 * the start of the reply, while IsBoot is true when "BOOT" appears anywhere in it.
 */
using System;

namespace SyvaZo.Services;

public class AACommEventArgs : EventArgs
{
    public bool IsError => MsgReceived.StartsWith("ERR") || MsgReceived.StartsWith("BOOT ERR") || MsgReceived.StartsWith("PC Suite: ERR");
    public bool IsBoot => MsgReceived.Contains("BOOT");
    public string MsgReceived { get; }
    public string MsgSent { get;  }

    public AACommEventArgs(string msgReceived, string msgSent)
    {
        MsgReceived = msgReceived;
        MsgSent = msgSent;
    }


}
