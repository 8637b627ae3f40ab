/*
 * Asks the communication server to grant or release exclusive access for this client. Start and
 * End both go through SendCommand. Without a callback it blocks and throws on failure. With a
 * callback it sends asynchronously and later passes the callback an empty string on success or the
 * error text on failure, always from a thread-pool task.
 */
using System;
using System.Threading.Tasks;

namespace SyvaZo.Services
{
    public class AACommExclusiveCommsManager
    {
        #region Public Properties

        public static Version MinSupportedAACSVersion { get; } = new Version(7, 0, 1);

        #endregion

        #region Public Methods

        public void Start(CommAPI api, Action<string> onDone)
        {
            SendCommand(api, "StartExclusiveComms", "starting", onDone);
        }

        public void End(CommAPI api, Action<string> onDone)
        {
            SendCommand(api, "StopExclusiveComms", "stopping", onDone);
        }

        #endregion

        #region Private Helper functions

        private void SendCommand(CommAPI api, string cmd, string what, Action<string> onDone)
        {
            if (!api.IsConnected)
            {
                if (null == onDone)
                {
                    throw new Exception("AAComm is not connected");
                }
                else
                {
                    Task.Run(() => { onDone("AAComm is not connected"); });
                    return;
                }
            }

            // Servers older than 7.0.1 lack the command, so the request is skipped and reported as
            // success.
            if (api.AACommServerVersion < MinSupportedAACSVersion)
            {
                if (null != onDone) Task.Run(() => { onDone(""); });
                return;
            }

            if (null == onDone)
            {
                var response = api.SendReceive(new SyvaZoMessage(cmd, Shared.MessageType.InternalAACS, 2000));
                if (response.IsError)
                {
                    throw new Exception($"Failed {what} exclusive comms. access: {response.MsgReceived}");
                }
            }
            else
            {
                // Only one callback is held. A second asynchronous call made before the first
                // reply arrives replaces the callback that the first reply will invoke.
                _OnDone = onDone;
                api.Send(new SyvaZoMessage(GotReply, cmd, Shared.MessageType.InternalAACS, 2000));
            }
        }

        private void GotReply(object sender, AACommEventArgs e)
        {
            Task.Run(() => { _OnDone(e.IsError ? e.MsgReceived : ""); });
        }

        #endregion

        #region Private Members

        private Action<string> _OnDone;

        #endregion
    }
}
