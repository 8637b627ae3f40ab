/*
 * Acts as the client for the local communication server. A factory creates a socket client, and
 * every request is sent as one text frame: serialized connection data, a socket message type, a
 * timeout and a body, joined by "#@#" and ended with "\r". OpenCommHandler sends an Open frame and
 * waits for the reply on a blocking event. Only after that does it route replies through RxHook to
 * the caller. SendMessage picks a prefix and encoding from the message type and channel, and may
 * append CAN bytes. For bulk sends it keeps per-command errors that RxHook later puts into the
 * reply. Closing clears the handlers under a lock and sets the socket and ConnectionData to null,
 * so sending is only valid between a successful open and a close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SyvaZo.Shared;
using SyvaZo.Services;

namespace SyvaZo.InternalServices
{
    internal class CommHandler : ICommHandler
    {
        /// <summary>
        /// These types are sent as prefix plus the raw text, with no CAN encoding. SendMessage
        /// checks this table only after the InternalAACS, OL/Simulator, CAN-regular and
        /// EthernetASCII branches have not matched.
        /// </summary>
        private static readonly Dictionary<MessageType, string> _SpecialPrefixes = new Dictionary<MessageType, string>
        {
            { MessageType.Firmware, "@#FW:" }, // Cynevex FW
            { MessageType.UserProgram, "@#UP:" }, // Cynevex User Pprogram
            { MessageType.UserProgramBin, "@#BUP:" }, // Cynevex User Pprogram Bin
            { MessageType.SpecialBulk, "@#SBC:" }, // Special Bulks CAN
            { MessageType.SpecialBulkB, "@#SBCB:" }, // Special Bulks CAN_B
            { MessageType.BulkMessageCNC, "@#BMC:" }, // Special Bulks CAN
            { MessageType.BulkMessageCNCB, "@#BMCB:" }, // Special Bulks CAN_B
        };

        /// <summary>
        /// SendMessage rejects these types with EthernetOnlyOp on any non-Ethernet channel. The
        /// check runs before any encoding or sending happens.
        /// </summary>
        private static readonly HashSet<MessageType> _EthernetOnly = new HashSet<MessageType>
        {
            MessageType.EthernetASCII,
            MessageType.BulkMessage,
            MessageType.BulkMessageIgnore,
            MessageType.SpecialBulk,
            MessageType.SpecialBulkB,
            MessageType.BulkMessageCNC,
            MessageType.BulkMessageCNCB
        };

        private ISocketClient _SocketClient;
        private Action<string> _MessageReceivedEvent;
        /// <summary>
        /// Holds the error text of the first failing command after the first one in a regular bulk.
        /// PrepareBulkPacket sets it, RxHook appends it to the reply, and every SendMessage call
        /// resets it.
        /// </summary>
        private string _BulkError;
        private readonly string[] _CanBulkSplitter = { ";" };
        /// <summary>
        /// Maps a bulk-ignore command index to its error text. RxHook uses it to swap the reply at
        /// that same index for the error.
        /// </summary>
        private readonly Dictionary<int, string> _BulkIgnoreErrors = new Dictionary<int, string>();
        private readonly object _LockClose = new object();
        /// <summary>
        /// Called on every InitSocket with the closed-event callback, so each open or shutdown gets
        /// a new client object.
        /// </summary>
        private readonly Func<Action<string>, ISocketClient> _SocketFactory;

        public ConnectionData ConnectionData { get; private set; }
        public Version AACommServerVersion { get; private set; } = new Version(0, 0, 0);
        public bool HasCustomSocketFactory { get; }

        public CommHandler()
            : this((Action<string> communicatorClosedEvent) => new SocketClient(communicatorClosedEvent))
        {
            // The chained constructor has already set this to true, so this line turns it back to
            // false for the default factory.
            HasCustomSocketFactory = false;
        }

        internal CommHandler(Func<Action<string>, ISocketClient> socketFactory)
        {
            _SocketFactory = socketFactory;
            HasCustomSocketFactory = true;
        }

        /// <summary>
        /// Returns Success only when the server's reply starts with "OpenEnded". After a timeout or
        /// any other reply, it sends a close frame and ConnectionData ends up null.
        /// </summary>
        public ConnectResult OpenCommHandler(ConnectionData connectionData, Action<string> messageReceivedEvent, Action<string> errorEvent)
        {
            // Cleared so that nothing reaches the caller's handler while the open handshake is
            // still running.
            _MessageReceivedEvent = null;

            // If initialization fails, _SocketClient stays null and the open frame is never sent.
            ConnectResult connectResult = InitSocket(errorEvent);
            if (connectResult != ConnectResult.Success)
                return connectResult; // the returned value is not related to CommSocket.Open, but to its initialization only (anyway rare...)

            // The clone is serialized into every later frame, so changes the caller makes to its
            // own object afterwards have no effect.
            ConnectionData = connectionData.Clone();
            AutoResetEvent whileOpening = new AutoResetEvent(false);
            string reply = "";
            // During the handshake a message reply and an error both land in reply and release the
            // wait. Whichever comes first is the one that gets parsed.
            _SocketClient.MessageReceivedEvent = (string message) =>
            {
                reply = message;
                whileOpening.Set();
            };
            _SocketClient.ErrorEvent = (string message) =>
            {
                reply = message;
                whileOpening.Set();
            };

            // unlike in all other cases, as long as we don't really have a communication channel with the controller,
            // we must use a large timeout since we currently don't access the FW. Specifically the default timeout 1s
            // is not enough when the controller is in boot mode. We usually have a large timeout of 10s waiting till
            // the controller about data is ready and this is the reason we take a large timeout here.
            // We currently use the same timeout for ethernet/rs232/keyboard, and we can consider changing it to 1s
            // just in communication modes which need it (i.e. may call OpenCommHandler when the controller is down,
            // mainly rs232/keyboard modes which are able to automatically identify the controller as in boot...)
            int timeout = connectionData.CommChannelType == ChannelType.Ethernet ? 10000 :
                (connectionData.CommChannelType == ChannelType.Simulator ? 20000 : 1000);
            // The same timeout travels in the frame so that the server applies it on its side.
            string payload = ConnectionData.Serialize() + "#@#" +
                String.Format("{0}{1}", CommCommons.SocketMessageType.Open, "#@#") +
                String.Format("{0}{1}", timeout, "#@#") +
                "Open Communicator>\r";
            _SocketClient.Send(payload);

            // The wait is one second longer than the server's timeout, so the server can report
            // its own failure first. For Ethernet that is 10000 + 1000 = 11000 ms.
            if (!whileOpening.WaitOne(timeout + 1000))
            {
                // the comm.handler didn't reseponded for 'open'
                SendCloseAndCloseSocket();
                return ConnectResult.OpenChannelTimeout;
            }

            if (reply.StartsWith("OpenEnded"))
            {
                // The reply is taken to be "OpenEnded", one separator character, the version, then
                // ">\r". For example, "OpenEnded:2.3.4>\r" gives "2.3.4".
                int startOfVer = "OpenEnded".Length + 1;
                string verStr = reply.Substring(startOfVer, reply.Length - startOfVer - ">\r".Length);
                // A version that cannot be parsed falls back to 0.0.0 and does not fail the open.
                AACommServerVersion = Version.TryParse(verStr, out Version ver) ? ver : new Version(0, 0, 0);

                // The caller's handler must be stored before RxHook is installed, because RxHook
                // forwards to that field.
                _MessageReceivedEvent = messageReceivedEvent;
                _SocketClient.MessageReceivedEvent = RxHook;
                _SocketClient.ErrorEvent = errorEvent;
                return ConnectResult.Success;
            }
            else
            {
                // The close runs before the fatal reply is parsed, and the returned code does not
                // depend on whether the close succeeds.
                SendCloseAndCloseSocket();
                if (reply.StartsWith("!@#FATAL: "))
                {
                    int startOfErrDescr = "!@#FATAL: ".Length;
                    string errDescr = reply.Substring(startOfErrDescr, reply.Length - startOfErrDescr - ">\r".Length);
                    // The text after "!@#FATAL: " must match a ConnectResult name. Any other text
                    // falls through to FailOpenCommHandler.
                    if (Enum.TryParse(errDescr, out ConnectResult connectResult1))
                        return connectResult1;
                }
            }
            return ConnectResult.FailOpenCommHandler;
        }

        /// <summary>
        /// Requires ConnectionData to be set, as it is once OpenCommHandler has cloned it, because
        /// it is serialized into the close frame.
        /// </summary>
        public void SendCloseAndCloseSocket()
        {
            string payload = ConnectionData.Serialize() + "#@#" +
                String.Format("{0}{1}", CommCommons.SocketMessageType.Close, "#@#") +
                String.Format("{0}{1}", 500, "#@#") + // close should be almost immediate except when a subscription to RecordUploader is still on. A quick timeout is enough
                "Close Communicator>\r";
            SendMessageAndCloseSocket(payload);
        }

        private void SendMessageAndCloseSocket(string msg)
        {
            // Handlers are detached before the close frame goes out, so no callback reaches the
            // caller during teardown. Under the lock, a second concurrent close finds
            // _SocketClient null and only clears the fields.
            lock (_LockClose)
            {
                if (_SocketClient != null)
                {
                    // stop rx on the socket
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
        /// Uses the literal "ShutDown" in place of serialized connection data, so it works without
        /// an open channel.
        /// </summary>
        public void SendShutDownAndCloseSocket(bool isForce)
        {
            // stop the current socket communication - in case of subscription to RecordUploader to prevent race conditioning with dataArrived event
            _SocketClient?.Close();

            // Replaces any previous client with a new one that has no closed-event callback. If
            // that fails, the method returns silently and sends nothing.
            ConnectResult connectResult = InitSocket(null);
            if (connectResult != ConnectResult.Success)
                return;

            string payload = "ShutDown" + "#@#" +
                String.Format("{0}{1}", isForce ? CommCommons.SocketMessageType.ShutDownForce : CommCommons.SocketMessageType.ShutDown, "#@#") +
                String.Format("{0}{1}", 1000, "#@#") +
                "Close Communicator>\r";
            SendMessageAndCloseSocket(payload);
        }

        /// <summary>
        /// Each call resets the bulk state first, so a reply to this message is never rewritten
        /// with errors from an earlier bulk.
        /// </summary>
        public void SendMessage(SyvaZoMessage msgArgs, CommAPI api)
        {
            _BulkError = null;
            _BulkIgnoreErrors.Clear();
            string outString = null;
            // Checked before any branch, so an Ethernet-only type fails here even on OL or
            // Simulator channels.
            if (ConnectionData.CommChannelType != ChannelType.Ethernet && _EthernetOnly.Contains(msgArgs.MessageType))
                throw new Exception(String.Format("{0} {1}", "PC Suite: ERR", (int)CommApiErrors.EthernetOnlyOp));

            if (msgArgs.MessageType == MessageType.ResetRequest)
            {
                // the user may try various irrelevant timeout values, which will result
                // either in 5% fail reset probability or disable the or-synchronization feature
                msgArgs.SetTimeoutMs(api.IdentityContainer.IsCiMaster ? 10002 : 10001);
            }

            // outMsg = an ASCII command string (with fields separated by commas), to be terminated with '>'
            //          for CAN data channel, it also includes a binary suffix (encoded with '-' as delimiter) of equivalent CAN messages, separated by a comma.
            //          This is what the AACS engine actually receives.
            // for OL channels, the AACS engine receives: new SyvaZoMessage(outString, SyvaZoMessage.MessageTypes requested, timeout, command);

            if (msgArgs.MessageType == MessageType.InternalAACS)
            {
                // Checked before the channel type, so internal messages always go raw with their
                // prefix, whatever the channel.
                outString = String.Format("{0}{1}{2}", "@#IA:", msgArgs.Message, '\r');
            }
            else if (ConnectionData.CommChannelType == ChannelType.RS_232 || ConnectionData.CommChannelType == ChannelType.Simulator)
            {
                // On RS_232 and Simulator every remaining type, including bulk and continuous, is sent
                // as raw text plus "\r" and never CAN-encoded.
                outString = String.Format("{0}{1}", msgArgs.Message, '\r');
            }
            else if (msgArgs.MessageType == MessageType.Regular || msgArgs.MessageType == MessageType.ResetRequest || msgArgs.MessageType == MessageType.EraseUserProg)
            {
                // Builds "text,bytes,length" without bulk verification. A parse error throws
                // before anything is sent.
                outString = BuildCAN_Message(msgArgs.Message, api, false);
            }
            else if (msgArgs.MessageType == MessageType.EthernetASCII)
            {
                // Rejects null, empty and one-character text. The emptiness check is already
                // implied by the length check.
                if (String.IsNullOrEmpty(msgArgs.Message) || msgArgs.Message.Length < 2)
                    throw new Exception(String.Format("{0} {1}", "PC Suite: ERR", (int)CommApiErrors.IllegalMsgToSend));

                outString = String.Format("{0}{1}{2}", "@#EA:", msgArgs.Message, '\r');
            }
            else if (_SpecialPrefixes.TryGetValue(msgArgs.MessageType, out string prefix))
            {
                if (String.IsNullOrEmpty(msgArgs.Message))
                    throw new Exception(String.Format("{0} {1}", "PC Suite: ERR", (int)CommApiErrors.IllegalMsgToSend));

                outString = String.Format("{0}{1}{2}", prefix, msgArgs.Message, '\r');
            }
            else if (msgArgs.MessageType == MessageType.Continuous)
            {
                // Uses the same encoding as a regular command, with "@#CT:" put in front of the
                // whole encoded string.
                outString = "@#CT:" + BuildCAN_Message(msgArgs.Message, api, false);
            }
            else if (msgArgs.MessageType == MessageType.BulkMessage)
            {
                outString = PrepareBulkPacket(msgArgs, "@#BM:", api);
            }
            else if (msgArgs.MessageType == MessageType.BulkMessageIgnore)
            {
                outString = PrepareBulkPacket(msgArgs, "@#BMI:", api);
            }
            else
                throw new Exception(String.Format("{0} {1}", "PC Suite: ERR", (int)CommApiErrors.IllegalMsgType));

            // For ResetRequest this uses the overridden timeout of 10002 or 10001 ms rather than
            // the caller's value.
            Send(outString, msgArgs.TimeoutMs);

            if (msgArgs.MessageType == MessageType.EraseUserProg)
            {
                // Runs as soon as Send returns, without waiting for the controller's reply in this
                // method.
                api.UserProgAdapter.Clear();
            }
        }


        /// <summary>
        /// Splits on ';' and drops empty entries, so "A1,5;;B2" becomes two commands. The encoded
        /// commands are joined by ',' behind the prefix. More than 100 commands are refused before
        /// any encoding.
        /// </summary>
        private string PrepareBulkPacket(SyvaZoMessage msgArgs, string prefix, CommAPI api)
        {
            string[] subMsgs = msgArgs.Message.Split(_CanBulkSplitter, StringSplitOptions.RemoveEmptyEntries);
            if (subMsgs.Length > 100)
                throw new Exception(String.Format("{0} {1}", "PC Suite: ERR", (int)CommApiErrors.MaxNumOfCanBulkExceeded));

            StringBuilder sb = new StringBuilder();
            bool isRegularBulk = prefix == "@#BM:";
            for (int i = 0; i < subMsgs.Length; i++)
            {
                try
                {
                    // For example, "A1,5" is encoded as "A1=5", giving "A1=5,b0-b1-...,n".
                    string msg = subMsgs[i].Replace(',', '='); // the controller doesn't accept ROMON=1 for bulk. It'll reject this one error and follow with ROMON[0]=1
                    sb.Append(BuildCAN_Message(msg, api, true));
                }
                catch (Exception e)
                {
                    // In a regular bulk, a failure in the first command fails the whole send. A
                    // later failure stops the loop, so only the commands before it are sent and
                    // the error waits for RxHook.
                    if (isRegularBulk)
                    {
                        if (i == 0)
                            throw; // identified error with the 1st message- just fail the Send function
                        _BulkError = e.Message;
                        break; // in Rx - cut the missing RxSignals and appended the err
                    }

                    // In CI-CAN, for an unidentified cmd - prepare empty string dummy instead and remember it
                    _BulkIgnoreErrors.Add(i, e.Message);
                    sb.Append(BuildCAN_Message("ADoNothing", api, true));
                }
                sb.Append(','); // ',' that seperates between bulk commands
            }

            // Removes the separator left after the last command. A message made only of ';'
            // characters ends up empty and is refused.
            string ret = sb.ToString().TrimEnd(',');
            if (String.IsNullOrEmpty(ret))
                throw new Exception(String.Format("{0} {1}", "PC Suite: ERR", (int)CommApiErrors.IllegalMsgToSend));

            return prefix + ret;
        }

        /// <summary>
        /// Returns the original text, a comma, the parsed bytes as decimal numbers joined by '-', a
        /// comma, and the byte count. For example, bytes 65, 1, 2 give "X,65-1-2,3", and zero bytes
        /// give "X,,0".
        /// </summary>
        private string BuildCAN_Message(string message, CommAPI api, bool verifyBulk)
        {
            CanMessageResult res = CanMessageParser.BuildMessageUU(message, api, verifyBulk, false);
            if (res.IsError)
                throw new Exception(String.Format("{0} {1}", "PC Suite: ERR", (int)res.Error));

            StringBuilder sb = new StringBuilder(message);
            sb.Append(',');
            for (int i = 0; i < res.Length; ++i)
            {
                if (i > 0)
                    sb.Append('-');
                sb.Append(res.Bytes[i]);
            }
            sb.Append(',').Append(res.Length);

            return sb.ToString();
        }

        private ConnectResult InitSocket(Action<string> communicatorClosedEvent)
        {
            // it's important the _SocketFactory is not disposable in case it fails and the old object is lost
            _SocketClient = null;
            var sc = _SocketFactory(communicatorClosedEvent);
            // A client that reports a failed state is not kept. Its state is returned as the
            // result.
            if (sc.InitializeState != ConnectResult.Success)
                return sc.InitializeState;

            _SocketClient = sc;
            return ConnectResult.Success;
        }

        /// <summary>
        /// Needs an open socket and ConnectionData. The body is wrapped between the common header
        /// and "&gt;\r".
        /// </summary>
        private void Send(string message, int timeoutMs)
        {
            string outString = ConnectionData.Serialize() + "#@#" +
                String.Format("{0}{1}", CommCommons.SocketMessageType.Message, "#@#") +
                String.Format("{0}{1}", timeoutMs, "#@#") +
                message + ">\r";

            _SocketClient.Send(outString);
        }

        private void RxHook(string rx)
        {
            // see Send for bulk - need to cut the unnecessary parts, or convert to real error (if k bulk cmd was signaled unidentified)
            if (!String.IsNullOrEmpty(_BulkError) && !rx.Contains("ERR"))
            {
                rx = rx.TrimEnd('\r') + _BulkError + ">\r";
            }
            else if (_BulkIgnoreErrors.Count > 0)
            {
                // For a bulk-ignore, the reply is split into one segment per '>'. Segment i is
                // replaced by the stored error when command i was a dummy, so for errors {1:"ERR
                // 5"} the second segment becomes "ERR 5".
                string[] rxs = (rx.EndsWith(">\r") ? rx.Substring(0, rx.Length - 2) : rx.TrimEnd('\r')).Split('>'); // eol is ">\r"
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < rxs.Length; i++)
                    sb.Append(_BulkIgnoreErrors.ContainsKey(i) ? _BulkIgnoreErrors[i] : rxs[i]).Append('>');

                sb.Append('\r');
                rx = sb.ToString();
            }
            // Before OpenCommHandler finishes, or after a close, the field is null and replies are
            // dropped.
            _MessageReceivedEvent?.Invoke(rx);
        }
    }
}
