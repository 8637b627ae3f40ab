/*
 * Runs one session with a local comm server through a SocketClient. OpenCommHandler sends an Open
 * frame and blocks on an AutoResetEvent until a reply or an error arrives. Only when the open
 * succeeds are later replies routed through RxHook to the caller's handler. SendMessage reformats
 * each message by channel and MessageType, and Send wraps it in the connection frame. Bulk sends
 * record per-command conversion errors in _BulkError or _BulkIgnoreErrors; these are cleared on
 * every send and merged into the reply by RxHook. Each close path detaches the socket handlers
 * under _LockClose, sends a last frame, closes the socket and sets ConnectionData to null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
	internal class CommHandler
	{
		public ConnectionData ConnectionData { get; private set; }
		/// <summary>
		/// Stays 0.0.0 until an Open reply carries a version string that Version.TryParse accepts.
		/// </summary>
		public Version AACommServerVersion { get; private set; } = new Version(0, 0, 0);

		private SocketClient _SocketClient;
		private Action<string> _MessageReceivedEvent;
		private readonly CAN_StringToByte _CanMessageConvert = new CAN_StringToByte();
		private readonly string[] _CanBulkSplitter = { ";" };
		private string _BulkError;
		/// <summary>
		/// Maps a bulk command's index to the error text that replaces the reply segment at the
		/// same index in RxHook.
		/// </summary>
		private readonly Dictionary<int, string> _BulkIgnoreErrors = new Dictionary<int, string>();
		/// <summary>
		/// Serializes the closers, so only one of them detaches the handlers, sends and closes a
		/// given socket.
		/// </summary>
		private readonly object _LockClose = new object();

		private static readonly Dictionary<MessageType, string> _SpecialPrefixes = new Dictionary<MessageType, string>
		{
			{ MessageType.Firmware, "@#FW:" },
			{ MessageType.UserProgram, "@#UP:" },
			{ MessageType.UserProgramBin, "@#BUP:" },
			{ MessageType.EthernetASCII, "@#EA:" },
			{ MessageType.SpecialBulk, "@#SBC:" },
			{ MessageType.SpecialBulkB, "@#SBCB:" },
			{ MessageType.BulkMessageCNC, "@#BMC:" },
			{ MessageType.BulkMessageCNCB, "@#BMCB:" },
		};

		/// <summary>
		/// Message types that SendMessage rejects with ERR 4004 unless the channel is Ethernet.
		/// </summary>
		private static readonly HashSet<MessageType> _EthernetOnly = new HashSet<MessageType>
		{
			MessageType.EthernetASCII,
			MessageType.BulkMessage,
			MessageType.BulkMessageIgnore,
			MessageType.SpecialBulk,
			MessageType.SpecialBulkB,
			MessageType.BulkMessageCNC,
			MessageType.BulkMessageCNCB,
		};

		public ConnectResult OpenCommHandler(ConnectionData connectionData, Action<string> messageReceivedEvent, Action<string> errorEvent)
		{
			// Cleared so that no earlier caller's handler stays registered if this open fails.
			_MessageReceivedEvent = null;
			var initResult = InitSocket(errorEvent);
			if (initResult != ConnectResult.Success)
			{
				return initResult;
			}

			ConnectionData = connectionData.Clone();
			AutoResetEvent reset = new AutoResetEvent(false);

			string openCommReply = "";
			// Temporary handlers: a reply or an error stores its text and releases the wait below.
			// Both are replaced on success or detached on close.
			_SocketClient.MessageReceivedEvent = message =>
			{
				openCommReply = message;
				reset.Set();
			};
			_SocketClient.ErrorEvent = message =>
			{
				openCommReply = message;
				reset.Set();
			};

			// Server-side open timeout: 10000 ms for Ethernet, 20000 ms for Simulator, 1000 ms for
			// other channels. The local wait adds 1000 ms, so it is 11000 ms for Ethernet.
			int timeout = connectionData.CommChannelType == ChannelType.Ethernet
				? 10000
				: connectionData.CommChannelType == ChannelType.Simulator
					? 20000
					: 1000;
			string openMsg = ConnectionData.Serialize() + "#@#"
				+ $"{CommCommons.SocketMessageType.Open}#@#"
				+ $"{timeout}#@#"
				+ "Open Communicator>\r";
			_SocketClient.Send(openMsg);
			if (!reset.WaitOne(timeout + 1000))
			{
				SendCloseAndCloseSocket();
				return ConnectResult.OpenChannelTimeout;
			}

			// For the reply OpenEnded 1.2.3>\r, startIndex is 10 and the length is 17 - 10 - 2 =
			// 5, which gives 1.2.3.
			if (openCommReply.StartsWith("OpenEnded"))
			{
				int startIndex = "OpenEnded".Length + 1; // Also jump over space
				string actualMessage = openCommReply.Substring(startIndex, openCommReply.Length - startIndex - ">\r".Length);
				AACommServerVersion = Version.TryParse(actualMessage, out var v) ? v : new Version(0, 0, 0);
				_MessageReceivedEvent = messageReceivedEvent;
				_SocketClient.MessageReceivedEvent = RxHook;
				_SocketClient.ErrorEvent = errorEvent;
				return ConnectResult.Success;
			}

			// Any other reply closes the session first. A FATAL reply whose text names a
			// ConnectResult member returns that member; anything else returns FailOpenCommHandler.
			SendCloseAndCloseSocket();
			if (openCommReply.StartsWith("!@#FATAL: "))
			{
				int startIndex = "!@#FATAL: ".Length;
				if (Enum.TryParse(openCommReply.Substring(startIndex, openCommReply.Length - startIndex - ">\r".Length), out ConnectResult res))
				{
					return res;
				}
			}

			return ConnectResult.FailOpenCommHandler;
		}

		public void SendCloseAndCloseSocket()
		{
			string closeMsg = ConnectionData.Serialize() + "#@#"
				+ $"{CommCommons.SocketMessageType.Close}#@#"
				+ $"{500}#@#"
				+ "Close Communicator>\r";
			SendMessageAndCloseSocket(closeMsg);
		}

		/// <summary>
		/// The handlers are nulled before sending, so neither the close reply nor the socket
		/// shutdown reaches a caller callback. Afterwards ConnectionData is null, so
		/// OpenCommHandler must run again before SendMessage.
		/// </summary>
		private void SendMessageAndCloseSocket(string msg)
		{
			lock (_LockClose)
			{
				if (_SocketClient != null)
				{
					_SocketClient.MessageReceivedEvent = null;
					_SocketClient.ErrorEvent = null;
					_SocketClient.CommunicatorClosedEvent = null;
					_SocketClient.Send(msg);
					_SocketClient.Close();
				}

				_SocketClient = null;
				ConnectionData = null;
			}
		}

		/// <summary>
		/// Replaces any open socket with a fresh one that has no closed handler. It then sends a
		/// ShutDown frame whose first field is the literal ShutDown instead of serialized
		/// connection data, and closes that socket. Nothing is sent if the new socket fails to
		/// initialize.
		/// </summary>
		public void SendShutDownAndCloseSocket(bool isForce)
		{
			_SocketClient?.Close();
			if (InitSocket(null) != ConnectResult.Success)
			{
				return;
			}

			string msg = "ShutDown#@#"
			    + $"{(isForce ? CommCommons.SocketMessageType.ForceShutdown : CommCommons.SocketMessageType.Shutdown)}#@#"
			    + $"{1000}#@#"
			    + "Close Communicator>\r";
			SendMessageAndCloseSocket(msg);
		}

		public void SendMessage(AACommMessage msgArgs, CommAPI api)
		{
			// Bulk error state covers only the latest send, because RxHook reads it when that
			// send's reply arrives.
			_BulkError = null;
			_BulkIgnoreErrors.Clear();

			if (ConnectionData.CommChannelType != ChannelType.Ethernet && _EthernetOnly.Contains(msgArgs.MessageType))
			{
				throw new ArgumentException("PC Suite: ERR 4004");
			}

			if (msgArgs.MessageType == MessageType.ResetRequest)
			{
				// The reset timeout is chosen by IsCiMaster and overrides the message's own
				// timeout.
				msgArgs.SetTimeoutMs(api.IdentityContainer.IsCiMaster ? 10002 : 10001);
			}

			int numOfAxes = api.IdentityContainer.NumberOfAxes;
			var messagesContainer = api.MessagesContainer;
			string finalMsg;
			// Branch order matters. InternalAACS wins on any channel. Serial and Simulator send
			// the raw text for all other types. The user-1 wrapping then applies before any
			// type-specific format.
			if (msgArgs.MessageType == MessageType.InternalAACS)
			{
				finalMsg = $"@#IA:{msgArgs.Message}\r";
			}
			else if (ConnectionData.CommChannelType == ChannelType.Serial || ConnectionData.CommChannelType == ChannelType.Simulator)
			{
				finalMsg = $"{msgArgs.Message}\r";
			}
			else if (ConnectionData.IsUser1)
			{
				finalMsg = msgArgs.IgnoreDebug13
					? msgArgs.Message
					: User1_13Wrapper.Wrap(msgArgs.Message, numOfAxes, messagesContainer);
			}
			else if (msgArgs.MessageType == MessageType.Regular
					|| msgArgs.MessageType == MessageType.ResetRequest
					|| msgArgs.MessageType == MessageType.EraseUserProg)
			{
				finalMsg = BuildCAN_Message(msgArgs.Message, numOfAxes, messagesContainer, false);
			}
			else if (_SpecialPrefixes.ContainsKey(msgArgs.MessageType))
			{
				// Every prefixed type needs a non-empty message, and EthernetASCII needs at least
				// two characters.
				if (string.IsNullOrEmpty(msgArgs.Message) || (msgArgs.MessageType == MessageType.EthernetASCII && msgArgs.Message.Length < 2))
				{
					throw new Exception("PC Suite: ERR 4000");
				}

				finalMsg = $"{_SpecialPrefixes[msgArgs.MessageType]}{msgArgs.Message}\r";
			}
			else if (msgArgs.MessageType == MessageType.Continuous)
			{
				finalMsg = "@#CT:" + BuildCAN_Message(msgArgs.Message, numOfAxes, messagesContainer, false);
			}
			else if (msgArgs.MessageType == MessageType.BulkMessage)
			{
				finalMsg = PrepareBulkPacket(msgArgs, "@#BM:", api);
			}
			else if (msgArgs.MessageType == MessageType.BulkMessageIgnore)
			{
				finalMsg = PrepareBulkPacket(msgArgs, "@#BMI:", api);
			}
			else
			{
				throw new Exception("PC Suite: ERR 4003)");
			}

			Send(finalMsg, msgArgs.TimeoutMs);
			// The user program cache is cleared right after the erase frame is sent, not when its
			// reply arrives.
			if (msgArgs.MessageType == MessageType.EraseUserProg)
			{
				api.UserProgAdapter.Clear();
			}
		}

		/// <summary>
		/// Splits the message on ';' (dropping empty entries), allows at most 100 commands, and
		/// joins the converted commands with ','. Commas inside a command become '=' so they do not
		/// clash with the field commas. When command i fails, a plain bulk rethrows if i is 0 and
		/// otherwise stops and keeps the error. An ignore bulk records the error under i and sends
		/// ADoNothing in its place, so A;B;C with B failing sends A, ADoNothing, C and stores {1:
		/// error}.
		/// </summary>
		private string PrepareBulkPacket(AACommMessage msgArgs, string prefix, CommAPI api)
		{
			var bulkCmds = msgArgs.Message.Split(_CanBulkSplitter, StringSplitOptions.RemoveEmptyEntries);
			if (bulkCmds.Length > 100)
			{
				throw new Exception("PC Suite: ERR 4001");
			}

			StringBuilder msgBuilder = new StringBuilder();
			bool isBulkRegular = prefix == "@#BM:";
			for (int i = 0; i < bulkCmds.Length; i++)
			{
				try
				{
					string curMsg = bulkCmds[i].Replace(',', '=');
					msgBuilder.Append(BuildCAN_Message(curMsg, api.IdentityContainer.NumberOfAxes, api.MessagesContainer, true));
				}
				catch (Exception e)
				{
					if (isBulkRegular)
					{
						if (i == 0)
						{
							throw;
						}

						_BulkError = e.Message;
						break;
					}

					_BulkIgnoreErrors.Add(i, e.Message);
					msgBuilder.Append(BuildCAN_Message("ADoNothing", api.IdentityContainer.NumberOfAxes, api.MessagesContainer, true));
				}

				msgBuilder.Append(',');
			}

			// The trailing comma is trimmed; an empty result means that no command was converted.
			string ret = msgBuilder.ToString().TrimEnd(',');
			if (string.IsNullOrEmpty(ret))
			{
				throw new Exception("PC Suite: ERR 4000");
			}

			return prefix + ret;
		}

		/// <summary>
		/// Produces message,raw,length, where raw is the first msgLen elements of rawMessage joined
		/// by '-'. For message X and raw elements a, b, c the result is X,a-b-c,3.
		/// </summary>
		private string BuildCAN_Message(string message, int numOfAxes, ControllerMessagesContainer messagesContainer, bool verifyBulk)
		{
			_CanMessageConvert.BuildCAN_Message(message, numOfAxes, messagesContainer, verifyBulk, false, out var rawMessage, out int msgLen);
			StringBuilder can_Message = new StringBuilder(message);
			can_Message.Append(',');
			for (int i = 0; i < msgLen; i++)
			{
				if (i > 0)
				{
					can_Message.Append('-');
				}

				can_Message.Append(rawMessage[i]);
			}

			can_Message.Append(',').Append(msgLen);
			return can_Message.ToString();
		}

		private ConnectResult InitSocket(Action<string> communicatorClosedEvent)
		{
			// Cleared first, so a failed initialization leaves no client behind.
			_SocketClient = null;
			var tmp = new SocketClient(communicatorClosedEvent);
			if (tmp.InitializeState != ConnectResult.Success)
			{
				return tmp.InitializeState;
			}

			_SocketClient = tmp;
			return ConnectResult.Success;
		}

		private void Send(string message, int timeoutMs)
		{
			// [Message] = [CommModule]
			//		+ Delimiter
			//		+ [Type] + Delimiter
			//		+ [CommTimeout] + Delimiter
			//		+ [Message] + MessageDelimiter
			_SocketClient.Send(ConnectionData.Serialize() + "#@#"
			                                              + $"{CommCommons.SocketMessageType.Message}#@#"
			                                              + $"{timeoutMs}#@#"
			                                              + message + ">\r");
		}

		private void RxHook(string rx)
		{
			// After a plain bulk stopped early, the saved error E is inserted before the final >\r
			// unless the reply already reports ERR, so ok>\r becomes ok>E>\r. For an ignore bulk
			// the reply is split on '>' and each recorded index is replaced, so r0>r1>r2>\r with
			// error E at index 1 becomes r0>E>r2>\r.
			if (!string.IsNullOrEmpty(_BulkError) && !rx.Contains("ERR"))
			{
				rx = rx.TrimEnd('\r') + _BulkError + ">\r";
			}
			else if (_BulkIgnoreErrors.Count > 0)
			{
				string[] splitRx = (rx.EndsWith(">\r") ? rx.Substring(0, rx.Length - 2) : rx.TrimEnd('\r')).Split('>');
				StringBuilder rebuildRx = new StringBuilder();
				for (int i = 0; i < splitRx.Length; i++)
				{
					rebuildRx.Append(_BulkIgnoreErrors.ContainsKey(i) ? _BulkIgnoreErrors[i] : splitRx[i]).Append('>');
				}

				rebuildRx.Append('\r');
				rx = rebuildRx.ToString();
			}

			_MessageReceivedEvent?.Invoke(rx);
		}
	}
}
