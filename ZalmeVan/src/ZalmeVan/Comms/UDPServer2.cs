/*
 * Listens for UDP datagrams on a local port and sends datagrams to a fixed remote address on that
 * same port number. Start binds the receiving client and begins an asynchronous receive that
 * rearms itself after each datagram. Stop closes the client and clears it, so Start may be called
 * again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalmeVan.Comms
{
    internal class UDPServer2
    {
        public Action<byte[]> OnMsgReceived { get; set; }

        private UdpClient _RxClient;
        private string _IP;
        private int _Port;

        public void Start(string ip, int port)
        {
            if (_RxClient != null)
                throw new Exception("Already open. Close first!");

            _IP = ip;
            _Port = port;
            // The same port number serves as the local listening port and, in Send, as the
            // destination port.
            _RxClient = new UdpClient(port);
            StartListening();
        }


        public void Send(byte[] bytes)
        {
            // Create temp client. Test machine is somehow crashing w/ the _RxClient as TX!
            UdpClient txClient = new UdpClient();

            // Each call sends one datagram from a temporary client, which is closed once the send
            // completes.
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(_IP), _Port);
            try
            {
                txClient.Send(bytes, bytes.Length, ep);
            }
            finally
            {
                txClient.Close();
            }
        }

        public void Stop()
        {
            try
            {
                _RxClient.Close();
            }
            catch
            {
                // Just in case
            }
            finally
            {
                _RxClient = null;
            }
        }

        private void StartListening()
        {
            _RxClient.BeginReceive(Receive, new object());
        }

        private void Receive(IAsyncResult ar)
        {
            // After Stop the client is null, so the callback from the cancelled receive ends
            // quietly here.
            if (_RxClient?.Client == null)
                return;

            try
            {
                IPEndPoint ip = new IPEndPoint(IPAddress.Any, _Port);
                byte[] bytes = _RxClient.EndReceive(ar, ref ip);
                OnMsgReceived?.Invoke(bytes);
                StartListening();
            }
            catch (Exception ex)
            {
                // A failed receive is reported as ASCII error text through the same byte callback,
                // and listening is not restarted.
                OnMsgReceived?.Invoke(Encoding.ASCII.GetBytes("ERR " + ex.Message + ">\r"));
            }
        }
    }
}
