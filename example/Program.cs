extern alias Server;
using System;
using System.Threading;
using Server::ZalmeVan;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Example
{
    /// <summary>
    /// A program using the library on a simulated controller. It hosts the server as the window
    /// does, with simulation allowed on the .par file named on its command line, then sends each
    /// line of standard input to the controller and prints the reply.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: SyvaZoExample <simulator .par file>");
                return 2;
            }

            var server = new AACommServerModel { AllowSim = true, SimParamsFile = args[0] };

            var api = new CommAPI();
            ConnectResult result = api.Connect(new ConnectionData { Name = "Example", CommChannelType = ChannelType.Simulator });
            if (result != ConnectResult.Success)
            {
                Console.Error.WriteLine($"Connect: {result}");
                return 1;
            }

            string line;
            while ((line = Console.ReadLine()) != null)
                Console.WriteLine(api.SendReceive(new SyvaZoMessage(line)).MsgReceived);

            // The server writes the .par back when it closes the channel: wait for that.
            using (var closed = new ManualResetEventSlim())
            {
                server.OnClientRemoved += (msg, users) => { if (users == 0) closed.Set(); };
                api.Disconnect();
                closed.Wait(5000);
            }
            return 0;
        }
    }
}
