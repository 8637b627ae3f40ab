/*
 * Parses one global-variable header line into a display name and a map from each element name to a
 * controller target slot. The constructor takes the name and the '@' target from the line. Array
 * names are expanded by ParseMultiDimDefine, one entry per index combination, into consecutive
 * target slots. ToInfoString then reports either the single target or the slot range.
 */
using System;
using System.Collections.Generic;

namespace SyvaZo.Services
{
    public class GlobalVar
    {
        public const char VC = 'V';

        public string Name { get; }
        public Dictionary<string, string> Targets { get; }

        private readonly string _Alloc;

        internal GlobalVar(string headerLine)
        {
            var dolarInd = headerLine.IndexOf('$');
            // The name starts at index 1, skipping the line's leading character, and ends before
            // the first '$'.
            Name = headerLine.Substring(1, dolarInd - 1);
            var atInd = headerLine.IndexOf('@');
            var targetAlloc = headerLine.Substring(atInd + 1);
            dolarInd = targetAlloc.IndexOf('$');
            // The check is "> 0", so a '$' at position 0 of the target text does not trim it.
            if (dolarInd > 0)
            {
                targetAlloc = targetAlloc.Remove(dolarInd);
            }
            var dimStr = Name.Split('[');
            if (dimStr.Length == 1) // a single variable
            {
                Targets = new Dictionary<string, string> { { Name, targetAlloc } };
                _Alloc = targetAlloc;
                return;
            }
            // multi dims: ex: Pos[2][2] - cut name and dims
            var mainName = dimStr[0];
            var dims = new List<int>();
            for (var i = 1; i < dimStr.Length; i++)
            {
                // Splitting "Pos[2][3]" on '[' gives "Pos", "2]" and "3]", so the dimensions
                // become 2 and 3.
                dims.Add(int.Parse(dimStr[i].TrimEnd(']')));
            }
            // cut target name and allocation start
            var braceIndex = targetAlloc.IndexOf('[');
            var closeBrace = targetAlloc.IndexOf(']');
            var targetName = targetAlloc.Substring(0, braceIndex);
            // For a target such as "V[10]", targetName is "V" and allocStart is 10.
            var allocStart = int.Parse(targetAlloc.Substring(braceIndex + 1, closeBrace - braceIndex - 1));
            Targets = ParseMultiDimDefine(mainName, dims, targetName, allocStart);
            // Example: Pos[2][3] at V[10] yields 6 targets, so _Alloc is "V[10-15]".
            _Alloc = $"{targetName}[{allocStart}-{allocStart + Targets.Count - 1}]";
        }

        /// <summary>
        /// Keys are 1-based and enumerated row-major: the last dimension changes fastest, and slot
        /// allocStart+valNum follows the same order.
        /// </summary>
        public static Dictionary<string, string> ParseMultiDimDefine(string name, List<int> arrDims, string target, int allocStart)
        {
            var totalNValues = 1; // max values
            for (var i = 0; i < arrDims.Count; i++)
            {
                totalNValues *= arrDims[i]; // total values
            }
            Dictionary<string, string> dict = new();
            for (int valNum = 0; valNum < totalNValues; valNum++)
            {
                var s = "";
                for (var dimIdx = 0; dimIdx < arrDims.Count; dimIdx++)
                {
                    var tmp = 1;
                    for (var j = dimIdx; j < arrDims.Count; j++)
                    {
                        tmp *= arrDims[j];
                    }
                    // tmp is the product of this and all later dimensions. Example with dims [2,3]
                    // and valNum 4: for dimIdx 0, tmp is 6 and 4%6/(6/2) gives 1; for dimIdx 1,
                    // tmp is 3 and 4%3/(3/3) gives 1. The key is "Pos[2][2]" and it maps to
                    // allocStart+4.
                    var dimVal = valNum % tmp / (tmp / arrDims[dimIdx]); // key to be used
                    s += $"[{dimVal + 1}]";
                }
                dict.Add(name + s, $"{target}[{allocStart + valNum}]");
            }
            return dict;
        }

        public string ToInfoString()
        {
            return Name + " : " + _Alloc;
        }
    }
}
