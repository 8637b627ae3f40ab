/*
 * The entry class of the library: a program connects to a controller through the local
 * AACommServer, sends commands and reads replies. CommAPI owns the channel handler and the
 * containers filled while connecting (identity, command catalogue, user program names). Messages
 * go through one queue with one message in flight, because replies carry no id; a reply reaches
 * its message without the trailing ">\r". Push frames are parsed and handed to OnPushMessage, and
 * a connection that the server side ends fails the messages still waiting and calls
 * OnConnectionLost.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SyvaZo.InternalServices;
using SyvaZo.Services;
using SyvaZo.Services.PushData;
using SyvaZo.Shared;

namespace SyvaZo
{
    public class CommAPI
    {
        /// <summary>
        /// Bulk messages go over Ethernet only, and CommHandler refuses more than 100 commands in
        /// one.
        /// </summary>
        private const int MaxMessagesInBulk = 100;
        private const string NotConnectedErr = "SyvaZo API is not connected";

        private class PendingMessage
        {
            public SyvaZoMessage Message { get; }
            public Action<AACommEventArgs> OnReply { get; }

            public PendingMessage(SyvaZoMessage message, Action<AACommEventArgs> onReply)
            {
                Message = message;
                OnReply = onReply;
            }
        }

        private readonly ICommHandler _CommHandler = new CommHandler();
        private readonly Queue<PendingMessage> _Queue = new Queue<PendingMessage>();
        private PendingMessage _InFlight;
        private readonly object _SyncObj = new object();

        #region Public Properties

        public ControllerIdentityContainer IdentityContainer { get; } = new ControllerIdentityContainer();
        public ControllerMessagesContainer MessagesContainer { get; } = new ControllerMessagesContainer();
        public UserProgVarsAdapter UserProgAdapter { get; } = new UserProgVarsAdapter();

        public ConnectionData CurrentConnectionData { get; private set; }
        public bool IsConnected { get; private set; }

        public bool IsQueueEmpty
        {
            get
            {
                lock (_SyncObj)
                    return _InFlight == null && _Queue.Count == 0;
            }
        }

        public Version AACommServerVersion => _CommHandler.AACommServerVersion;
        public int NumberOfAxes => IdentityContainer.NumberOfAxes;
        public int MessagesInBulk => CurrentConnectionData?.CommChannelType == ChannelType.Ethernet ? MaxMessagesInBulk : 1;

        public bool ApplyUserUnits
        {
            get => MessagesContainer.ApplyUserUnits;
            set => MessagesContainer.ApplyUserUnits = value;
        }

        /// <summary>
        /// Called on the receive thread with each push message the controller sends.
        /// </summary>
        public Action<SyvaZoPushMsgBase> OnPushMessage { get; set; }

        /// <summary>
        /// Called with the reason when the connection ends without Disconnect, for example when
        /// AACommServer closes the socket.
        /// </summary>
        public Action<string> OnConnectionLost { get; set; }

        #endregion

        #region AACommServer

        public static ConnectResult StartAACommServer(string aaCommServerFile = null) =>
            AACommServerHelper.StartAACommServer(aaCommServerFile);

        /// <summary>
        /// Disconnects first; without isForce the server ends only when no other client uses it.
        /// </summary>
        public void ShutDownAACommServer(bool isForce)
        {
            Disconnect();
            _CommHandler.SendShutDownAndCloseSocket(isForce);
        }

        #endregion

        #region Connection

        /// <summary>
        /// Opens the channel and reads what the other members need: controller type, the command
        /// catalogue (from the About cache or the controller), identity, user units and the user
        /// program's names. Any failure after the channel opened disconnects.
        /// </summary>
        public ConnectResult Connect(ConnectionData connectionData, bool forceAboutData = false)
        {
            ConnectResult res = ConnectSilent(connectionData);
            if (res != ConnectResult.Success)
                return res;

            res = ReadControllerData(forceAboutData);
            if (res != ConnectResult.Success)
                Disconnect();
            return res;
        }

        /// <summary>
        /// Opens the channel only, so a controller in BOOT mode can be reached; callers read
        /// identity items themselves.
        /// </summary>
        public ConnectResult ConnectSilent(ConnectionData connectionData)
        {
            if (connectionData == null)
                return ConnectResult.InvalidConnectionData;
            if (IsConnected)
                return ConnectResult.AlreadyConnected;
            if (!AACommServerHelper.IsAACommServerRunning())
                return ConnectResult.AACommServerNotRunning;

            ConnectResult res = _CommHandler.OpenCommHandler(connectionData, OnMessageReceived, OnCommError);
            if (res != ConnectResult.Success)
                return res;

            // Set at once: encoding reads the channel type and the identity read needs IsConnected.
            CurrentConnectionData = connectionData.Clone();
            IsConnected = true;
            return ConnectResult.Success;
        }

        /// <summary>
        /// Connects and disconnects; Success means the controller answered.
        /// </summary>
        public ConnectResult TestConnection(ConnectionData connectionData, bool forceAboutData)
        {
            ConnectResult res = Connect(connectionData, forceAboutData);
            if (res == ConnectResult.Success)
                Disconnect();
            return res;
        }

        /// <summary>
        /// Sends Close and clears the connection and the containers; does nothing when not
        /// connected.
        /// </summary>
        public void Disconnect()
        {
            if (!LeaveConnected())
                return;

            _CommHandler.SendCloseAndCloseSocket();
            EndConnection(NotConnectedErr);
        }

        private ConnectResult ReadControllerData(bool forceAboutData)
        {
            if (CurrentConnectionData.CommChannelType == ChannelType.RS_232 && !ConnectHelper.ClearRS232Buffer(this))
                return ConnectResult.FailRS232ClearBuffer;

            ConnectResult res = ConnectHelper.ReadControllerType(this, out int type);
            if (res != ConnectResult.Success)
                return res;
            // -1 is the default: any controller type is accepted, and the one read keys the About
            // cache.
            if (CurrentConnectionData.ControllerType != -1 && CurrentConnectionData.ControllerType != type)
                return ConnectResult.InvalidControllerType;
            CurrentConnectionData.ControllerType = type;

            res = ConnectHelper.ReadCableType(this, out int cableType);
            if (res != ConnectResult.Success)
                return res;
            CurrentConnectionData.Rs232_CableType = cableType;

            res = ConnectHelper.ReadAboutData(this, forceAboutData);
            if (res != ConnectResult.Success)
                return res;

            // Identity is read after the catalogue, which gives the number of Identity items.
            res = IdentityContainer.ReadIdentity(this);
            if (res != ConnectResult.Success)
                return res;

            res = MessagesContainer.ReadUserUnitsSync(this);
            if (res != ConnectResult.Success)
                return res;

            return UserProgAdapter.Refresh(this) == "" ? ConnectResult.Success : ConnectResult.FailUserProgInfo;
        }

        /// <summary>
        /// True for the one caller that finds the connection open, so that only it closes the
        /// channel.
        /// </summary>
        private bool LeaveConnected()
        {
            lock (_SyncObj)
            {
                if (!IsConnected)
                    return false;
                IsConnected = false;
                return true;
            }
        }

        /// <summary>
        /// Clears the state and fails every message still waiting with an error reply that holds
        /// the reason.
        /// </summary>
        private void EndConnection(string reason)
        {
            var pending = new List<PendingMessage>();
            lock (_SyncObj)
            {
                IsConnected = false;
                CurrentConnectionData = null;
                if (_InFlight != null)
                    pending.Add(_InFlight);
                pending.AddRange(_Queue);
                _InFlight = null;
                _Queue.Clear();
            }

            IdentityContainer.Clear();
            MessagesContainer.Clear();
            UserProgAdapter.Clear();

            foreach (var p in pending)
                p.OnReply(new AACommEventArgs(FatalReply(reason), p.Message.Message));
        }

        /// <summary>
        /// The error callback of the channel: the socket closed or failed.
        /// </summary>
        private void OnCommError(string err)
        {
            if (!LeaveConnected())
                return;

            _CommHandler.SendCloseAndCloseSocket();
            EndConnection(err);
            OnConnectionLost?.Invoke(err);
        }

        private static string FatalReply(string reason) =>
            $"{ControllerErrorInterpreter.PcSuiteErr} {CommCommons.CommFatalErr}{reason}";

        #endregion

        #region Messages

        /// <summary>
        /// The reply reaches the message's OnReplyReceived, on the receive thread.
        /// </summary>
        public void Send(SyvaZoMessage message)
        {
            Enqueue(message, e => message.OnReplyReceived?.Invoke(this, e));
        }

        /// <summary>
        /// Blocks until the reply arrives; a float parameter's reply comes back as its value.
        /// </summary>
        public AACommEventArgs SendReceive(SyvaZoMessage message)
        {
            AACommEventArgs reply = null;
            using (var replied = new ManualResetEventSlim())
            {
                Enqueue(message, e =>
                {
                    reply = e;
                    replied.Set();
                });
                replied.Wait();
            }

            if (reply.IsError)
                return reply;
            string converted = FloatHelper.ConvertReplyToFloatIfNeed(this, message.Message, reply.MsgReceived, ApplyUserUnits,
                                                                     message.MessageType == MessageType.EthernetASCII);
            return new AACommEventArgs(converted, reply.MsgSent);
        }

        private void Enqueue(SyvaZoMessage message, Action<AACommEventArgs> onReply)
        {
            // Only text commands carry user program names.
            if (message.MessageType == MessageType.Regular || message.MessageType == MessageType.BulkMessage ||
                message.MessageType == MessageType.BulkMessageIgnore)
                message = UserProgAdapter.AdaptUserProgMessage(message);

            lock (_SyncObj)
            {
                if (IsConnected)
                {
                    _Queue.Enqueue(new PendingMessage(message, onReply));
                    onReply = null;
                }
            }

            if (onReply != null)
                onReply(new AACommEventArgs(FatalReply(NotConnectedErr), message.Message));
            else
                SendNext();
        }

        private void SendNext()
        {
            while (true)
            {
                PendingMessage next;
                lock (_SyncObj)
                {
                    if (_InFlight != null || _Queue.Count == 0)
                        return;
                    next = _InFlight = _Queue.Dequeue();
                }

                try
                {
                    _CommHandler.SendMessage(next.Message, this);
                    return;
                }
                catch (Exception ex)
                {
                    // The text is already an error reply, "PC Suite: ERR <code>".
                    lock (_SyncObj)
                    {
                        if (_InFlight == next)
                            _InFlight = null;
                    }
                    next.OnReply(new AACommEventArgs(ex.Message, next.Message.Message));
                }
            }
        }

        private void OnMessageReceived(string rx)
        {
            if (rx.EndsWith(CommCommons.ReplyEnd))
                rx = rx.Substring(0, rx.Length - CommCommons.ReplyEnd.Length);

            if (rx.StartsWith(CommCommons.PushMessagePrefix))
            {
                var raw = new byte[rx.Length - CommCommons.PushMessagePrefix.Length];
                for (int i = 0; i < raw.Length; i++)
                    raw[i] = (byte)rx[CommCommons.PushMessagePrefix.Length + i];
                OnPushMessage?.Invoke(SyvaZoPushMsgBase.Parse(raw));
                return;
            }

            PendingMessage done;
            lock (_SyncObj)
            {
                done = _InFlight;
                _InFlight = null;
            }
            if (done == null)
                return;

            // A fatal reply (the server's timeout, for example) is an error for the message.
            if (rx.StartsWith(CommCommons.CommFatalErr))
                rx = $"{ControllerErrorInterpreter.PcSuiteErr} {rx}";
            done.OnReply(new AACommEventArgs(rx, done.Message.Message));

            SendNext();
        }

        #endregion
    }
}
