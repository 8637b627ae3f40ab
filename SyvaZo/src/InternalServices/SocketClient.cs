/*
 * Keeps one TCP connection to a local service and exchanges text with it. The constructor connects
 * at once and starts a receive loop, and Send writes a string as one byte per character. Each
 * completed receive appends to a shared buffer and raises MessageReceivedEvent when the text ends
 * in a prompt followed by a carriage return. Receive errors go to ErrorEvent or, for one socket
 * error code, to CommunicatorClosedEvent; a zero-byte read closes the socket, ends the loop and
 * raises CommunicatorClosedEvent too. InitializeState tells callers whether the connection was made.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Text;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
    internal class SocketClient : ISocketClient
    {
        /// <summary>
        /// Accumulates characters across receive callbacks until a full reply arrives; it is set to
        /// null after each reply and recreated on the next data. Only one receive is pending at a
        /// time, so callbacks never touch it concurrently.
        /// </summary>
        private StringBuilder _Rx;

        private readonly Socket _Socket = new Socket(AddressFamily.InterNetwork,
                                                    SocketType.Stream,
                                                    ProtocolType.Tcp);

        /// <summary>
        /// Reused by every BeginReceive; each callback copies out only the bytes it received before
        /// the next receive is issued.
        /// </summary>
        private readonly byte[] _ByteBuff = new byte[100000];

        public Action<string> MessageReceivedEvent { get; set; }
        public Action<string> ErrorEvent { get; set; }
        public Action<string> CommunicatorClosedEvent { get; set; }

        public ConnectResult InitializeState { get; }

        /// <summary>
        /// If the connect fails, the closed handler is never stored and InitializeState reports
        /// FailSocketConnect; no exception escapes.
        /// </summary>
        public SocketClient(Action<string> communicatorClosedEvent)
        {
            try
            {
                _Socket.NoDelay = true;
                _Socket.Connect(CommCommons.SocketIP, CommCommons.GetOS_SpecificSocketPort());
                BeginReceive(_Socket);
                CommunicatorClosedEvent = communicatorClosedEvent;
                InitializeState = ConnectResult.Success;
            }
            catch (Exception)
            {
                _Socket.Close();
                InitializeState = ConnectResult.FailSocketConnect;
            }
        }

        public void Send(string message)
        {
            if (!_Socket.Connected)
            {
                ErrorEvent?.Invoke($"Socket not connected");
                return;
            }

            // Each char is narrowed to its low 8 bits, so 'é' (U+00E9) goes out as byte 0xE9 and
            // wider characters lose their high bits.
            var sendBytes = new byte[message.Length];
            for (var i = 0; i < sendBytes.Length; i++)
                sendBytes[i] = (byte)message[i];

            try
            {
                _Socket.Send(sendBytes, sendBytes.Length, SocketFlags.None);
            }
            catch (Exception e)
            {
                ErrorEvent?.Invoke(e.Message);
            }
        }

        public void Close()
        {
            // Handle trivial edge-case.
            try
            {
                _Socket.Shutdown(SocketShutdown.Both);
                _Socket.Close();
            }
            catch (ObjectDisposedException)
            {
                // nop
            }
            catch (Exception)
            {
                // nop
            }
        }

        private void BeginReceive(Socket sock)
        {
            if (!sock.Connected)
            {
                return;
            }

            try
            {
                sock.BeginReceive(_ByteBuff, 0, _ByteBuff.Length, SocketFlags.None,
                    OnReceivedData, sock);
            }
            catch (SocketException ex)
            {
                HandleSocketException(ex);
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(ex.Message);
            }
        }

        private void OnReceivedData(IAsyncResult ar)
        {
            var sock = (Socket)ar.AsyncState;

            // EndReceive runs even when Connected already reads false, so a connection that the
            // server reset reaches HandleSocketException.
            int rxcount;
            try
            {
                rxcount = sock.EndReceive(ar);
            }
            catch (SocketException ex)
            {
                HandleSocketException(ex);
                return;
            }
            catch (Exception ex)
            {
                ErrorEvent?.Invoke(ex.Message);
                return;
            }

            // A zero-byte read means the peer closed the connection: the socket is closed and
            // CommunicatorClosedEvent tells the owner.
            if (rxcount <= 0)
            {
                Close();
                CommunicatorClosedEvent?.Invoke("Connection closed by AACommServer");
                return;
            }

            if (_Rx == null)
            {
                _Rx = new StringBuilder();
            }
            for (var i = 0; i < rxcount; i++)
            {
                // Bytes map back to chars one to one, mirroring Send.
                _Rx.Append((char)_ByteBuff[i]);
            }

            // A reply such as "OK>\r" (length 4) completes here, while a bare ">\r" (length 2)
            // stays buffered until more text arrives.
            if (_Rx.Length > 2 && _Rx[_Rx.Length - 2] == '>' && _Rx[_Rx.Length - 1] == '\r')
            {
                var data = _Rx.ToString();
                _Rx.Clear();
                _Rx = null;
                // Raised on the thread that completed the receive, not on the caller's thread; the
                // next receive starts only after the handler returns.
                MessageReceivedEvent?.Invoke(data);
            }

            // Re-arming here keeps the loop going, so any earlier return stops all further
            // receiving.
            BeginReceive(sock);

        }

        // Connection closed (by Daemon), return response.
        private void HandleSocketException(SocketException ex)
        {
            // Only this code is reported as the service not running; every other socket error goes
            // to ErrorEvent.
            if (ex.ErrorCode == 0x2746)
            {
                CommunicatorClosedEvent?.Invoke("AACommServerNotRunning");
                return;
            }
            
            ErrorEvent?.Invoke(ex.Message);
        }

    }
}
