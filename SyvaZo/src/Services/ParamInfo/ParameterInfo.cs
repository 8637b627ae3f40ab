/*
 * Holds a parameter's name and its per-index descriptions, and resolves an index, a bit, or a
 * value to a description.
 */
using System.Collections.Generic;

namespace SyvaZo.Services.ParamInfo
{
    public class ParameterInfo
    {
        public string Name { get; set; }

        public Dictionary<int, ParameterIndexInfo> Indexes { get; set; }

        /// <summary>
        /// Each overload returns null as soon as a map along the path is null or lacks the key,
        /// leaving the fallback to the caller.
        /// </summary>
        public ParameterDescription TryResolve(int index)
        {
            if (Indexes == null || !Indexes.TryGetValue(index, out var ii))
            {
                return null;
            }
            return ii.IndexDesc;
        }

        public ParameterDescription TryResolve(int index, byte bit)
        {
            if ((Indexes == null) || !Indexes.TryGetValue(index, out var ii) || (ii.Bits == null) || !ii.Bits.TryGetValue(bit, out var pd))
            {
                return null;
            }
            return pd;
        }

        public ParameterDescription TryResolve(int index, int value)
        {
            if ((Indexes == null) || !Indexes.TryGetValue(index, out var ii) || (ii.Values == null) || !ii.Values.TryGetValue(value, out var pd))
            {
                return null;
            }
            return pd;
        }
    }
}
