/*
 * Asks the server to start or stop exclusive access to the hardware channel. With no callback, the
 * request is sent and awaited, and failures throw. With a callback, GotReply later passes an empty
 * string on success or the error text on failure, on a new task. Servers older than 7.0.1 are
 * skipped, and a callback is told success.
 */
using System;
using SyvaZo.Shared;
using Task = System.Threading.Tasks.Task;

namespace SyvaZo.Services;

public class AACommExclusiveCommsManager
{
    public static Version MinSupportedAACSVersion { get; } = new(7, 0, 1);

    /// <summary>
    /// Holds the callback of the latest asynchronous request. A second request made before the
    /// first reply replaces it, so both replies reach the newer callback.
    /// </summary>
    Action<string> _OnDone;

    public void Start(CommAPI api, Action<string> onDone)
    {
        SendCommand(api, "StartExclusiveComms", "starting", onDone);
    }

    public void End(CommAPI api, Action<string> onDone)
    {
        SendCommand(api, "StopExclusiveComms", "stopping", onDone);
    }


    private void SendCommand(CommAPI api, string cmd, string what, Action<string> onDone)
    {
        if (!api.IsConnected)
        {
            if (onDone == null)
                throw new Exception("AAComm is disconnected");
            else
                new Task(() => { onDone("AAComm is disconnected");  }).Start();
            
            return;
        }

        if (api.AACommServerVersion >= MinSupportedAACSVersion)
        {
            if (onDone == null)
            {
                var r = api.SendReceive(new(cmd, MessageType.InternalAACS, 2000));
                if (r.IsError)
                    throw new Exception($"Failed {what} exclusive comms. access: " + r.MsgReceived);
            }
            else
            {
                _OnDone = onDone;
                api.Send(new AACommMessage(GotReply, cmd, MessageType.InternalAACS, 2000));
            }
        }
        else if (onDone != null)
        {
            new Task(() => { onDone(""); }).Start();
        }

    }

    private void GotReply(object sender, AACommEventArgs e)
    {
        new Task(() => { _OnDone(e.IsError ? e.MsgReceived : "");  }).Start();
    }


}
