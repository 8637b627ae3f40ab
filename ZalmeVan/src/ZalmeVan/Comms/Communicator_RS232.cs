using System;
using System.IO.Ports;

namespace ZalmeVan.Comms
{
    /// <summary>
    /// This class takes all messages meant to be passed to different versions of ECM software, but sent over the RS 232 port.
    /// Most work this class does is only repackaging the messages and receiving seperators (null terminator characters) to correctly
    /// assemble telemetry packages.
    /// </summary>
    internal class Communicator_RS232 : ICommunicator
    {
        
        byte[] _PortBuffer;
        readonly SerialPort _Port = new SerialPort();
        private string _UnFinishedMessage = "";

        public Action<string> OnMsgReceived { get; private set; }
        public int InternalTimeoutMs { get; set; }

        public Communicator_RS232(Action<string> onMsgReceived)
        {
            OnMsgReceived = onMsgReceived;
        }

        public void Open(SocketMessageData connData)
        {
            if (_Port.IsOpen)
                return;

            _Port.PortName = connData.Data.Rs232_PortName;
            _Port.BaudRate = connData.Data.Rs232_BaudRate;
            _Port.Parity = connData.Data.Rs232_Parity;
            _Port.DataBits = connData.Data.Rs232_DataBits;
            _Port.StopBits = connData.Data.Rs232_StopBit;
            _Port.Open();
            // Discards whatever was buffered before this session so old replies are not delivered.
            _Port.ReadExisting();//flushes the connection at the beginning
            _PortBuffer = new byte[_Port.ReadBufferSize];
            KickOffRead();
        }

        public void Close()
        {
            OnMsgReceived = null;
            _Port.Close();
        }

        public void Send(string message)
        {
            var data = CommCommons.GetBytes(message);
            _Port.Write(data, 0, data.Length);
        }

        private void KickOffRead()
        {
            if (_Port.IsOpen)
                _Port.BaseStream.BeginRead(_PortBuffer, 0, _PortBuffer.Length, HandleRead, null);
        }
        private void HandleRead(IAsyncResult ar)
        {
            if (!_Port.IsOpen)
                return;
            try
            {
                var actualReadLength = _Port.BaseStream.EndRead(ar);
                // A zero-length read ends the read loop; no new read is started.
                if (actualReadLength == 0)
                    return;

                var truncatedBuffer = new byte[actualReadLength];
                Buffer.BlockCopy(_PortBuffer, 0, truncatedBuffer, 0, actualReadLength);

                var message = CommCommons.GetString(truncatedBuffer);

                HandleReceivedMessage(message);
            }
            catch (Exception e)
            {
                // Errors are reported as fatal text to the client and reading carries on.
                if (OnMsgReceived != null)
                    OnMsgReceived($"!@#FATAL: Error: RS_232 HandleRead() Ex: {e.Message}>\r");
            }
            KickOffRead();
        }

        /// <summary>
        /// bug - On DS_66, T:R4<ENTER> command returns a reply that is missing the \x00 end character. So we store up partial incomplete messages
        /// in _UnFinishedMessage, and send the so-far completed message when the end characters are found.
        /// </summary>
        /// <param name="message"></param>
        private void HandleReceivedMessage(string message)
        {
            // A chunk without the end string is held back until a later chunk completes it.
            if (!message.EndsWith(CommCommons.RS232ReplyEndStr))
            {
                _UnFinishedMessage += message;
                return;
            }
            if (_UnFinishedMessage != "")
            {
                message = _UnFinishedMessage + message;
                _UnFinishedMessage = "";
            }
            // A completed chunk may hold several replies; each is sent alone with '>' and a
            // carriage return put back.
            var splitMessage = message.Split('>');
            foreach (var subMessage in splitMessage)
            {
                if (subMessage == "")
                    continue;
                OnMsgReceived?.Invoke(subMessage + ">\r");
            }
        }
    }
}
