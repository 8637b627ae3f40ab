/*
 * Wraps one accepted client socket and gives it a process-wide UserId taken from an increasing
 * counter. Send and Close log socket errors instead of throwing. A receive is started with
 * SetReceiveCallback and finished with GetRecievedData, which copies out only the bytes actually
 * received.
 */
using System;
using System.Net.Sockets;

namespace ZalmeVan
{
    class ClientSocketWrapper
    {
        readonly Socket _Sock;

        public int UserId { get;  }
        /// <summary>
        /// Starts at 1, and each new wrapper takes the next value.
        /// </summary>
        static int _UserIdCounter = 1;
        /// <summary>
        /// A single receive returns at most this many bytes. The buffer is reused by every receive
        /// on this socket.
        /// </summary>
        readonly byte[] _RxBuff = new byte[100000];

        public ClientSocketWrapper(Socket socket)
        {
            _Sock = socket;
            UserId = _UserIdCounter++;
        }

        public void Send(byte[] data)
        {
            try
            {
                _Sock.Send(data);
            }
            catch (Exception ex)
            {
                GlobalLogger.LogDebug("ClientSocketWrapper.Send()", ex.Message);
            }
        }

        public void Close()
        {
            try
            {
                _Sock.Close();
            }
            catch (Exception ex)
            {
                GlobalLogger.LogDebug("ClientSocketWrapper.Close()", ex.Message);
            }
        }

        public void SetReceiveCallback(AsyncCallback callback)
        {
            try
            {
                // The wrapper itself is the async state, which OnAACommRequest casts back to reach
                // this socket.
                _Sock.BeginReceive(_RxBuff, 0, _RxBuff.Length, SocketFlags.None, callback, this);
            }
            catch (Exception)
            {
                // ignored: There seems to be the following race condition : BeginReceive() started before Close().
            }
        }

        public byte[] GetRecievedData(IAsyncResult ar)
        {
            SocketError errorCode;
            // This overload reports socket errors through errorCode instead of throwing them. A
            // graceful close returns zero bytes, which gives an empty array.
            var numOfBytesReceived = _Sock.EndReceive(ar, out errorCode);
            if (errorCode != SocketError.Success)
                throw new Exception($"Failed _Sock.EndReceive(); SocketError: {errorCode}");

            var data = new byte[numOfBytesReceived];
            Array.Copy(_RxBuff, data, numOfBytesReceived);
            return data;
        }
    }
}
