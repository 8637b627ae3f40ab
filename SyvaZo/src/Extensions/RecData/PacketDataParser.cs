/*
 * Splits a bulked packet reply on commas and regroups the tokens into packets: one header followed
 * by one value per configured parameter. Each raw integer is resolved through that parameter's
 * metadata. The packet width comes from the token count, so the metadata list must match it
 * exactly or the whole message is rejected.
 */
using SyvaZo.Services;
using System;
using System.Collections.Generic;

namespace SyvaZo.Extensions.RecData
{
    /// <summary>
    /// One decoded packet from a bulked packet message:
    /// the header and the floating-point values for each requested
    /// parameter, in the order they were configured.
    /// </summary>
    internal class ParsedPacket
    {
        internal long Header { get; }

        internal double[] Values { get; }

        internal ParsedPacket(long header, double[] values)
        {
            Header = header;
            Values = values;
        }
    }

    /// <summary>
    /// Decodes bulked packet messages.
    /// </summary>
    internal static class PacketDataParser
    {
        /// <summary>
        /// Parse a bulked packet message: "&lt;n&gt;,&lt;header&gt;,&lt;v1&gt;,...,&lt;vn&gt;,..." — one
        /// header column followed by one or more fixed-width parameter columns per
        /// packet. Every parameter is resolved through its own metadata, so a packet
        /// can carry parameters of different native types.
        /// </summary>
        internal static List<ParsedPacket> Parse(AACommEventArgs e, IReadOnlyList<MessageData> paramsData, bool doubleSupported, bool floatSupport)
        {
            string[] tokens = e.MsgReceived.Split(',');

            // Token 0 = packet count n; each packet is 1 header + the values.
            int packetCount = int.Parse(tokens[0]);
            var parsed = new List<ParsedPacket>(packetCount);
            // A count of 0 returns the empty list before any division by the packet count.
            if (packetCount == 0)
            {
                return parsed;
            }

            // For example, "2,10,a,b,20,c,d,>" has 8 tokens, giving (8 - 2) / 2 = 3 tokens per
            // packet and 2 values each. Integer division drops any remainder.
            int tokensPerPacket = (tokens.Length - 2) / packetCount; // exclude count + trailing '>'
            int valuesPerPacket = tokensPerPacket - 1;               // exclude the header

            if (paramsData.Count != valuesPerPacket)
            {
                throw new FormatException($"Parameter metadata count ({paramsData.Count}) does not match values per packet ({valuesPerPacket})");
            }

            for (int p = 0; p < packetCount; ++p)
            {
                // For example, with 3 tokens per packet, packet 1 starts at token 4.
                int baseIdx = 1 + (p * tokensPerPacket);  // token 0 = count
                long header = long.Parse(tokens[baseIdx]);

                var values = new double[valuesPerPacket];
                for (int v = 0; v < valuesPerPacket; ++v)
                {
                    // Value v always uses paramsData[v], so each column keeps its own native type.
                    values[v] = FloatHelper.ResolveFloatingPoint(paramsData[v], long.Parse(tokens[baseIdx + 1 + v]), doubleSupported, floatSupport);
                }

                parsed.Add(new ParsedPacket(header, values));
            }

            return parsed;
        }
    }
}
