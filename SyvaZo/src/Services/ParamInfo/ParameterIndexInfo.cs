/*
 * Describes one index of a parameter: its own text, plus optional texts keyed by bit number or by
 * value.
 */
using System.Collections.Generic;

namespace SyvaZo.Services.ParamInfo
{
    public class ParameterIndexInfo
    {
        public ParameterDescription IndexDesc { get; set; }

        public Dictionary<byte, ParameterDescription> Bits { get; set; }

        public Dictionary<int, ParameterDescription> Values { get; set; }
    }
}
