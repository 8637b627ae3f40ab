/*
 * Turns a bulked logger reply into packets. PacketDataParser splits the reply and resolves every
 * value with its parameter's metadata, and each parsed header becomes the packet id.
 */
using SyvaZo.Services;
using SyvaZo.Shared;
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    /// <summary>
    /// One parsed logger packet: the header value carried in the bulked
    /// message plus the resolved parameter values, strictly in the order
    /// the parameters were configured.
    /// </summary>
    public class LoggerPacket
    {
        public uint Id { get; }

        public IReadOnlyList<double> Values { get; }

        internal LoggerPacket(uint id, double[] values)
        {
            Id = id;
            Values = values;
        }
    }

    /// <summary>
    /// Container for all logger packets uploaded since GetLoggerData was armed.
    /// </summary>
    public class LoggerDataContainer
    {
        public IReadOnlyList<LoggerPacket> Packets { get; }

        /// <summary>
        /// Last packet id found in the message, 0 when there are no packets.
        /// </summary>
        public uint LastPacketId { get; }

        public int PacketCount => Packets.Count;

        public LoggerDataContainer(AACommEventArgs e, IReadOnlyList<MessageData> paramsData, CommAPI api)
        {
            // Double values are supported when the controller supports 64 bit statuses
            bool doubleSupported = api.IdentityContainer.Features_02.AllStat_64bit_Supported;

            // Float resolution is passed as false here, whereas the recording upload passes true.
            List<ParsedPacket> parsed = PacketDataParser.Parse(e, paramsData, doubleSupported, false);

            var packets = new List<LoggerPacket>(parsed.Count);
            foreach (ParsedPacket p in parsed)
            {
                // The parsed header is a long and is narrowed to the uint id.
                packets.Add(new LoggerPacket((uint)p.Header, p.Values));
            }

            Packets = packets;
            // Ids are taken in message order, so this is the last packet's id, not necessarily the
            // largest.
            LastPacketId = packets.Count > 0 ? packets[packets.Count - 1].Id : 0;
        }
    }
}
