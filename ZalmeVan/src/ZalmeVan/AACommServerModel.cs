/*
 * Runs a TCP server on the loopback address that accepts clients, turns each received packet into
 * a SocketMessageData and routes it by ChannelKey to one ChannelHandler per hardware channel.
 * Accept and receive callbacks run under _ClientsSyncObj. A client's next receive is started only
 * after its previous message has been processed. Replies from a channel come back through
 * OnMessageFromHardware and are written to the client's socket. Internal errors go out in the same
 * CommFatalErr format and drop the client from its channel. _CommToChannel and
 * _UserIdToOpenMsgData track open channels and the client that opened each membership, and the
 * events report logs, joins, leaves and kill requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ZalmeVan.Comms;
using ZalmeVan.Properties;
using SyvaZo.Services;
using SyvaZo.Shared;
using static ZalmeVan.CommCommons;
using SocketMessageType = SyvaZo.InternalServices.CommCommons.SocketMessageType;

namespace ZalmeVan
{
    public sealed class AACommServerModel
    {
        public event Action OnMsgReceived;
        public event Action<LogEntry> OnLog;
        public event Action<DebugLogEntry> OnLogDebug;
        public event Action<SocketMessageData, bool> OnClientAdded;
        public event Action<SocketMessageData, int> OnClientRemoved;
        public event Action OnKillRequest;
        public bool IsActivateLog { get; set; }

        /// <summary>
        /// Installs an AssemblyResolve handler that answers only for the embedded assembly held in
        /// Resources. It writes the resource bytes to the temp folder and loads the assembly from
        /// there. For any other name, or if writing or loading fails, it returns null and the
        /// runtime's normal resolve failure follows.
        /// </summary>
        static AACommServerModel()
        {
            //Dynamically-Link to Native Code: Needed for standalone Exe execution with embedded canlibCLSNET.Dll
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
                var resourceName = args.Name.Substring(0, args.Name.IndexOf(',')) + ".dll";

                if (!resourceName.Contains("canlibCLSNET.dll"))
                    return null;

                try
                {
                    var dllPath = Path.GetTempPath() + "canlibCLSNET.dll";
                    using (BinaryWriter writer = new BinaryWriter(File.Open(dllPath, FileMode.Create)))    //Will overwrite! to avoid multi usage issue.
                        writer.Write(Resources.canlibCLSNET);

                    // Assembly.LoadFile loads from exactly this path, the copy just written.
                    return Assembly.LoadFile(dllPath);
                }
                catch (Exception)
                {
                    return null;
                }
            };
        }

        public bool AllowSim { get; set; }
        public string SimParamsFile { get; set; }

        /// <summary>
        /// One ChannelHandler per ChannelKey. An entry is added only after the channel's Open
        /// succeeds. It is removed when its last user closes or when the channel reports a fatal
        /// error.
        /// </summary>
        readonly Dictionary<string, ChannelHandler> _CommToChannel = new Dictionary<string, ChannelHandler>();
        /// <summary>
        /// Maps a client's UserId to the Open message that joined it to a channel. CloseConnection
        /// checks this entry so a client can only leave the channel it actually joined.
        /// </summary>
        readonly Dictionary<int, SocketMessageData> _UserIdToOpenMsgData = new Dictionary<int, SocketMessageData>();

        /// <summary>
        /// Serialises the accept and receive callbacks, which arrive on thread-pool threads, so the
        /// two dictionaries are changed by one such callback at a time.
        /// </summary>
        readonly object _ClientsSyncObj = new object();

        /// <summary>
        /// Binds only to the loopback address, on the port from GetOS_SpecificSocketPort, with a
        /// backlog of 10 pending connections. Bind throws if the port is already taken, so a second
        /// instance fails here. The listener itself is the async state, so the callback can keep
        /// accepting. Debug output from GlobalLogger is routed to this instance's OnLogDebug.
        /// </summary>
        public AACommServerModel()
        {
            var listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenSocket.Bind(new IPEndPoint(IPAddress.Loopback, SyvaZo.InternalServices.CommCommons.GetOS_SpecificSocketPort()));
            listenSocket.Listen(10);
            listenSocket.BeginAccept(OnAACommConnectRequest, listenSocket);

            GlobalLogger.GlobalDebugLog = LogDebug;
        }

        private void OnAACommConnectRequest(IAsyncResult ar)
        {
            lock (_ClientsSyncObj)
            {
                var listener = ar.AsyncState as Socket;
                try
                {
                    if (listener == null)
                        throw new Exception("Invalid Listener AsyncState!");

                    var client = new ClientSocketWrapper(listener.EndAccept(ar)); //Serialize so that multi clients won't end up in deadlock
                    client.SetReceiveCallback(OnAACommRequest);
                    // The accept is re-armed only after the new client has its receive callback
                    // set, so the listener keeps taking new clients one at a time.
                    listener.BeginAccept(OnAACommConnectRequest, listener);
                }
                catch (Exception ex)
                {
                    LogDebug("OnAACommConnectRequest()", ex.Message);
                }
            }
        }

        private void OnAACommRequest(IAsyncResult ar)
        {
            lock (_ClientsSyncObj)
            {
                ClientSocketWrapper socket = ar.AsyncState as ClientSocketWrapper;

                if (socket == null)
                {
                    LogDebug("OnAACommRequest()", "Invalid Socket AsyncState!");
                    return;
                }

                try
                {
                    var data = socket.GetRecievedData(ar);
                    // A zero-byte receive means the peer shut the connection down gracefully.
                    // Throwing sends it through the same cleanup as a socket error.
                    if (data.Length == 0)
                        throw new Exception("Zero length data: socket received a 'close' command");

                    ProcessAACommRequest(new SocketMessageData(data.GetString(), socket)); //Deserialize to remove identify the sent command
                }
                catch (Exception ex)
                {
                    LogDebug("OnAACommRequest()", ex.Message);

                    // A client that had opened a channel is removed from it, which also closes its
                    // socket. A client that never joined a channel only has its socket closed.
                    if (_UserIdToOpenMsgData.ContainsKey(socket.UserId))
                    {
                        CloseConnection(_UserIdToOpenMsgData[socket.UserId]);
                        // All returns true on an empty dictionary. So when this client was the
                        // last user of the last channel, and that entry has been removed, the kill
                        // request fires.
                        if (_CommToChannel.All(d => d.Value.NumOfUsers == 0))
                            OnKillRequest?.Invoke(); //Kill current client that sent Sudden ShutDown (ex: Crash) AND No More Clients
                    }
                    else
                    {
                        LogDebug("OnAACommRequest()", $"UserID #{socket.UserId} NOT FOUND");
                        socket.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches one parsed client message by type. ShutDown messages carry no Data or
        /// ChannelKey, so their branches use neither. Every branch, including error replies, ends
        /// by re-arming the client's receive at the bottom.
        /// </summary>
        private void ProcessAACommRequest(SocketMessageData msgData)
        {
            switch (msgData.MessageType)
            {
                case SocketMessageType.ShutDownForce:
                    OnKillRequest?.Invoke(); //Kill ALL Clients
                    break;
                case SocketMessageType.ShutDown:
                    // With no channels open at all, All is true and the shutdown is honoured.
                    if (_CommToChannel.All(d => d.Value.NumOfUsers == 0))
                        OnKillRequest?.Invoke(); //Kill current client that sent ShutDown AND No More Clients
                    else
                        LogDebug("ProcessAACommRequest()", $"{msgData.MessageType} request received: Ignored due to active clients");
                    break;
                case SocketMessageType.Open:
                    LogSentMessageHandler(msgData);

                    if (msgData.Data.CommChannelType == ChannelType.Simulator && !AllowSim)
                        OnInternalError(msgData, "SimNotEnabled"); //The client reads the text as a ConnectResult name
                    else if (_CommToChannel.ContainsKey(msgData.ChannelKey))
                    {
                        if (msgData.Data.CommChannelType == ChannelType.Simulator)
                            OnInternalError(msgData, "Only ONE simulation channel is supported");
                        else
                        {
                            _CommToChannel[msgData.ChannelKey].Open(msgData, SimParamsFile);
                            AddClient(msgData, false);
                        }
                    }
                    else
                    {
                        // The channel is stored only after Open succeeds. A failed open leaves no
                        // entry, and the CloseConnection inside OnInternalError then returns at
                        // once.
                        var channel = new ChannelHandler(msgData.ChannelKey, LogSentMessageHandler, OnMessageFromHardware);

                        try
                        {
                            channel.Open(msgData, SimParamsFile);
                            _CommToChannel.Add(msgData.ChannelKey, channel);
                            AddClient(msgData, true);
                        }
                        catch (Exception ex)
                        {
                            OnInternalError(msgData, $"Failed opening HW channel {msgData.Data.GetChannelTypeStr()}: {ex.Message}");
                        }
                    }

                    break;
                // Requests go only to a channel that is already open. Otherwise the client gets a
                // fatal error reply.
                case SocketMessageType.Message:
                    if (!_CommToChannel.ContainsKey(msgData.ChannelKey))
                        OnInternalError(msgData, $"HW channel {msgData.Data.GetChannelTypeStr()} is not open. Make sure to connect before sending");
                    else
                    {
                        if (msgData.Data.CommChannelType == ChannelType.User1UDP) //This is a particular UDP command (made to match RS232 prefix).
                        {
                            // For User1UDP the UserProgramBinStr prefix is stripped, so
                            // "@#BUP:abc" is sent as "abc". Other channel types receive the
                            // request unchanged.
                            if (msgData.Request.StartsWith(UserProgramBinStr))
                                msgData.Request = msgData.Request.Remove(0, UserProgramBinStr.Length);
                        }

                        _CommToChannel[msgData.ChannelKey].Send(msgData);
                    }
                    break;
                case SocketMessageType.Close:
                    // A Close for a channel that is not open is ignored, and the client's socket
                    // stays open.
                    if (_CommToChannel.ContainsKey(msgData.ChannelKey))
                        CloseConnection(msgData);
                    break;
                default:
                    OnInternalError(msgData, $"Unexpected message type: {msgData.MessageType}");
                    break;
            }

            // Waits for this client's next message. If the socket was closed above, BeginReceive
            // fails and SetReceiveCallback swallows the exception.
            msgData.Client.SetReceiveCallback(OnAACommRequest);
        }

        /// <summary>
        /// Called by ChannelHandler with Reply already set, for open confirmations, hardware
        /// replies and fatal errors. It logs and forwards the reply to the client. On a fatal reply
        /// the handler has already closed its communicator, and it calls this once for each
        /// affected client. Each call removes the channel key, which does nothing after the first,
        /// and removes that client with zero users.
        /// </summary>
        private void OnMessageFromHardware(SocketMessageData msgData)
        {
            if (IsActivateLog)
            {
                var replyStr = msgData.Reply.TrimEnd(CR_Char);
                OnLog?.Invoke(new LogEntry(false, replyStr, msgData.Data.GetChannelTypeStr(), $"{msgData.Data.Name} (ID={msgData.UserId})", msgData.TimeoutMs));
            }

            OnMsgReceived?.Invoke();

            // GetBytes turns each char into one byte, so the reply goes out byte for byte as the
            // channel produced it.
            var bytes = msgData.Reply.GetBytes();
            if (bytes.Length == 0)
            {
                var err = "Length == 0 message received from HW " + msgData.Data.GetChannelTypeStr();
                LogDebug("OnMessageFromHardware()", err);
            }

            msgData.Client.Send(bytes);

            if (msgData.Reply.StartsWith(CommFatalErr))
            {
                LogDebug("OnMessageFromHardware()", msgData.Reply.TrimEnd(CR_Char) + "; Removing Channel Key # " + msgData.ChannelKey);
                _CommToChannel.Remove(msgData.ChannelKey); //Was closed by HW itself/error
                RemoveClient(msgData, 0);
            }
        }

        /// <summary>
        /// Builds the reply in the same CommFatalErr format that ChannelHandler uses, so the client
        /// handles server-side and hardware errors alike.
        /// </summary>
        private void OnInternalError(SocketMessageData msgData, string err)
        {
            msgData.Reply = CommFatalErr + err + ReplyEnd;
            LogInternalError(msgData, err);

            var bytes = msgData.Reply.GetBytes();
            msgData.Client.Send(bytes);

            // For a refused Open the client never joined the channel, so this returns at once and
            // the client socket stays open.
            CloseConnection(msgData);
        }

        private void CloseConnection(SocketMessageData msgData)
        {
            // This also guards against a double close, for example a Close request followed by a
            // dropped socket, and leaves the channel to its users when this client never joined it.
            if (!_CommToChannel.ContainsKey(msgData.ChannelKey) || !_UserIdToOpenMsgData.TryGetValue(msgData.UserId, out var openMsg) || openMsg.ChannelKey != msgData.ChannelKey)
                return;
            
            // channel.Close lowers the user count and shuts the communicator at zero. The map
            // entry is removed only when no users remain, and RemoveClient receives the remaining
            // count. For example, a channel with 2 users reports 1.
            var channel = _CommToChannel[msgData.ChannelKey];
            channel.Close(msgData.UserId);
            if (channel.NumOfUsers == 0)
                _CommToChannel.Remove(msgData.ChannelKey);

            RemoveClient(msgData, channel.NumOfUsers);
            msgData.Client.Close();
        }

        private void LogInternalError(SocketMessageData msgData, string err)
        {
            LogDebug("LogInternalError()", $"{err}, From: {msgData.Data.GetChannelTypeStr()}, To: {msgData.Data.Name} (ID={msgData.UserId})");
        }

        private void AddClient(SocketMessageData msgData, bool addChannel)
        {
            // Each UserId may hold one Open entry. Dictionary.Add throws ArgumentException if this
            // client already has one.
            _UserIdToOpenMsgData.Add(msgData.UserId, msgData);
            OnClientAdded?.Invoke(msgData, addChannel);
        }

        private void RemoveClient(SocketMessageData msgData, int numOfUsers)
        {
            _UserIdToOpenMsgData.Remove(msgData.UserId);
            OnClientRemoved?.Invoke(msgData, numOfUsers);
        }

        /// <summary>
        /// Formats a request for the traffic log only when logging is on. A UserProgramBinStr
        /// request loses its last char. If it then ends with eight CRs it is logged as the end
        /// marker. Otherwise each char after the prefix is logged as a decimal byte: "@#BUP:AB\r"
        /// becomes "@#BUP: (BINARY: 65,66)". A request starting with CR gets a "CR" label and its
        /// CRs become spaces, so "\rX\r" becomes "CR X ". Any other request has its CRs removed.
        /// </summary>
        private void LogSentMessageHandler(SocketMessageData currMsg)
        {
            if (!IsActivateLog)
                return;

            var requestStr = currMsg.Request; //HW Command
            if (requestStr.StartsWith(UserProgramBinStr)) //UserProgramBinStr in the begining: rather than End I prefere this User-App aquinting, since some UserApp seems to append CRs at end (by semantic logs show boot marks and not App_End)
            {
                requestStr = requestStr.Remove(requestStr.Length - 1, 1); //Remove terminating CR (following a Push format)

                if (requestStr.EndsWith("\r\r\r\r\r\r\r\r")) //UserProgramBinStr at end: like SIT
                    requestStr = UserProgramBinStr + " (END of user program download)";
                else
                {
                    var byteSubStr = "";
                    for (var i = UserProgramBinStr.Length; i < requestStr.Length; i++)
                        byteSubStr += $"{(byte)(requestStr[i])},";

                    requestStr = UserProgramBinStr + " (BINARY: " + byteSubStr.TrimEnd(splitter) + ")";
                }
            }
            else if (requestStr.StartsWith(CR_Char.ToString()))
                requestStr = "CR" + requestStr.Replace(CR_Char, ' ');
            else
                requestStr = requestStr.Replace(CR_Char.ToString(), "");

            // IsTx is true, From is the client's name and To is the channel type. This is the
            // reverse of the Rx entry in OnMessageFromHardware.
            OnLog?.Invoke(new LogEntry(true, requestStr, $"{currMsg.Data.Name} (ID={currMsg.UserId})", currMsg.Data.GetChannelTypeStr(), currMsg.TimeoutMs));
        }

        private void LogDebug(string source, string eventDesc)
        {
            OnLogDebug?.Invoke(new DebugLogEntry(source, eventDesc));
        }
    }
}
