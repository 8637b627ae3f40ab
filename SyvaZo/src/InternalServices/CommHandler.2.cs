/*
 * Runs one session with the local relay server. It opens a socket and performs the open handshake.
 * It turns each outgoing command into prefixed text carrying its encoded bytes, sends it, and
 * rewrites bulk replies before passing them on. OpenCommHandler must succeed first: it sets
 * ConnectionData, which every later frame serializes, and installs RxHook as the receive handler.
 * SendMessage leaves per-send bulk error state that RxHook applies to the replies that follow. The
 * close and shutdown paths detach all handlers, send a final frame and drop the socket and
 * ConnectionData under a lock.
 */
using SyvaZo.Services;
using SyvaZo.Shared;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SyvaZo.InternalServices
{
    internal class CommHandler
    {
        /// <summary>
        /// Null until a socket is initialized, and null again after any close.
        /// </summary>
        private SocketClient _SocketClient;

        /// <summary>
        /// Stays 0.0.0 until an open reply carries a parsable version.
        /// </summary>
        public System.Version SyvaZoServerVersion { get; private set; } = new(0, 0, 0);

        private readonly CAN_StringToByte _CanMessageConvert = new();
        private readonly string[] _CanBulkSplitter = new[] { ";" };

        /// <summary>
        /// Holds errors of skipped commands in an ignore-mode bulk, keyed by command position;
        /// RxHook substitutes them for that position's answer.
        /// </summary>
        private readonly Dictionary<int, string> _BulkIgnoreErrors = [];
        private Action<string> _MessageReceivedEvent;
        /// <summary>
        /// Holds the first error of a strict bulk; RxHook appends it to replies that contain no ERR
        /// of their own.
        /// </summary>
        private string _BulkError;
        private readonly object _LockClose = new();

        /// <summary>
        /// These types are sent as raw text behind a fixed prefix, without CAN encoding.
        /// </summary>
        private static readonly Dictionary<MessageType, String> _SpecialPrefixes = new()
        {
            { MessageType.Firmware, CommCommons.FirmwarePrefix },
            { MessageType.UserProgram, CommCommons.UserProgramPrefix },
            { MessageType.UserProgramBin, CommCommons.UserProgramBinPrefix },
            { MessageType.SpecialBulk, CommCommons.SpecialBulkPrefix },
            { MessageType.SpecialBulkB, CommCommons.SpecialBulkBPrefix },
            { MessageType.BulkMessageCNC, CommCommons.BulkCNCPrefix },
            { MessageType.BulkMessageCNCB, CommCommons.BulkCNCBPrefix }
        };

        /// <summary>
        /// These types are refused unless the channel is Ethernet.
        /// </summary>
        private static readonly HashSet<MessageType> _EthernetOnly = new()
        {
            MessageType.EthernetASCII,
            MessageType.BulkMessage,
            MessageType.BulkMessageIgnore,
            MessageType.SpecialBulk,
            MessageType.SpecialBulkB,
            MessageType.BulkMessageCNC,
            MessageType.BulkMessageCNCB
        };

        public ConnectionData ConnectionData { get; private set; }

        public ConnectResult OpenCommHandler(ConnectionData connectionData, Action<string> messageReceivedEvent, Action<string> errorEvent)
        {
            // Cleared so replies arriving during the handshake are not forwarded to the caller.
            _MessageReceivedEvent = null;
            // errorEvent also becomes the socket's communicator-closed handler.
            var connRes = InitSocket(errorEvent);
            if (connRes != ConnectResult.Success)
                return connRes;

            ConnectionData = connectionData.Clone();

            var autoEvent = new AutoResetEvent(false);

            string rx = "";

            // Temporary handlers store the first reply or error in rx and release the wait below;
            // both kinds of text are judged by the same checks.
            _SocketClient.MessageReceivedEvent = message =>
            {
                rx = message;
                autoEvent.Set();
            };

            _SocketClient.ErrorEvent = message =>
            {
                rx = message;
                autoEvent.Set();
            };

            // The relay is given 10 s for Ethernet, 20 s for the simulator and 1 s for other
            // channels.
            var timeoutMs = (connectionData.CommChannelType == ChannelType.Ethernet) ? 10000 : (connectionData.CommChannelType == ChannelType.Simulator) ? 20000 : 1000;

            var msgStr = $"{ConnectionData.Serialize()}{CommCommons.CommMsgSprtr}" +
                         $"{CommCommons.SocketMessageType.Open}{CommCommons.CommMsgSprtr}" +
                         $"{timeoutMs}{CommCommons.CommMsgSprtr}" +
                         "Open Communicator" + CommCommons.ReplyEnd;

            _SocketClient.Send(msgStr);

            // Waits one second longer than the relay's own timeout, so a timeout reply from the
            // relay can still arrive.
            if (!autoEvent.WaitOne(timeoutMs + 1000))
            {
                SendCloseAndCloseSocket();
                return ConnectResult.OpenChannelTimeout;
            }

            // The character after "OpenEnded" and the trailing ">\r" are cut off:
            // "OpenEnded:1.2.3>\r" yields "1.2.3", and unparsable text yields 0.0.0.
            if (rx.StartsWith(CommCommons.OpenEndedStr))
            {
                var oeLen = CommCommons.OpenEndedStr.Length + 1;
                var c = rx[oeLen..^(CommCommons.ReplyEnd.Length)];
                SyvaZoServerVersion = System.Version.TryParse(c, out var v) ? v : new(0, 0, 0);

                // Only now are replies routed through RxHook and errors to the caller.
                _MessageReceivedEvent = messageReceivedEvent;
                _SocketClient.MessageReceivedEvent = RxHook;
                _SocketClient.ErrorEvent = errorEvent;
                return ConnectResult.Success;
            }

            // Any reply other than OpenEnded ends the session before it is interpreted.
            SendCloseAndCloseSocket();

            // "!@#FATAL: Name>\r" maps to ConnectResult.Name when such a member exists; otherwise
            // the generic failure is returned.
            if (rx.StartsWith(CommCommons.CommFatalErr))
            {
                var fatalLen = CommCommons.CommFatalErr.Length;
                var x = rx[fatalLen..^(CommCommons.ReplyEnd.Length)];
                if (Enum.TryParse<ConnectResult>(x, out var fatal))
                    return fatal;
            }

            return ConnectResult.FailOpenCommHandler;
        }

        /// <summary>
        /// Requires ConnectionData, which it serializes; afterwards both the socket and
        /// ConnectionData are null.
        /// </summary>
        public void SendCloseAndCloseSocket()
        {
            var msgStr = $"{ConnectionData.Serialize()}{CommCommons.CommMsgSprtr}" +
                                   $"{CommCommons.SocketMessageType.Close}{CommCommons.CommMsgSprtr}" +
                                   $"{500}{CommCommons.CommMsgSprtr}" +
                                   "Close Communicator" + CommCommons.ReplyEnd;

            SendMessageAndCloseSocket(msgStr);
        }

        private void SendMessageAndCloseSocket(string msg)
        {
            // The lock keeps concurrent closes from interleaving the detach, send and close steps.
            lock (_LockClose)
            {
                if (_SocketClient != null)
                {
                    // Handlers are detached before the final send, so its reply and the closing
                    // event never reach callers.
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
        /// Replaces any current socket with a fresh one that has no closed handler, sends the
        /// shutdown frame on it and closes it; if the socket cannot be created, nothing is sent.
        /// </summary>
        public void SendShutDownAndCloseSocket(bool isForce)
        {
            _SocketClient?.Close();

            if (InitSocket(null) != ConnectResult.Success)
                return;

            // The first field holds the literal "ShutDown" instead of connection data, so no open
            // session is needed.
            var msgStr = $"ShutDown{CommCommons.CommMsgSprtr}" +
                         $"{(isForce ? CommCommons.SocketMessageType.ShutDownForce : CommCommons.SocketMessageType.ShutDown)}{CommCommons.CommMsgSprtr}" +
                         $"{1000}{CommCommons.CommMsgSprtr}" +
                         "Close Communicator" + CommCommons.ReplyEnd;

            SendMessageAndCloseSocket(msgStr);
        }

        public void SendMessage(SyvaZoMessage msgArgs, CommAPI api)
        {
            // Bulk error state belongs to the latest send only and is cleared here before anything
            // else happens.
            _BulkError = null;
            _BulkIgnoreErrors.Clear();

            if (ConnectionData.CommChannelType != ChannelType.Ethernet && _EthernetOnly.Contains(msgArgs.MessageType))
                throw new Exception("PC Suite: " + CommCommons.ErrPrefix + " " + CommCommons.MESSAGE_ETHERNET_ONLY);

            // ResetRequest gets a fixed timeout that differs by IsCiMaster.
            if (msgArgs.MessageType == MessageType.ResetRequest)
                msgArgs.SetTimeoutMs(api.IdentityContainer.IsCiMaster ? 10002 : 10001);

            string message;

            // InternalAACS is checked first and is prefixed on every channel; after that, RS-232
            // and simulator channels send the plain text.
            if (msgArgs.MessageType == MessageType.InternalAACS)
            {
                message = CommCommons.InternalPrefix + msgArgs.Message + CommCommons.CR_Char;
            }
            else if (ConnectionData.CommChannelType is ChannelType.RS_232 or ChannelType.Simulator)
            {
                message = msgArgs.Message + CommCommons.CR_Char;
            }
            else if (msgArgs.MessageType is MessageType.Normal or MessageType.ResetRequest or MessageType.EraseUserProg)
            {
                message = BuildCAN_Message(msgArgs.Message, api, false);
            }
            else if (msgArgs.MessageType == MessageType.EthernetASCII)
            {
                // The message must have at least two characters.
                if (string.IsNullOrEmpty(msgArgs.Message) || msgArgs.Message.Length < 2)
                    throw new Exception("PC Suite: " + CommCommons.ErrPrefix + " " + CommCommons.EMPTY_MESSAGE);

                message = CommCommons.ASCIIPrefix + msgArgs.Message + CommCommons.CR_Char;
            }
            else if (_SpecialPrefixes.TryGetValue(msgArgs.MessageType, out var prefix))
            {
                if (string.IsNullOrEmpty(msgArgs.Message))
                    throw new Exception("PC Suite: " + CommCommons.ErrPrefix + " " + CommCommons.EMPTY_MESSAGE);

                message = prefix + msgArgs.Message + CommCommons.CR_Char;
            }
            else if (msgArgs.MessageType == MessageType.Continuous)
            {
                message = CommCommons.ContPrefix + BuildCAN_Message(msgArgs.Message, api, false);
            }
            else if (msgArgs.MessageType == MessageType.BulkMessage)
            {
                message = PrepareBulkPacket(msgArgs, CommCommons.BulkPrefix, api);
            }
            else if (msgArgs.MessageType == MessageType.BulkMessageIgnore)
            {
                message = PrepareBulkPacket(msgArgs, CommCommons.BulkIgnorePrefix, api);
            }
            else
            {
                // Any type not handled above, for example an unmatched new MessageType, is refused
                // here.
                throw new Exception("PC Suite: " + CommCommons.ErrPrefix + " " + CommCommons.INVALID_MESSAGE_TYPE + ")");
            }

            // Only sends; the reply arrives later through RxHook.
            Send(message, msgArgs.TimeoutMs);

            // The adapter is cleared right after sending, without waiting for the controller's
            // reply.
            if (msgArgs.MessageType == MessageType.EraseUserProg)
                api.UserProgAdapter.Clear();
        }

        /// <summary>
        /// Encodes up to 100 ';'-separated commands into one prefixed, comma-joined packet.
        /// BulkPrefix stops at the first failing command, while BulkIgnorePrefix substitutes a
        /// placeholder for each failing command and keeps going.
        /// </summary>
        private string PrepareBulkPacket(SyvaZoMessage msgArgs, string prefix, CommAPI api)
        {
            // Empty pieces are dropped, so "A;;B" counts as two commands.
            var messages = msgArgs.Message.Split(_CanBulkSplitter, StringSplitOptions.RemoveEmptyEntries);

            if (messages.Length > 100)
                throw new Exception("PC Suite: " + CommCommons.ErrPrefix + " " + CommCommons.BULK_MESSAGE_TOO_LONG);

            var sb = new StringBuilder();

            // Only strict bulk checks NotAllowedInBulk and stops on an error.
            bool verifyBulk = prefix == CommCommons.BulkPrefix;

            for (int i = 0; i < messages.Length; i++)
            {
                try
                {
                    // A comma inside a command means assignment, so "XSP,100" is encoded as
                    // "XSP=100".
                    var msg = messages[i].Replace(',', '=');
                    sb.Append(BuildCAN_Message(msg, api, true));
                }
                catch (Exception ex)
                {
                    if (verifyBulk)
                    {
                        // An error in the first command fails the whole send.
                        if (i == 0)
                            throw;

                        // A later error ends the packet, so only the commands before it are sent
                        // and the error text is reported through RxHook.
                        _BulkError = ex.Message;
                        break;
                    }
                    // The placeholder keeps positions in the reply aligned with the original
                    // command positions.
                    _BulkIgnoreErrors.Add(i, ex.Message);
                    sb.Append(BuildCAN_Message("ADoNothing", api, true));
                }

                sb.Append(',');
            }

            // "XSP=100;YSP=200" becomes "XSP=100,<bytes>,<len>,YSP=200,<bytes>,<len>" behind the
            // prefix.
            var msgStr = sb.ToString().TrimEnd(',');

            // Reached, for example, when the message is ";;".
            if (string.IsNullOrEmpty(msgStr))
                throw new Exception("PC Suite: " + CommCommons.ErrPrefix + " " + CommCommons.EMPTY_MESSAGE);

            return prefix + msgStr;
        }

        /// <summary>
        /// Returns the original text, the bytes and their count, separated by commas; zero indexes
        /// are never allowed here.
        /// </summary>
        private string BuildCAN_Message(string message, CommAPI api, bool verifyBulk)
        {
            _CanMessageConvert.BuildCAN_MessageUU(message, api, verifyBulk, false, out var canMessageBytes, out var msgLen);

            var sb = new StringBuilder(message);

            sb.Append(',');

            // Only msgLen bytes are written, in decimal and joined by '-', so the bytes 04 05 00
            // 03 become "4-5-0-3".
            for (int i = 0; i < msgLen; i++)
            {
                if (i > 0)
                    sb.Append('-');

                sb.Append(canMessageBytes[i]);
            }

            sb.Append(',').Append(msgLen);

            return sb.ToString();
        }

        /// <summary>
        /// _SocketClient is cleared first, so a failed initialization leaves it null and returns
        /// the client's own state.
        /// </summary>
        private ConnectResult InitSocket(Action<string> communicatorClosedEvent)
        {
            _SocketClient = null;
            var cl = new SocketClient(communicatorClosedEvent);

            if (cl.InitializeState != ConnectResult.Success)
                return cl.InitializeState;

            _SocketClient = cl;
            return ConnectResult.Success;
        }

        /// <summary>
        /// The frame carries serialized connection data, the Message type, the timeout and the
        /// payload, ended by "&gt;\r".
        /// </summary>
        private void Send(string message, int timeoutMs)
        {
            var sendMsg = $"{ConnectionData.Serialize()}{CommCommons.CommMsgSprtr}" +
                          $"{CommCommons.SocketMessageType.Message}{CommCommons.CommMsgSprtr}" +
                          $"{timeoutMs}{CommCommons.CommMsgSprtr}" +
                          $"{message}{CommCommons.ReplyEnd}";

            _SocketClient.Send(sendMsg);
        }

        /// <summary>
        /// Rewrites every reply until the next SendMessage clears the bulk state, then forwards the
        /// result to the caller.
        /// </summary>
        private void RxHook(string rx)
        {
            // With bulk error "E", the reply "OK>OK>\r" becomes "OK>OK>E>\r"; replies already
            // containing ERR pass through unchanged.
            if (!string.IsNullOrEmpty(_BulkError) && !rx.Contains(CommCommons.ErrPrefix))
            {
                rx = rx.TrimEnd(CommCommons.CR_Char) + _BulkError + CommCommons.ReplyEnd;
            }
            else if (_BulkIgnoreErrors.Count > 0)
            {
                // The reply is split on '>', and each answer whose position has a recorded error
                // is replaced by that error text.
                var t = rx.TrimEnd(CommCommons.CR_Char).TrimEnd(CommCommons.RS232ReplyEndChar).Split(CommCommons.RS232ReplyEndChar);

                var sb = new StringBuilder();

                for (int i = 0; i < t.Length; i++)
                {
                    sb.Append(_BulkIgnoreErrors.TryGetValue(i, out var v) ? v : t[i]).Append(CommCommons.RS232ReplyEndChar);
                }
                sb.Append(CommCommons.CR_Char);

                rx = sb.ToString();

            }

            _MessageReceivedEvent?.Invoke(rx);
        }
    }
}
