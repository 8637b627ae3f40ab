/*
 * Parses one global-variable line of a user program header into a map from each variable name to
 * the allocation target it occupies. A scalar maps one name to one target. An array name with
 * bracketed dimensions is expanded by ParseMultiDimDefine into one entry per element, with
 * consecutive allocation indices. UserProgVarsAdapter merges these maps to rewrite names in
 * outgoing commands.
 */
using System.Collections.Generic;

namespace SyvaZo.Services
{
	public class GlobalVar
	{
		public const char VC = 'V';
		
		public string Name { get; }
		/// <summary>
		/// Summary for ToInfoString only: the target itself, or "alloc[first-last]" for arrays.
		/// </summary>
		private readonly string _Alloc;

		public Dictionary<string,string> Targets { get; }
		
		#region Parsing Program Info message
		// GV0V$sxE5r$@V004$
		internal GlobalVar(string headerLine)
		{
			// The name runs from index 1 to the first '$'; a line without '$' makes Substring
			// throw, and HeaderParser catches that.
			int nameEnd = headerLine.IndexOf(HeaderParser.NamePadChar);
			Name = headerLine.Substring(1, nameEnd-1);

			// The target follows '@' and is cut at its next '$'.
			int addresStart = headerLine.IndexOf(HeaderParser.AddressChar);
			var targetStr = headerLine.Substring(addresStart+1);
			nameEnd = targetStr.IndexOf(HeaderParser.NamePadChar);
			
			if (nameEnd > 0)
				targetStr = targetStr.Remove(nameEnd);

			// "A[2][3]" splits into "A", "2]" and "3]", so every part after the first is one
			// dimension size.
			string[] splitByBrackets = Name.Split('[');
			
			if (splitByBrackets.Length == 1) // non-array
			{
				Targets = new Dictionary<string,string>{{Name, targetStr}}; // {GlobalVarName  --> AllocationName}
				_Alloc = targetStr;
			}
			// global var arrays
			else
			{
				string targetName = splitByBrackets[0];
				var arrDims = new List<int>(); // list to store the array dimensions.

				//store the array dimensions.
				for (int i = 1; i < splitByBrackets.Length; i++)
					arrDims.Add(int.Parse(splitByBrackets[i].TrimEnd(']')));

				//split target string.
				var iBracketStart = targetStr.IndexOf('[');
				// Only the first bracket pair of the target is read; it gives the allocation's
				// first index.
				var iBracketEnd = targetStr.IndexOf(']');
				string allocName = targetStr.Substring(0, iBracketStart);
				int arrayAllocStart = int.Parse(targetStr.Substring(iBracketStart + 1, iBracketEnd - iBracketStart - 1));

				Targets = ParseMultiDimDefine
						(targetName, arrDims, allocName, arrayAllocStart);

				// Dimensions 2x3 starting at 10 give "alloc[10-15]".
				_Alloc = string.Format("{0}[{1}-{2}]", 
					allocName, arrayAllocStart, arrayAllocStart + Targets.Count - 1);
			}
		}

		// MMadF$mvwzw$MMad[1][2]$MMad[3][3]$MMad[18][3]$MMaj[1][2]$@MMad[21]$ & @MMaj[25]$

		/// <summary> Parses multidimensional variable define to a sequence of 1d define of the same arrayAllocStart </summary>
		public static Dictionary<string, string> ParseMultiDimDefine(string name, List<int> arrDims, string target, int allocStart)
		{
			// total number of array elements.
			int totalSize = 1;
			// The product of all dimensions is the number of elements, and so the number of
			// dictionary entries.
			for (int i = 0; i < arrDims.Count; i++)
				totalSize *= arrDims[i];
			
			var paramDefineNames = new Dictionary<string,string>();
			//for each array element get its parameter name and store it in the dictionary.
			for (int cnt = 0; cnt < totalSize; cnt++)
			{
				string indices = "";
				for (int indexToUpdate = 0; indexToUpdate < arrDims.Count; indexToUpdate++)
				{
					int multiple = 1;
					for (int multiplicationRun = indexToUpdate; multiplicationRun < arrDims.Count; multiplicationRun++)
						multiple = multiple * arrDims[multiplicationRun];

					// Row-major with the last index fastest and 1-based. With dims [2,3] and cnt
					// 4: first multiple 6, 4%6/3 = 1 gives [2]; second multiple 3, 4%3/1 = 1 gives
					// [2]; "A[2][2]" maps to target[start+4].
					int index = (cnt % multiple) / (multiple / arrDims[indexToUpdate]);
					indices += $"[{index + 1}]";
				}
				paramDefineNames.Add(name + indices, $"{target}[{allocStart + cnt}]");
			}
			return paramDefineNames;
		}
		#endregion Parsing Program Info message

		/// <summary>
		/// Gives "Name : allocation", for example "A[2][3] : alloc[10-15]".
		/// </summary>
		public string ToInfoString()
		{
			return Name + " : "+ _Alloc;
		}
	}
}
