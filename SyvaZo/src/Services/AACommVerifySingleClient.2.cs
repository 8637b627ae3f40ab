/*
 * Asks the server whether this client is the only one using the controller channel. Each query
 * first resets to single with no error, so servers older than 4.14.0 count as single without being
 * asked. The sync query throws if the reply is an error or not single. The async query records the
 * result and runs the callback on a new task.
 */
using System;
using SyvaZo.Shared;
using Task = System.Threading.Tasks.Task;


namespace SyvaZo.Services;

public class AACommVerifySingleClient
{
    public static Version MinSupportedAACSVersion { get; } = new(4, 14, 0);
    public bool IsSingle { get; private set; }
    public bool IsError => !string.IsNullOrEmpty(Error);
    public string Error { get; private set; }

    private Action _OnDone;

    public void SendQuerySync(CommAPI api)
    {
        ClearState();
        if (api.AACommServerVersion < MinSupportedAACSVersion)
        {
            return;
        }

        var r = api.SendReceive(new("IsSingleChannelUser", MessageType.InternalAACS, 2000));
        SetState(r);
        if (IsError)
            throw new Exception(Error);
        if (!IsSingle)
            throw new Exception("Other AAComm user(s) are connected to the Controller.\nOperation is not possible.\nPlease disconnect/close other AAComm users and retry.");
    }

    public void SendQueryAsync(CommAPI api, Action onDone)
    {
        _OnDone = onDone;
        ClearState();
        if (api.AACommServerVersion >= MinSupportedAACSVersion)
            api.Send(new AACommMessage(OnReply, "IsSingleChannelUser", MessageType.InternalAACS, 2000));
        else
            new Task(_OnDone).Start();
    }

    private void OnReply(object sender, AACommEventArgs e)
    {
        SetState(e);
        new Task(_OnDone).Start();
    }

    private void ClearState()
    {
        IsSingle = true;
        Error = "";
    }

    private void SetState(AACommEventArgs e)
    {
        // Only the exact reply "True" counts as single; any other text, errors included, clears
        // IsSingle.
        IsSingle = e.MsgReceived == bool.TrueString;
        Error = e.IsError ? "Failed querying AACommServer channels state: " + e.MsgReceived : "";
    }
}
