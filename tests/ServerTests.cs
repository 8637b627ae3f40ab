/*
 * Tests drive the server's model through its events. Handlers record what fires into concurrent
 * queues or release semaphores, and the test waits on those for up to five seconds, because the
 * events arrive from other threads. Each test removes its handlers and resets the switches it set
 * in finally, since the tests share Server.Model. The ShutDown helper sends a shutdown frame
 * through a short-lived client.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;
using ZalmeVan;

namespace Robotics.Tests
{
    /// <summary>
    /// What the window hangs on the model: users of a channel, shutdown and logging.
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// ShutDown kills only with no users left; ShutDownForce always; so does the last user's
        /// drop. Events tell the window whether a channel was opened and how many users remain.
        /// </summary>
        [Fact]
        public void TwoClientsShareAChannelThatLastsUntilBothAreGone()
        {
            // added keeps each addChannel flag in arrival order and removed keeps each
            // remaining-user count; both are compared whole at the end.
            var added = new ConcurrentQueue<bool>();
            var removed = new ConcurrentQueue<int>();
            // Each Wait consumes one kill request, so a CurrentCount of 0 at the end proves no
            // kill request fired beyond the ones awaited.
            var kills = new SemaphoreSlim(0);
            var ignored = new SemaphoreSlim(0);
            Action<SocketMessageData, bool> onAdded = (_, addChannel) => added.Enqueue(addChannel);
            Action<SocketMessageData, int> onRemoved = (_, numOfUsers) => removed.Enqueue(numOfUsers);
            Action onKill = () => kills.Release();
            // Released only by the debug entry for a plain ShutDown that is refused while a client
            // is still open.
            Action<DebugLogEntry> onDebug = e => { if (e.Event.Contains("Ignored due to active clients")) ignored.Release(); };
            Server.Model.OnClientAdded += onAdded;
            Server.Model.OnClientRemoved += onRemoved;
            Server.Model.OnKillRequest += onKill;
            Server.Model.OnLogDebug += onDebug;
            try
            {
                // With no client open, the plain ShutDown is expected to request a kill at once.
                ShutDown("ShutDown");
                Assert.True(kills.Wait(5000));

                // Both clients use this one connection string, so the second joins the first's
                // channel, and added records true and then false.
                const string conn = "Can!@!10!@!1000000!@!6!@!66!@!65!@!6";
                using (var controller = new CanController(6, _ => Controller.CanValue100))
                using (var first = new Client(conn))
                using (var second = new Client(conn))
                {
                    Assert.StartsWith("OpenEnded_", first.Open());
                    Assert.StartsWith("OpenEnded_", second.Open());
                    Assert.Equal(0, ignored.CurrentCount);
                    // Closing the first leaves one user: removed gets 1 and the second still gets
                    // replies.
                    first.Close();
                    Assert.Equal("100>\r", second.Send("XSP,1,1"));

                    // With a user left, the plain ShutDown is only logged as ignored, with no kill
                    // request.
                    ShutDown("ShutDown");
                    Assert.True(ignored.Wait(5000));
                    // ShutDownForce requests a kill despite the open user, yet the channel keeps
                    // answering, as the next send shows.
                    ShutDown("ShutDownForce");
                    Assert.True(kills.Wait(5000));
                    Assert.Equal("100>\r", second.Send("XSP,1,1"));

                    // Dropping the last user brings the third kill request and a removed count of
                    // 0.
                    second.Dispose();
                    Assert.True(kills.Wait(5000));
                    Assert.Equal(0, kills.CurrentCount);
                }
                Assert.Equal(new[] { true, false }, added);
                Assert.Equal(new[] { 1, 0 }, removed);
            }
            finally
            {
                Server.Model.OnClientAdded -= onAdded;
                Server.Model.OnClientRemoved -= onRemoved;
                Server.Model.OnKillRequest -= onKill;
                Server.Model.OnLogDebug -= onDebug;
            }
        }

        /// <summary>
        /// OnLog follows IsActivateLog; the Ethernet link's extended debug entries follow
        /// GlobalLogger.ExtendedLogEnabled alone.
        /// </summary>
        [Fact]
        public void LogEntriesFollowTheirSwitches()
        {
            var log = new ConcurrentQueue<LogEntry>();
            var debug = new ConcurrentQueue<DebugLogEntry>();
            Action<LogEntry> onLog = log.Enqueue;
            Action<DebugLogEntry> onDebug = debug.Enqueue;
            Server.Model.OnLog += onLog;
            Server.Model.OnLogDebug += onDebug;
            try
            {
                using (var controller = new EthernetController(_ => Controller.EthernetValue100))
                using (var client = new Client(controller.Conn))
                {
                    Server.Model.IsActivateLog = true;
                    var open = client.Open();
                    Assert.Equal("100>\r", client.Send("XSP,1,1"));
                    var expected = new[] { "Tx: Open Communicator", "Rx: " + open.TrimEnd('\r'), "Tx: XSP,1,1", "Rx: 100>" };
                    Assert.Equal(expected, log.Select(e => e.MessageStr));
                    Assert.DoesNotContain(debug, e => e.Source == "Ethernet Wrapper");

                    Server.Model.IsActivateLog = false;
                    GlobalLogger.ExtendedLogEnabled = true;
                    log.Clear();
                    Assert.Equal("100>\r", client.Send("XSP,1,1"));
                    Assert.Empty(log);
                    Assert.Contains(debug, e => e.Source == "Ethernet Wrapper" && e.Event == "00-00-00-00-64-3E");
                    client.Close();
                }
            }
            finally
            {
                // These switches outlive the test, so they are reset before the handlers go.
                Server.Model.IsActivateLog = false;
                GlobalLogger.ExtendedLogEnabled = false;
                Server.Model.OnLog -= onLog;
                Server.Model.OnLogDebug -= onDebug;
            }
        }

        /// <summary>
        /// A throwaway client sends one frame and is disposed; Write is used rather than Send, so
        /// no reply is read.
        /// </summary>
        private static void ShutDown(string type)
        {
            using (var client = new Client("ShutDown"))
                client.Write($"ShutDown#@#{type}#@#1000#@#Close Communicator>\r");
        }
    }
}
