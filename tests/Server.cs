using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;
using ZalmeVan;

// One AACommServerModel may exist per process (it binds a fixed port), so every test shares it
// and none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Robotics.Tests
{
    /// <summary>
    /// The server every test talks to, with simulation allowed and a .par file that each test
    /// writes before it opens the Simulator channel.
    /// </summary>
    internal static class Server
    {
        public const int Port = 399;
        public static readonly string ParFile = Path.Combine(Path.GetTempPath(), "robotics-tests.par");
        public static readonly AACommServerModel Model = new AACommServerModel { AllowSim = true, SimParamsFile = ParFile };
        public const string SimConn = "Test!@!-1!@!Simulator";
    }

    /// <summary>
    /// A client socket speaking the frame protocol: one frame a write, each reply read up to its
    /// trailing "&gt;\r".
    /// </summary>
    internal sealed class Client : IDisposable
    {
        private readonly TcpClient _Tcp = new TcpClient { NoDelay = true };
        private readonly string _Conn;

        public Client(string conn)
        {
            GC.KeepAlive(Server.Model);
            _Conn = conn;
            _Tcp.Connect("127.0.0.1", Server.Port);
            _Tcp.ReceiveTimeout = 30000;
        }

        public string Open(int timeoutMs = 20000) => Request("Open", timeoutMs, "Open Communicator");

        public string Send(string body, int timeoutMs = 1000) => Request("Message", timeoutMs, body);

        /// <summary>
        /// Close has no reply.
        /// </summary>
        public void Close() => Write($"{_Conn}#@#Close#@#500#@#Close Communicator>\r");

        public string Request(string type, int timeoutMs, string body)
        {
            Write($"{_Conn}#@#{type}#@#{timeoutMs}#@#{body}>\r");
            return ReadReply();
        }

        public void Write(string frame)
        {
            var bytes = Encoding.Latin1.GetBytes(frame);
            _Tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        public string ReadReply()
        {
            var reply = new StringBuilder();
            var stream = _Tcp.GetStream();
            while (reply.Length < 2 || !reply.ToString().EndsWith(">\r"))
            {
                var b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("Closed by the server after: " + reply);
                reply.Append((char)b);
            }
            return reply.ToString();
        }

        public void Dispose() => _Tcp.Dispose();
    }
}
