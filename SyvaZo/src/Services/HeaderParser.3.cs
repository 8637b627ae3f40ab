/*
 * Parses the controller's reply to an AProgInfo request into a checksum, date, file name, info
 * lines, tasks, functions and global variables. HeaderParser splits the reply on carriage returns
 * and reads seven fixed header lines. It then uses the character offsets those lines hold to cut
 * the info, task/function and global-variable blocks out of the original string. Each task or
 * function line becomes a TaskFunc and each variable line a GlobalVar, with array variables
 * expanded to one entry per element. The HeaderParser constructor catches any parse error and
 * marks the result with CheckSum -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyvaZo.Services
{
    // Header of program file received from the controller when calling AProgInfo
    public class TaskFunc
    {
        public const char TC = 'T';
        public const char FC = 'F';

        public const string EventStart = "E#";
        public const string NameStart = "N:";

        public bool IsTask { get; }
        public string Name { get; }
        public int Number { get; }
        public int Event { get; }
        public int Address { get; }

        public TaskFunc(bool isTask, string name, int number, int eventNum)
        {
            this.IsTask = isTask;
            this.Name = name;
            this.Number = number;
            this.Event = eventNum;
        }

        internal TaskFunc(string headerLine)
        {
            this.IsTask = headerLine[0] == TC;
            this.Number = HeaderParser.GetInt(headerLine.Substring(1, 3));
            this.Address = HeaderParser.GetInt(headerLine.Substring(headerLine.IndexOf(HeaderParser.AddressChar) + 1, 6));
            this.Event = this.IsTask ? 0 : HeaderParser.GetInt(headerLine.Substring(headerLine.IndexOf(EventStart, StringComparison.InvariantCulture) + EventStart.Length, 3));
            this.Name = headerLine.Substring(headerLine.IndexOf(NameStart, StringComparison.InvariantCulture) + NameStart.Length);
            var trm = this.Name.IndexOf(HeaderParser.NamePadChar);
            if (trm >= 0)
                this.Name = this.Name.Remove(trm);
        }

        public string ToInfoString()
        {
            string jnk = this.Event > 0 ? $" (Event #{Event})" : "";
            return $"{(this.IsTask ? "Task" : "Func")} #{this.Number}: '{this.Name}'{jnk}";
        }
        public override string ToString()
        {
            return ToInfoString();
        }
    }


    // Header of program file received from the controller when calling AProgInfo
    public class GlobalVar
    {
        public const char VC = 'V';

        public string Name { get; }
        public Dictionary<string, string> Targets { get; }

        private readonly string _Alloc;

        /// <summary>
        /// The name runs from the second character up to the first '$'; a line without '$' throws
        /// here, and HeaderParser turns that into its error result. The target follows '@' and is
        /// cut at its first '$'.
        /// </summary>
        internal GlobalVar(string headerLine)
        {
            var trm = headerLine.IndexOf(HeaderParser.NamePadChar);

            this.Name = headerLine.Substring(1, trm - 1);
            var allocAddrStart = headerLine.IndexOf(HeaderParser.AddressChar);
            var targetStr = headerLine.Substring(allocAddrStart + 1);

            trm = targetStr.IndexOf(HeaderParser.NamePadChar);
            if (trm > 0)
                targetStr = targetStr.Remove(trm);

            var splitName = this.Name.Split(new[] { '[' });
            if (splitName.Length == 1)
            {
                this.Targets = new Dictionary<string, string>() { { this.Name, targetStr } };
                _Alloc = targetStr;
                return;
            }

            // For "arr[2][3]" the split yields "arr", "2]" and "3]", so dims is [2, 3]; a target
            // "X[10]" gives base "X" and start 10, and _Alloc becomes "X[10-15]".
            string alloc = splitName[0];
            var dims = new List<int>();
            for (int i = 1; i < splitName.Length; i++)
            {
                dims.Add(int.Parse(splitName[i].TrimEnd(new []{']'})));
            }

            var allocStart = targetStr.IndexOf('[');
            var targetEnd = targetStr.IndexOf(']');
            var target = targetStr.Substring(0, allocStart);
            var targetStart = int.Parse(targetStr.Substring(allocStart + 1, targetEnd - allocStart - 1));
            this.Targets = ParseMultiDimDefine(alloc, dims, target, targetStart);
            _Alloc = $"{target}[{targetStart}-{targetStart + Targets.Count - 1}]";
        }

        /// <summary>
        /// Maps each element of a row-major array to consecutive target slots, using 1-based
        /// indices. For element i and dimension j, the index is (i % product of dims from j on) /
        /// (product of dims after j). With dims [2, 3], target "X" and start 10, i = 2 gives
        /// arr[1][3] -&gt; X[12] and i = 3 gives arr[2][1] -&gt; X[13]. Empty dims give one entry
        /// without brackets.
        /// </summary>
        public static Dictionary<string, string> ParseMultiDimDefine(string name, List<int> arrDims, string target, int allocStart)
        {
            int totalElements = 1;

            for (int i = 0; i < arrDims.Count; i++)
            {
                totalElements *= arrDims[i];
            }

            Dictionary<string, string> ret = new Dictionary<string, string>();
            for (int i = 0; i < totalElements; i++)
            {
                string el = "";
                for (int j = 0; j < arrDims.Count; j++)
                {
                    int stepNext = 1;
                    for (int k = j; k < arrDims.Count; k++)
                        stepNext *= arrDims[k];

                    var dim = (i % stepNext) / (stepNext / arrDims[j]);
                    el += $"[{dim + 1}]";
                }
                ret.Add(name + el, $"{target}[{allocStart + i}]");
            }
            return ret;
        }


        public string ToInfoString()
        {
            return this.Name + " : " + _Alloc;
        }

    }


    // Header of program file received from the controller when calling AProgInfo
    public class HeaderParser
    {
        public const char AddressChar = '@';
        public const char NamePadChar = '$';

        public int CheckSum { get; }
        public List<string> InfoLines { get; } = new List<string>();
        public string Date { get; }
        public string FileName { get; }
        public List<TaskFunc> Tasks { get; } = new List<TaskFunc>();
        public List<TaskFunc> Funcs { get; } = new List<TaskFunc>();
        public List<GlobalVar> GlobalVars { get; } = new List<GlobalVar>();
        private static readonly char[] _R = { '\r' };


        public HeaderParser(string header)
        {
            try
            {
                if (string.IsNullOrEmpty(header))
                    throw new Exception("Empty ProgInfo message!");
                var lines = header.Split(_R, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length < 7)
                    throw new Exception($"Wrong ProgInfo message format: {header}");

                this.CheckSum = GetInt(lines[0].Substring(2));
                this.Date = lines[1].Substring(2);
                this.FileName = lines[2].Substring(2);
                int infosStart = GetInt(lines[3].Substring(2));
                int taskStart = GetInt(lines[4].Substring(2));
                int globalStart = GetInt(lines[5].Substring(2));
                int end = GetInt(lines[6].Substring(2)) - 2;

                // With infos at 50, no tasks and globals at 120, the info block covers offsets 50
                // to 119.
                if (infosStart != 0)
                {
                    int infoEnd = taskStart == 0 && globalStart == 0 ? end :
                                  taskStart == 0 ? globalStart - 1 : taskStart - 1;
                    var infoBlock = header.Substring(infosStart, infoEnd - infosStart + 1);
                    this.InfoLines.AddRange(infoBlock.Split(_R, StringSplitOptions.RemoveEmptyEntries));
                }
                if (taskStart != 0)
                {
                    var taskEnd = globalStart == 0 ? end : globalStart - 1;
                    var taskStrings = header.Substring(taskStart, taskEnd - taskStart + 1).Split(_R, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var t in taskStrings)
                    {
                        var parsedTF = new TaskFunc(t);
                        if (parsedTF.IsTask)
                            this.Tasks.Add(parsedTF);
                        else
                            this.Funcs.Add(parsedTF);
                    }
                }
                if (globalStart != 0)
                {
                    var varBlock = header.Substring(globalStart, end - globalStart + 1);
                    foreach (var v in varBlock.Split(_R, StringSplitOptions.RemoveEmptyEntries))
                        this.GlobalVars.Add(new GlobalVar(v));
                }
            }
            catch (Exception e)
            {
                // Callers detect failure through this -1. Date and FileName carry the error text,
                // and all lists are emptied so no partial results remain.
                this.CheckSum = -1;
                this.Date = "Error: " + e.Message;
                this.FileName = "Error: " + e.Message;
                this.InfoLines.Clear();
                this.Tasks.Clear();
                this.Funcs.Clear();
                this.GlobalVars.Clear();
            }
        }

        /// <summary>
        /// Removes the date line from the checksum by subtracting the byte value of each character
        /// of "% ", the date and '\r'. For date "AB" that subtracts 37 + 32 + 65 + 66 + 13 = 213.
        /// </summary>
        public int GetChecksumNoDate()
        {
            var noDate = this.CheckSum;
            var date = "% " + this.Date + _R[0];
            foreach (var d in date)
                noDate -= (byte)d;
            return noDate;
        }

        internal static int GetInt(string line)
        {
            if (!int.TryParse(line, out int t))
                throw new Exception("Failed parsing ProgInfo line: " + line);
            return t;
        }
    }
}
