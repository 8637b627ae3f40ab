/*
 * Sends Base64-encoded binary payloads over a serial port and collects the reply until the line
 * goes quiet. Send clears the receive buffer, writes the decoded bytes and starts a one-shot
 * timer. Each DataReceived event stops the timer, appends the new bytes and restarts it, so
 * OnTimer fires only after InternalTimeoutMs with no new data. OnTimer then reports the collected
 * bytes as Base64 ending in ">\r", or a timeout error when nothing arrived.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Timers;

namespace ZalmeVan.Comms
{
    internal class Communicator_User1RS232 : ICommunicator
    {
        public int InternalTimeoutMs { get; set; } = DefaultWaitForEndMs;

        /// <summary>
        /// Max number of time to wait for end of RS_232 stream. Timer is restarted each time bytes are read.
        /// </summary>
        public const int DefaultWaitForEndMs = 50;

        public Action<string> OnMsgReceived { get; private set; }

        public Communicator_User1RS232(Action<string> onMsgReceived)
        {
            this.OnMsgReceived = onMsgReceived;
            // The timer handler is wired once here. Open must run before Send so that the port is
            // open.
            _Timer.Elapsed += OnTimer;
        }

        private readonly SerialPort _Port = new SerialPort();
        private List<byte> _RxBuffer = new List<byte>();
        /// <summary>
        /// With AutoReset false the timer fires once per start, so each quiet period yields one
        /// reply.
        /// </summary>
        private readonly Timer _Timer = new Timer() { AutoReset = false };
        
        #region ICommmunicator        

        /// <summary>
        /// Called once first time communication initializes
        /// </summary>
        public void Open(SocketMessageData connData)
        {
            _Port.PortName = connData.Data.Rs232_PortName;
            _Port.BaudRate = connData.Data.Rs232_BaudRate;
            _Port.Parity = connData.Data.Rs232_Parity;
            _Port.DataBits = connData.Data.Rs232_DataBits;
            _Port.StopBits = connData.Data.Rs232_StopBit;
            _Port.DataReceived += OnDataReceived;
            _Port.Open();
        }

        public void Send(string message)
        {
            _Timer.Stop();

            // A new list replaces the old one, so bytes left over from an earlier exchange are not
            // reported with this reply.
            _RxBuffer = new List<byte>();
            byte[] payload = Convert.FromBase64String(message);

            _Port.Write(payload, 0, payload.Length);
            _Timer.Interval = InternalTimeoutMs;
            _Timer.Start();
        }

        public void Close()
        {
            _Port.Close();
            this.OnMsgReceived = null;
        }

        #endregion //ICommmunicator

        #region Recv

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            _Timer.Stop();

            // Only the bytes available at this event are read; later bytes arrive in further
            // events and extend the same buffer.
            int bytesToRead = _Port.BytesToRead;
            byte[] buffer = new byte[bytesToRead];
            _Port.Read(buffer, 0, bytesToRead);
            foreach (byte b in buffer)
                _RxBuffer.Add(b);

            _Timer.Start();
        }

        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            _Timer.Stop();

            // An empty buffer is reported as an error, for example when no answer arrives within
            // the 50 ms default after Send.
            if (_RxBuffer.Count == 0)
            {
                // No result
                OnMsgReceived("ERR: User1Timeout>\r");
                return;
            }

            string b64 = Convert.ToBase64String(_RxBuffer.ToArray());

            // Let the app know
            OnMsgReceived?.Invoke(b64 + ">\r");
        }

        #endregion //Recv
    }
}
