using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using canlibCLSNET;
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
        /// <summary>
        /// The port the client library connects to (CommCommons.GetOS_SpecificSocketPort).
        /// </summary>
        public static readonly int Port = Environment.OSVersion.Platform == PlatformID.Win32NT ? 399 : 1024;
        public static readonly string ParFile = Path.Combine(Path.GetTempPath(), "robotics-tests.par");
        public static readonly AACommServerModel Model = new AACommServerModel { AllowSim = true, SimParamsFile = ParFile };
        public const string SimConn = "Test!@!-1!@!Simulator";

        /// <summary>
        /// Opens a client on conn, sends one body and closes it again; returns the reply.
        /// </summary>
        public static string RelayOnce(string conn, string body)
        {
            using (var client = new Client(conn))
            {
                Assert.StartsWith("OpenEnded_", client.Open());
                var reply = client.Send(body);
                client.Close();
                return reply;
            }
        }

        /// <summary>
        /// Runs act, then waits until the model has logged count debug entries holding text;
        /// false if they did not come within 5 s.
        /// </summary>
        public static bool AwaitDebug(string text, Action act, int count = 1)
        {
            var seen = new SemaphoreSlim(0);
            Action<DebugLogEntry> onLog = e => { if (e.Event.Contains(text)) seen.Release(); };
            Model.OnLogDebug += onLog;
            try
            {
                act();
                return Enumerable.Range(0, count).All(_ => seen.Wait(5000));
            }
            finally
            {
                Model.OnLogDebug -= onLog;
            }
        }

        /// <summary>
        /// Runs a program to its end; with check, a non-zero exit fails the test.
        /// </summary>
        public static void Run(string file, string args, bool check = true)
        {
            var info = new ProcessStartInfo(file, args) { RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                var err = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (check)
                    Assert.True(process.ExitCode == 0, $"{file} {args}: {err}");
            }
        }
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
            _Tcp.ReceiveTimeout = 10000;
        }

        public string Open(int timeoutMs = 20000) => Request("Open", timeoutMs, "Open Communicator");

        public string Send(string body, int timeoutMs = 1000) => Request("Message", timeoutMs, body);

        /// <summary>
        /// Close has no reply; the server closes the socket of a client that joined the channel.
        /// </summary>
        public void Close(bool joined = true)
        {
            Write($"{_Conn}#@#Close#@#500#@#Close Communicator>\r");
            if (joined)
                Assert.Equal(-1, _Tcp.GetStream().ReadByte());
        }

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

    /// <summary>
    /// Base of the controller stand-ins: a thread that reads each request the server relays,
    /// keeps it in Requests and writes back what Answer makes of it.
    /// </summary>
    internal abstract class Controller : IDisposable
    {
        /// <summary>
        /// The value 100 as a controller answers it: int32 big-endian and '&gt;', on Ethernet after
        /// the type byte 0.
        /// </summary>
        public static readonly byte[] CanValue100 = { 0, 0, 0, 100, (byte)'>' };
        public static readonly byte[] EthernetValue100 = { 0, 0, 0, 0, 100, (byte)'>' };

        public readonly ConcurrentQueue<byte[]> Requests = new ConcurrentQueue<byte[]>();
        private readonly Func<byte[], byte[]> _Answer;
        private Thread _Thread;
        private volatile bool _Stopped;

        protected Controller(Func<byte[], byte[]> answer)
        {
            _Answer = answer;
        }

        /// <summary>
        /// Called by each stand-in once its end of the link is ready.
        /// </summary>
        protected void Start()
        {
            _Thread = new Thread(() =>
            {
                while (!_Stopped)
                {
                    var request = Receive();
                    if (request == null)
                        continue;
                    Requests.Enqueue(request);
                    Send(_Answer(request));
                }
            }) { IsBackground = true };
            _Thread.Start();
        }

        /// <summary>
        /// One request, or null when none came within about 100 ms.
        /// </summary>
        protected abstract byte[] Receive();

        public abstract void Send(byte[] data);

        public virtual void Dispose()
        {
            _Stopped = true;
            _Thread?.Join();
        }
    }

    /// <summary>
    /// STAND-IN for a controller on Ethernet: a TcpListener on loopback, at a free port unless one
    /// is given, that the ConnectionData points at, taking the server's connection.
    /// </summary>
    internal sealed class EthernetController : Controller
    {
        private readonly TcpListener _Listener;
        private Socket _Socket;

        public EthernetController(Func<byte[], byte[]> answer, int port = 0) : base(answer)
        {
            _Listener = new TcpListener(IPAddress.Loopback, port);
            _Listener.Start();
            Start();
        }

        public string Conn => $"Eth!@!10!@!{((IPEndPoint)_Listener.LocalEndpoint).Port}!@!127.0.0.1";

        protected override byte[] Receive()
        {
            if (_Socket == null && _Listener.Server.Poll(100000, SelectMode.SelectRead))
                _Socket = _Listener.AcceptSocket();
            if (_Socket == null || !_Socket.Poll(100000, SelectMode.SelectRead))
                return null;

            // The server closes its end with a reset (linger 0), which also ends the connection.
            var buffer = new byte[1500];
            var n = _Socket.Receive(buffer, 0, buffer.Length, SocketFlags.None, out _);
            if (n == 0)
                _Socket = null;
            return n == 0 ? null : buffer[..n];
        }

        public override void Send(byte[] data) => _Socket.Send(data);

        public override void Dispose()
        {
            base.Dispose();
            _Socket?.Dispose();
            _Listener.Stop();
        }
    }

    /// <summary>
    /// STAND-IN for a controller on a serial line: socat makes a pty pair, the server opens one
    /// end as its port and this controller the other.
    /// </summary>
    internal sealed class SerialController : Controller
    {
        private readonly Process _Socat;
        private readonly SerialPort _Port;
        private readonly string _ControllerName;
        public readonly string PortName;

        public SerialController(Func<byte[], byte[]> answer) : base(answer)
        {
            var link = Path.Combine(Path.GetTempPath(), "robotics-pty-" + Guid.NewGuid().ToString("N"));
            PortName = link + "-server";
            _ControllerName = link + "-controller";
            _Socat = Process.Start("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={_ControllerName}");
            for (var i = 0; i < 100 && !(File.Exists(PortName) && File.Exists(_ControllerName)); i++)
                Thread.Sleep(50);

            _Port = new SerialPort(_ControllerName) { ReadTimeout = 100 };
            _Port.Open();
            Start();
        }

        protected override byte[] Receive()
        {
            var buffer = new byte[1024];
            try
            {
                return buffer[.._Port.Read(buffer, 0, buffer.Length)];
            }
            catch (TimeoutException)
            {
                return null;
            }
        }

        public override void Send(byte[] data) => _Port.Write(data, 0, data.Length);

        public override void Dispose()
        {
            base.Dispose();
            _Port.Dispose();
            _Socat.Kill();
            _Socat.WaitForExit();
            _Socat.Dispose();
            File.Delete(PortName);
            File.Delete(_ControllerName);
        }
    }

    /// <summary>
    /// STAND-IN for a controller on the CAN bus: its own handle on a channel of the virtual bus
    /// in stubs/canlibCLSNET, where it reads what the server writes and answers with id 65.
    /// </summary>
    internal sealed class CanController : Controller
    {
        private readonly int _Handle;

        public CanController(int channel, Func<byte[], byte[]> answer) : base(answer)
        {
            _Handle = Canlib.canOpenChannel(channel, Canlib.canOPEN_ACCEPT_VIRTUAL);
            Canlib.canBusOn(_Handle);
            Start();
        }

        protected override byte[] Receive()
        {
            var data = new byte[8];
            if (Canlib.canRead(_Handle, out _, data, out var dlc, out _, out _) == Canlib.canStatus.canOK)
                return data[..dlc];
            Thread.Sleep(10);
            return null;
        }

        public override void Send(byte[] data) => Canlib.canWrite(_Handle, 65, data, data.Length, 0);

        public override void Dispose()
        {
            base.Dispose();
            Canlib.canClose(_Handle);
        }
    }

    /// <summary>
    /// STAND-IN for a User1 UDP controller. The server binds its port on every address, so on one
    /// host it hears its own datagrams: this controller lives in a network namespace that it makes
    /// (as root, with ip), joined to the host by a veth pair, 198.18.213.1 here and 198.18.213.2 there.
    /// Its socket is made on a thread that entered the namespace by setns.
    /// </summary>
    internal sealed class UdpController : Controller
    {
        private const string Ns = "robotics-test";
        public const string Ip = "198.18.213.2";
        private UdpClient _Udp;
        private readonly int _Port;

        [DllImport("libc", SetLastError = true)]
        private static extern int setns(IntPtr fd, int nstype);

        public UdpController(int port, Func<byte[], byte[]> answer) : base(answer)
        {
            _Port = port;
            RemoveNs();
            Server.Run("ip", $"netns add {Ns}");
            Server.Run("ip", $"link add rtest0 type veth peer name rtest1 netns {Ns}");
            Server.Run("ip", "addr add 198.18.213.1/30 dev rtest0");
            Server.Run("ip", "link set rtest0 up");
            Server.Run("ip", $"-n {Ns} addr add {Ip}/30 dev rtest1");
            Server.Run("ip", $"-n {Ns} link set rtest1 up");

            var error = "";
            var thread = new Thread(() =>
            {
                using (var ns = File.OpenHandle($"/var/run/netns/{Ns}"))
                {
                    if (setns(ns.DangerousGetHandle(), 0x40000000) != 0) // CLONE_NEWNET
                        error = "setns failed: " + Marshal.GetLastPInvokeError();
                    else
                        _Udp = new UdpClient(port);
                }
            });
            thread.Start();
            thread.Join();
            Assert.True(_Udp != null, error);
            Start();
        }

        protected override byte[] Receive()
        {
            if (!_Udp.Client.Poll(100000, SelectMode.SelectRead))
                return null;
            var from = new IPEndPoint(IPAddress.Any, 0);
            return _Udp.Receive(ref from);
        }

        /// <summary>
        /// Replies go to the host end on the server's port, not to the port they came from.
        /// </summary>
        public override void Send(byte[] data) => _Udp.Send(data, data.Length, new IPEndPoint(IPAddress.Parse("198.18.213.1"), _Port));

        public override void Dispose()
        {
            base.Dispose();
            _Udp.Dispose();
            RemoveNs();
        }

        private static void RemoveNs()
        {
            Server.Run("ip", $"netns del {Ns}", false);
            Server.Run("ip", "link del rtest0", false);
        }
    }
}
