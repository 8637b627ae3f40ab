/*
 * Keeps one TCP connection to a server and passes raw received chunks to MsgReceived. Connect
 * opens a blocking socket, configures it and starts an asynchronous receive into a shared
 * 1450-byte buffer. DoReceive copies each completed chunk, logs it as hex, raises the event and
 * only then starts the next receive, so at most one receive is pending at a time. Send reports
 * failure by returning false and closing the socket instead of throwing.
 */
using System;
using System.Net.Sockets;

namespace ZalmeVan.Comms
{
    public class EthernetWrapper
    {
        private Socket _commSocket;

        public event Action<byte[]> MsgReceived;

        public string Server { get; private set; }
        public int Port { get; private set; }
        public void Connect(string server, int port)
        {
            this.Port = port;
            this.Server = server;

            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Connect the socket
            try
            {
                // A failed connect closes the new socket and rethrows, leaving the previous socket
                // in place.
                sock.Connect(this.Server, port);
            }
            catch
            {
                sock.Close();
                throw;
            }

            SetCommSocket(sock);
            sock.BeginReceive(_recvBuffer, 0, _recvBuffer.Length, SocketFlags.None, DoReceive, this);
        }        

        private void SetCommSocket(Socket sock)
        {
            sock.ReceiveTimeout = 0;
            // Sends give up after 200 ms, while receives wait without a time limit.
            sock.SendTimeout = 200;
            sock.Blocking = true;
            sock.NoDelay = true;

            _commSocket = sock;

            // Force connection to close, omit TIME_WAIT
            var so = new LingerOption(true, 0);
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, so);
        }

        public void Disconnect()
        {
            _commSocket?.Close();
        }

        public bool Send(byte[] msg)
        {
            try
            {
                // _commSocket is null until Connect succeeds, so a Send before that throws inside
                // the try and returns false.
                _commSocket.Send(msg);
                return true;
            }
            catch (Exception ex)
            {
                Disconnect();
                GlobalLogger.LogDebug("Ethernet Wrapper", "_commSocket.Send() ex: " + ex.Message);
                return false;
            }

        }


        // Callback for receiving ethernet messages
        private void DoReceive(IAsyncResult ar)
        {

            try
            {
                // Complete the async operation by calling EndReceive, and get the number of
                // bytes that were read from the socket.
                SocketError err;
                int result = _commSocket.EndReceive(ar, out err);
                if (err != SocketError.Success)
                    GlobalLogger.LogDebug("Ethernet Wrapper", $"_commSocket.EndReceive() err: {err}");

                // If while receiving we receive 0 bytes,
                // we should consider the socket to be closed. 
                if (result == 0)
                    return;

                // Only the bytes just received are copied out, because the next receive reuses
                // _recvBuffer.
                byte[] buffer = new byte[result];
                Array.Copy(_recvBuffer, buffer, result);


                GlobalLogger.LogDebug("Ethernet Wrapper", $"Number of received bytes: {result}", true);
                var hexMsg = BitConverter.ToString(buffer);
                GlobalLogger.LogDebug("Ethernet Wrapper", hexMsg, true);

                // Handlers run on the socket's callback thread, and the next receive starts only
                // after they return.
                MsgReceived?.Invoke(buffer);

                _commSocket.BeginReceive(_recvBuffer, 0, _recvBuffer.Length, SocketFlags.None, DoReceive, this);
            }
            catch (Exception ex)
            {
                // Any exception, such as the one raised once Disconnect has closed the socket,
                // ends the receive loop with only a log entry.
                GlobalLogger.LogDebug("Ethernet Wrapper", "DoReceive() ex: " + ex.Message);
            }
        }



        private readonly byte[] _recvBuffer = new byte[1450];
    }
}
