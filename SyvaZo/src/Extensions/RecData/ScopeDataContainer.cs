/*
 * Turns a scope upload reply into one time-stamped list of points per signal. The constructor
 * parses the reply with PacketDataParser, choosing 64-bit handling from the controller's features.
 * It then hands each packet's values to the signals in order, using the packet header as the time.
 */
using System.Collections.Generic;
using SyvaZo.InternalServices;
using SyvaZo.Services;

namespace SyvaZo.Extensions.RecData
{
    public class ScopeDataPoint
    {
        public int Time { get; }
        public double Value { get; }

        internal ScopeDataPoint(int time, double value)
        {
            Time = time;
            Value = value;
        }
    }

    public class ScopeDataContainer
    {
        public IReadOnlyList<IReadOnlyList<ScopeDataPoint>> Data { get; }
        public int NumOfSignals { get; }
        public int PointsPerPacket { get; }

        public ScopeDataContainer(AACommEventArgs e, IReadOnlyList<MessageData> signalsData, CommAPI api)
        {
            NumOfSignals = signalsData.Count;
            var listPerSignal = new List<List<ScopeDataPoint>>(NumOfSignals);
            for (int i = 0; i < NumOfSignals; i++)
            {
                listPerSignal.Add(new List<ScopeDataPoint>());
            }

            var all64Data = api.IdentityContainer.Features_02.AllStat_64bit_Supported;
            var packets = PacketDataParser.Parse(e, signalsData, all64Data, false);
            foreach (var packet in packets)
            {
                int time = (int)packet.Header;
                // Values beyond the signal count are ignored, and a short packet leaves the later
                // signals one point shorter.
                for (int i = 0; i < packet.Values.Length && i < NumOfSignals; i++)
                {
                    listPerSignal[i].Add(new ScopeDataPoint(time, packet.Values[i]));
                }
            }

            Data = listPerSignal;
            // The number of parsed packets; it equals the points per signal only when every packet
            // fills every signal.
            PointsPerPacket = packets.Count;
        }
    }
}
