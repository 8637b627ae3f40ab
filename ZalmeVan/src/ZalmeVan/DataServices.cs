/*
 * Defines the display record ActiveClient and SocketMessageData. SocketMessageData parses one raw
 * client packet and then carries its request, reply, timeout and handled flag through
 * AACommServerModel and ChannelHandler.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using SyvaZo.Services;
using static ZalmeVan.CommCommons;
using SocketMessageType = SyvaZo.InternalServices.CommCommons.SocketMessageType;

namespace ZalmeVan
{
    public class ActiveClient
    {
        public int Id { get; }

        public string Channel { get; }

        public ActiveClient(int id, string channel)
        {
            Id = id;
            Channel = channel;
        }

        public override string ToString()
        {
            // A negative Id prints only the channel text.
            if (Id >= 0)
                return $"ID={Id}, HW={Channel}";

            return Channel;
        }
    }

    public class SocketMessageData
    {
        internal SocketMessageType MessageType { get; }
        internal ClientSocketWrapper Client { get; }
        
        public string ChannelKey { get; }
        public ConnectionData Data { get; }
        /// <summary>
        /// Taken from the socket wrapper, so every message from one connection has the same UserId.
        /// </summary>
        public int UserId => Client.UserId;

        internal string Request { get; set; }
        internal string Reply { get; set; }
        internal int TimeoutMs { get; }
        internal bool IsHandled { get; set; }

        internal string RequestForLog => Request.TrimEnd(CR_Char);

        private static readonly string[] _CommMessageSeparatorArr = { "#@#" };

        /// <summary>
        /// Fields are separated by "#@#". Field 0 is the serialized ConnectionData, field 1 the
        /// message type name, field 2 the timeout in ms, and field 3 the request ending in
        /// ReplyEnd, which is cut off. "X#@#Message#@#500#@#ABC&gt;\r" gives Message, 500 and
        /// "ABC". Empty fields are dropped, which shifts later indices. ShutDown types stop before
        /// field 0 is read, so Data and ChannelKey stay null. Any parse error becomes a
        /// FormatException, which OnAACommRequest catches.
        /// </summary>
        internal SocketMessageData(string rawMsg, ClientSocketWrapper client)
        {
            Client = client;

            var commandArr = rawMsg.Split(_CommMessageSeparatorArr, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                MessageType = (SocketMessageType)Enum.Parse(typeof(SocketMessageType), commandArr[1]);
                TimeoutMs = int.Parse(commandArr[2]);
                Request = commandArr[3].Substring(0, commandArr[3].Length - ReplyEnd.Length);

                if (MessageType == SocketMessageType.ShutDown || MessageType == SocketMessageType.ShutDownForce)
                    return;

                Data = ConnectionData.Deserialize(commandArr[0]);
                ChannelKey = Data.GetChannelKeyStr();
            }
            catch (Exception ex)
            {
                throw new FormatException("Failed parsing message from client: " + ex.Message);
            }
        }
    }
}
