/*
 * Serialises requests from any number of clients onto one hardware communicator. One request is in
 * flight at a time, the rest wait in _MessagesQueue, and the next is sent when a reply arrives. A
 * one-shot timer bounds each request by its TimeoutMs. A reply through OnMsgFromHW stops the
 * timer, while an elapse, like a send failure, becomes a fatal reply. A fatal reply answers and
 * closes every waiting client and shuts the communicator, leaving zero users. Queue, timer and
 * communicator changes are made under _QueueSyncObj, because server calls, communicator callbacks
 * and timer elapses arrive on different threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using ZalmeVan.Comms;
using SyvaZo.Shared;
using static ZalmeVan.CommCommons;

namespace ZalmeVan
{
    class ChannelHandler
    {
        readonly Action<SocketMessageData> _OnMessageReceived;
        readonly Action<SocketMessageData> _OnLogSentMessage;
        /// <summary>
        /// The request last dequeued. It stays set after it is answered, with IsHandled true, so
        /// later unsolicited data can be told apart from a reply.
        /// </summary>
        private SocketMessageData _CurrentMessage;

        private ICommunicator _Communicator;
        private readonly string _ChannelKey;
        /// <summary>
        /// Kept so that the Ethernet communicator can be reopened after the post-reply sleep in
        /// SendReplyToClient.
        /// </summary>
        private SocketMessageData _OpenMessage;

        public int NumOfUsers { get; private set; }

        readonly Queue<SocketMessageData> _MessagesQueue = new Queue<SocketMessageData>();
        /// <summary>
        /// AutoReset false makes the timer fire at most once per Start. Enabled therefore doubles
        /// as the flag that a request is in flight.
        /// </summary>
        readonly System.Timers.Timer _Timer = new System.Timers.Timer() {AutoReset = false};

        readonly object _QueueSyncObj = new object();

        public ChannelHandler(string channelKey, Action<SocketMessageData> onLogSentMessage, Action<SocketMessageData> onMessageReceived)
        {
            _ChannelKey = channelKey;
            _OnMessageReceived = onMessageReceived;
            _OnLogSentMessage = onLogSentMessage;
            _Timer.Elapsed += TimerOnElapsed;
        }

        /// <summary>
        /// Only the first user creates and opens a communicator for the channel type. Later users
        /// just raise the count. Either way the client is answered with OpenEndedStr through
        /// _OnMessageReceived. If creation or opening throws, the count is not raised and the
        /// exception reaches the caller.
        /// </summary>
        public void Open(SocketMessageData message, string simParamsFile)
        {
            _OpenMessage = message;
            lock (_QueueSyncObj)
            {
                if (NumOfUsers == 0)
                {
                    switch (message.Data.CommChannelType)
                    {
                        case ChannelType.RS_232:
                            _Communicator = new Communicator_RS232(OnMsgFromHW);
                            break;
                        case ChannelType.Simulator:
                            _Communicator = new Communicator_Simulator(OnMsgFromHW, simParamsFile);
                            break;
                        case ChannelType.User1UDP:
                            _Communicator = new Communicator_User1UDP(OnMsgFromHW);
                            break;
                        case ChannelType.User1RS232:
                            _Communicator = new Communicator_User1RS232(OnMsgFromHW);
                            break;
                        case ChannelType.CAN:
                            _Communicator = new Communicator_CAN(OnMsgFromHW);
                            break;
                        case ChannelType.Ethernet:
                            _Communicator = new Communicator_Ethernet(OnMsgFromHW);
                            break;
                        default:
                            throw new InvalidOperationException($"Unsupported CommChannelType {message.Data.CommChannelType}");
                    }

                    _Communicator.Open(message);
                }

                NumOfUsers++;
                message.Reply = OpenEndedStr;
                _OnMessageReceived(message);
            }
        }

        /// <summary>
        /// SendNextMessage returns at once while a request is in flight, so the new message waits
        /// its turn in FIFO order.
        /// </summary>
        public void Send(SocketMessageData message)
        {
            lock (_QueueSyncObj)
            {
                _MessagesQueue.Enqueue(message);
                SendNextMessage();
            }
        }

        public void Close(int userId)
        {
			lock (_QueueSyncObj)
			{
                // With a single user the whole channel shuts below, so filtering is needed only
                // when others remain. It removes this user's pending requests and keeps the others
                // in their original order.
                if (NumOfUsers > 1) //Empty queue of user that wants to close
                {
                    var tempQ = new Queue<SocketMessageData>();
                    while (_MessagesQueue.Count != 0)
                    {
                        var msg = _MessagesQueue.Dequeue();
                        if (msg.UserId != userId)
                            tempQ.Enqueue(msg);
                    }

                    while (tempQ.Count != 0)
                        _MessagesQueue.Enqueue(tempQ.Dequeue());
                }

                NumOfUsers--;
                // CloseCommunicator also clears the queue, stops the timer and resets the count to
                // zero.
                if (NumOfUsers <= 0) //No more clients
                    CloseCommunicator();
			}
		}

        private void OnMsgFromHW(string message)
        {
            lock (_QueueSyncObj)
            {
                // The timer is stopped before the reply is handled, so a later elapse sees the
                // request as handled or the timer as restarted.
                _Timer.Stop();

                SendReplyToClient(message);

                SendNextMessage();
            }
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            lock (_QueueSyncObj)
            {
                // The reply already arrived, so the elapse is only logged.
                if (_CurrentMessage.IsHandled)
                {
                    LogDebug($"Timeout ({_CurrentMessage.TimeoutMs} ms) occurred for a Handled message: {_CurrentMessage.RequestForLog}=>{_CurrentMessage.Reply}");
                    return;
                }

                // The timer was restarted for a newer request, so this elapse belongs to an
                // earlier one.
                if (_Timer.Enabled)
                    return;

                OnFatalError($"Timeout ({_CurrentMessage.TimeoutMs} ms); Sent: {_CurrentMessage.RequestForLog}; To HW: {_ChannelKey}");
            }
        }

        private void SendNextMessage()
        {
            // Nothing is sent while the timer runs, meaning a request is awaiting its reply, or
            // when the queue is empty.
            if (_Timer.Enabled || _MessagesQueue.Count == 0)
                return;

            _CurrentMessage = _MessagesQueue.Dequeue();

            _OnLogSentMessage(_CurrentMessage);
            _Timer.Interval = _CurrentMessage.TimeoutMs;
            _Timer.Start();

            try
            {
                // A TimeoutMs of 22000 or 10000 gives the communicator an internal timeout of
                // 5000. Any other value, such as 3000, gives 50.
                _Communicator.InternalTimeoutMs = _CurrentMessage.TimeoutMs == 22000 || _CurrentMessage.TimeoutMs == 10000 ? 5000 : 50;

                _Communicator.Send(_CurrentMessage.Request);
            }
            catch (Exception ex)
            {
                // A send failure is turned into a fatal reply, which closes the channel through
                // SendReplyToClient.
                OnFatalError("Error sending message: " + _CurrentMessage.RequestForLog + "; Ex: " + ex.Message);
            }
        }

        private void OnFatalError(string err)
        {
            SendReplyToClient(CommFatalErr + err + ReplyEnd);
        }

        /// <summary>
        /// Data that arrives with no current request, or after the current one is answered, is only
        /// logged. A fatal message closes the current client. It then closes each client that still
        /// has a queued request, once per UserId via doneMsgs, and shuts the communicator. Any
        /// other message becomes the current request's reply.
        /// </summary>
        private void SendReplyToClient(string message)
        {

            if (_CurrentMessage == null)
            {
                LogDebug("Unexpected data received from controller: " + message + ";");
                return;
            }

            if (_CurrentMessage.IsHandled)
            {
                LogDebug("PUSH data received from controller: " + message + "; Last request: " + _CurrentMessage.RequestForLog + "=>" + _CurrentMessage.Reply);
                return;
            }

            if (message.StartsWith(CommFatalErr))
            {
                var doneMsgs = new HashSet<int>();

                CloseMsgOnFatal(_CurrentMessage, message, doneMsgs);

                while (_MessagesQueue.Count != 0) //Clear the queue - dont forward that request to controller
                {
                    var msg = _MessagesQueue.Dequeue();
                    if (!doneMsgs.Contains(msg.UserId))
                        CloseMsgOnFatal(msg, message, doneMsgs);
                }

                CloseCommunicator();
            }
            else
            {
                _CurrentMessage.IsHandled = true;
                _CurrentMessage.Reply = message;
                _OnMessageReceived(_CurrentMessage);
            }

            // A TimeoutMs of 10001 sleeps 3000 ms and 10002 sleeps 8000 ms, while holding the
            // lock. After that an Ethernet communicator is replaced and reopened with
            // _OpenMessage. After a fatal reply _Communicator is null, so the type check fails and
            // nothing is reopened.
            var sleepTime = _CurrentMessage.TimeoutMs == 10001 ? 3000 : (_CurrentMessage.TimeoutMs == 10002 ? 8000 : -1);
            if (sleepTime > 0)
            {
                Thread.Sleep(sleepTime);
                if (_Communicator is Communicator_Ethernet)
                {
                    try
                    {
                        _Communicator.Close();
                    }
                    catch (Exception ex)
                    {
                        LogDebug("Error closing Communicator: " + ex.Message);
                    }
                    _Communicator = new Communicator_Ethernet(OnMsgFromHW);
                    _Communicator.Open(_OpenMessage);
                }
            }
        }

        private void CloseMsgOnFatal(SocketMessageData msg, string message, HashSet<int> hash)
        {
            // The fatal text reaches the client before its socket is closed. Recording the UserId
            // stops a second reply to the same client.
            msg.Reply = message;
            _OnMessageReceived(msg);
            msg.Client.Close();

            hash.Add(msg.UserId);
        }

        /// <summary>
        /// Resets the channel to an empty, unopened state whatever the user count was. Errors while
        /// closing the communicator are only logged.
        /// </summary>
        private void CloseCommunicator()
        {
            _Timer.Stop();
            NumOfUsers = 0;
            _MessagesQueue.Clear();

            try
            {
                _Communicator?.Close();
            }
            catch (Exception ex)
            {
                LogDebug("Error closing Communicator: " + ex.Message);
            }

            _Communicator = null;
        }

        private void LogDebug(string info)
        {
            // Goes through GlobalLogger, which AACommServerModel points at its own OnLogDebug.
            GlobalLogger.LogDebug("Channel Handler", "HW Key=" + _ChannelKey + "; Event: " + info);
        }
    }
}
