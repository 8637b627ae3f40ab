/*
 * Frames Base64 payloads into numbered, checksummed UDP packets for a User1 device and unpacks its
 * replies through UDPServer2. Each outgoing packet holds a 4-byte sync word, a counter byte, a
 * length byte, up to 120 payload bytes, and a one-byte sum of all the earlier bytes. A reply is
 * accepted only if it carries the receive sync word, the same counter as the last packet sent, and
 * a matching checksum. The counter then advances, so the next Send uses the new number. Errors
 * from either direction reach OnMsgReceived as text starting with "ERR" and ending in ">\r".
 */
using System;
using System.Threading.Tasks;

namespace ZalmeVan.Comms
{
    internal class Communicator_User1UDP : ICommunicator
    {
        public Action<string> OnMsgReceived { get; private set; }
        public int InternalTimeoutMs { get; set; }

        public Communicator_User1UDP(Action<string> onMsgReceived)
        {
            // The sync word is converted in the machine's byte order and copied into every packet
            // header.
            this._TxSyncBytes = BitConverter.GetBytes(TXSync);
            this.OnMsgReceived = onMsgReceived;
        }

        private UDPServer2 _UdpServer;
        private const uint TXSync = 0xDEAFBE4B;
        private const uint RXSync = 0xCDAB5B7C;
        private const int HeaderLen = 6;
        private readonly byte[] _TxSyncBytes;
        /// <summary>
        /// Starts at 0 and advances by one only after a valid reply, wrapping from 255 to 0 as a
        /// byte.
        /// </summary>
        private byte _Counter;

        #region ICommmunicator

        /// <summary>
        /// Called once first time communication initializes
        /// </summary>
        public void Open(SocketMessageData connData)
        {
            _UdpServer = new UDPServer2() { OnMsgReceived = HandleReceivedMessage };
            _UdpServer.Start(connData.Data.ET_IP_Str, connData.Data.ET_Port);
        }

        public void Send(string message)
        {
            // Recode from B64
            byte[] payload = Convert.FromBase64String(message);
            // The length must fit the 120-byte limit checked here. A larger payload is reported as
            // an error and nothing is sent.
            if (payload.Length > 120)
            {
                InvokeError($"ERR666_1: Payload length exceeded: {payload.Length} (120){">\r"}");
                return;
            }

            // Allocate buffer
            byte[] buffer = new byte[HeaderLen + payload.Length + 1]; // Header ~ Sync + Counter + Len, Payload, CheckSum            
            _TxSyncBytes.CopyTo(buffer, 0); // Sync
            buffer[4] = this._Counter; // Counter
            buffer[5] = (byte)payload.Length; // Len
            payload.CopyTo(buffer, HeaderLen); // Payload

            // CheckSum
            for (int i = 0; i < buffer.Length - 1; i++)
                buffer[buffer.Length - 1] += buffer[i];

            // The last byte now holds the sum of all earlier bytes modulo 256, because byte
            // addition wraps.
            _UdpServer.Send(buffer);
        }

        public void Close()
        {
            this.OnMsgReceived = null;
            _UdpServer.Stop();
        }

        #endregion //ICommmunicator

        #region Recv

        private void HandleReceivedMessage(byte[] rx)
        {
            try
            {
                uint dataRxSync = BitConverter.ToUInt32(rx, 0);
                if (dataRxSync != RXSync)
                    throw new ArgumentException($"666_2: Invalid RX Sync received: {dataRxSync:X} ({RXSync:X})");

                if (rx[4] != this._Counter)
                    throw new ArgumentException($"666_3: Message counter mismatch: {rx[4]} (_Counter)");

                byte rxLen = rx[5];
                if (rxLen > 120)
                    throw new ArgumentException($"666_4: Payload length exceeded: {rxLen} (120)");

                // Counts the bytes left after the 6-byte header and the trailing checksum, so a
                // 10-byte packet gives 3.
                int actualPayloadLen = (rx.Length - HeaderLen) - 1;
                if (rxLen > actualPayloadLen)
                    throw new ArgumentException($"666_5: Payload length mismatch: {rxLen} ({actualPayloadLen})");
                // A packet with no payload bytes is reported as a timeout.
                if (actualPayloadLen == 0)
                    throw new ArgumentException($"666_6: User1Timeout");

                byte rxCheck = rx[HeaderLen + rxLen];
                byte calcCheck = 0;
                for (int i = 0; i < rx.Length - 1; i++)
                    calcCheck += rx[i];
                if (calcCheck != rxCheck)
                    throw new ArgumentException($"666_7: Invalid checksum: {calcCheck} ({rxCheck})");

                // Copy packet
                byte[] payload = new byte[rxLen];
                Array.Copy(rx, HeaderLen, payload, 0, rxLen);

                string b64 = Convert.ToBase64String(payload);

                // The counter advances only here, so a rejected reply leaves it unchanged and the
                // next Send repeats the same number.
                this._Counter++;

                // Let the app know
                OnMsgReceived?.Invoke(b64 + ">\r");
            }
            catch (Exception ex)
            {
                InvokeError("ERR " + ex.Message + ">\r");
            }
        }

        private void InvokeError(string err)
        {
            // The error is delivered from a separate task, so the caller of Send or the receive
            // callback returns before the error arrives.
            new Task(() => { OnMsgReceived?.Invoke(err); }).Start();
        }

        #endregion //Recv
    }
}
