/*
 * Asks the communication server whether this client is the only one on the controller channel. The
 * sync query throws on an error or when other clients are connected. The async query stores its
 * result in IsSingle and Error and then runs the callback on a thread-pool task, so callers read
 * those properties inside the callback. State is reset before each query.
 */
using System;
using System.Threading.Tasks;

namespace SyvaZo.Services
{
    public class AACommVerifySingleClient
    {
        #region Public Properties

        public static Version MinSupportedAACSVersion { get; } = new Version(4, 14, 0);
        public bool IsSingle { get; private set; }
        public bool IsError => !string.IsNullOrEmpty(Error);
        public string Error { get; private set; }

        #endregion

        #region Public Methods

        public void SendQuerySync(CommAPI api)
        {
            ClearState();

            // Servers older than 4.14.0 are not asked, and the reset state reports single with no
            // error.
            if (api.AACommServerVersion < MinSupportedAACSVersion)
            {
                return;
            }

            var response = api.SendReceive(new SyvaZoMessage("IsSingleChannelUser", SyvaZo.Shared.MessageType.InternalAACS, 2000));
            SetState(response);

            if (IsError)
            {
                throw new Exception(Error);
            }
            // The error check comes first, so a failed query reports its error rather than the
            // other-users message.
            if (!IsSingle)
            {
                throw new Exception("Other AAComm user(s) are connected to the Controller.\nOperation is not possible.\nPlease disconnect/close other AAComm users and retry.");
            }
        }

        public void SendQueryAsync(CommAPI api, Action onDone)
        {
            _OnDone = onDone;

            ClearState();
            if (api.AACommServerVersion >= MinSupportedAACSVersion)
            {
                api.Send(new SyvaZoMessage(OnReply, "IsSingleChannelUser", SyvaZo.Shared.MessageType.InternalAACS, 2000));
            }
            else
            {
                Task.Run(_OnDone);
            }
        }

        #endregion

        #region Private Members

        private Action _OnDone;

        #endregion

        #region Private Helpers

        private void OnReply(object sender, AACommEventArgs e)
        {
            SetState(e);
            Task.Run(_OnDone);
        }

        /// <summary>
        /// Assumes a single client with no error until a reply says otherwise.
        /// </summary>
        private void ClearState()
        {
            IsSingle = true;
            Error = "";
        }

        private void SetState(AACommEventArgs e)
        {
            // Only the exact reply "True" counts as single. Anything else, including an error
            // reply, marks the client as not single.
            IsSingle = e.MsgReceived == bool.TrueString;
            Error = e.IsError
                ? $"Failed querying AACommServer channels state: {e.MsgReceived}"
                : "";
        }

        #endregion
    }
}
