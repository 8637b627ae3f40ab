/*
 * Asks the AAComm server whether this client is its only user of the controller. The check runs
 * either synchronously, throwing on failure, or asynchronously with a completion callback. Servers
 * older than 4.14.0 are not queried, and IsSingle then stays true.
 */
using SyvaZo.Shared;
using System;
using System.Threading.Tasks;
using SyvaZo.Services;

namespace SyvaZo.InternalServices
{
	internal class VerifySingleAACommClient
	{
		public static Version MinSupportedAACSVersion { get; } = new Version(4, 14, 0);

		private Action _OnDone;

		public bool IsSingle { get; private set; }
		public bool IsError => !string.IsNullOrEmpty(Error);
		public string Error { get; private set; }

		public void SendQuerySync(CommAPI api)
		{
			ClearState();
			if (api.AACommServerVersion < MinSupportedAACSVersion)
				return;
			// Waits up to 2000 for the reply, then throws if the reply is an error or another user
			// is connected.
			var eventArgs = api.SendReceive(new SyvaZoMessage("IsSingleChannelUser", MessageType.InternalAACS, 2000));
			SetState(eventArgs);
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
			{
				api.Send(new SyvaZoMessage(OnReply, "IsSingleChannelUser", MessageType.InternalAACS, 2000));
			}
			else
			{
				// Runs onDone on a new task in both paths; when a query is sent, it runs after
				// OnReply has stored the reply.
				new Task(_OnDone).Start();
			}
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
			// Sets single only when the reply text is exactly "True". Error stays empty unless the
			// reply is flagged as an error.
			IsSingle = e.MsgReceived == bool.TrueString;
			Error = e.IsError ? "Failed querying AACommServer channels state: " + e.MsgReceived : "";
		}
	}
}
