/*
 * Parses the program-info text of a running user program. The header starts with lines prefixed "%
 * " holding the checksum, date, file name and character offsets into the header where the info,
 * task/function and global-variable sections start. Each section runs to the next non-zero offset,
 * is split on '\r' and is handed to TaskFunc or GlobalVar. Any failure is caught in the
 * constructor, which sets CheckSum to -1, puts the message into Date and FileName and empties
 * every list, so callers test CheckSum.
 */
using System; 
using System.Collections.Generic; 


namespace SyvaZo.Services
{
	public class HeaderParser 
	{
		#region Parsed block
		public int CheckSum { get; }

		public string Date { get; }

		public string FileName { get; }

		public List<string> InfoLines
		{
			get;
		} = new List<string>();

		public List<TaskFunc> Tasks { get; } = new List<TaskFunc>();

		public List<TaskFunc> Funcs { get; } = new List<TaskFunc>();

		public List<GlobalVar> GlobalVars { get; } = new List<GlobalVar>();
		#endregion Parsed block
		
		#region Parsing constants
		public const char AddressChar = '@';
		public const char NamePadChar = '$';
		private const string PtrPrefix = "% ";
		#endregion Parsing constants

		public HeaderParser(string header)
		{
			try
			{
				if (string.IsNullOrEmpty(header))
					throw new Exception("Empty ProgInfo message!");

				// The offsets read below index the whole header string, not these lines.
				string[] lines = header.Split(_R, StringSplitOptions.RemoveEmptyEntries);
				var pointersLines = CountPointerLines(lines);

				int GetPointer(int lineIndex) { return GetInt(lines[lineIndex].Substring(PtrPrefix.Length)); }

				// With nine or more pointer lines, index 6 is the function start and index 7 the
				// end; with eight, index 6 is the end and the function start counts as absent (0).
				if (pointersLines < 8)
					throw new Exception("Wrong ProgInfo message format: " + header);

				int bld = GetPointer(0);
				CheckSum = bld;
				Date = lines[1].Substring(PtrPrefix.Length);
				FileName = lines[2].Substring(PtrPrefix.Length);
				int infoStart = GetPointer(3);
				int taskStart = GetPointer(4);
				int varsStart = GetPointer(5);
				bool changeFuncs = pointersLines >= 9;
				int funcStart = changeFuncs ? GetPointer(6) : 0;
				int funcEnd = (changeFuncs ? GetPointer(7) : GetPointer(6)) - 1;
			
				#region Info lines

				// Zero offsets mean absent sections, so each section ends at the next non-zero
				// later offset: with taskStart 0 the info runs to varsStart.
				foreach (var infoLine in ParseSection(header, infoStart, FirstNonZero(taskStart, varsStart, funcStart, funcEnd)))
					InfoLines.Add(infoLine);
				#endregion Info lines
				#region Tasks and Funcs

				foreach (var line in ParseSection(
					header, taskStart, FirstNonZero(varsStart, funcStart, funcEnd)))
				{
					var taskFunc = new TaskFunc(line);
					if (taskFunc.IsTask)
						Tasks.Add(taskFunc);
					else
						Funcs.Add(taskFunc);
				}
				#endregion Tasks and Funcs

				#region Global vars

				foreach (var line in ParseSection(header, varsStart, FirstNonZero(funcStart, funcEnd)))
					GlobalVars.Add(new GlobalVar(line));
				#endregion Global vars
			}
			catch(Exception ex)
			{
				CheckSum = -1;
				Date = "Error: " + ex.Message;
				FileName = "Error: " + ex.Message;
				InfoLines.Clear();
				Tasks.Clear();
				Funcs.Clear();
				GlobalVars.Clear();
			}
		}

		/// <summary>
		/// Subtracts the byte value of each character of the date line, as it sits in the header
		/// ("% " + date + '\r'), from CheckSum. Each char is cast to byte, so only its low 8 bits
		/// count.
		/// </summary>
		public int GetChecksumNoDate()
		{
			int checkSum = CheckSum;
			string dateStr = PtrPrefix + Date + '\r';
			for (int i = 0; i < dateStr.Length; i++)
			{
				var c = dateStr[i];
				checkSum -= (byte)c;
			}
			return checkSum;
		}
		
		/// <summary>
		/// Throws with the offending text so the constructor's catch can report it.
		/// </summary>
		internal static int GetInt(string line)
		{
			int result;
			if (!int.TryParse(line, out result))
				throw new Exception("Failed parsing ProgInfo line: " + line);

			return result;
		}

		#region Local Methods
		private static readonly char[] _R = new[] { '\r' };

		/// <summary>
		/// Counts only the unbroken run of "% " lines at the start; the first other line ends the
		/// pointer block.
		/// </summary>
		private static int CountPointerLines(string[] lines)
		{
			int result = 0;
			foreach (var line in lines)
			{
				if (!line.StartsWith(PtrPrefix))
					break;

				result++;
			}
			return result;
		}

		/// <summary>
		/// Returns the first non-zero value, or the last one (then 0) if all are zero: (0, 0, 120)
		/// gives 120.
		/// </summary>
		private static int FirstNonZero(params int[] values)
		{
			foreach (var v in values)
			{
				if (v != 0)
					return v;
			}

			return values[values.Length-1];
		}

		private static IEnumerable<string> ParseSection(string header, int start, int end)
		{
			// Offset 0 marks an absent section; the end is clipped to the header length and empty
			// lines are dropped.
			if (start == 0 || start >= header.Length)
				yield break;

			end = Math.Min(end, header.Length);
			if (start >= end)
				yield break;

			string sect = header.Substring(start, end - start);
			var lines = sect.Split(_R, StringSplitOptions.RemoveEmptyEntries);
			foreach (var l in lines)
				yield return l;
		}
		#endregion Local Methods
	}
}
