using System;
using System.Collections.Generic;

namespace SyvaZo.InternalServices
{
    /// <summary>
    /// Class that parses the "proj_info" received from the controller during its construction.
    /// The resulted parsing is stored in the designated properties
    /// </summary>
    internal class HeaderParser
    {
        /// <summary>
        /// The line separator, used with RemoveEmptyEntries so that blank lines are skipped.
        /// </summary>
        private static readonly char[] _R = { '\r' };

        internal const char AddressChar = '@';
        internal const char NamePadChar = '$';

        public int CheckSum { get; }
        public string Date { get; }
        public string FileName { get; }
        public List<string> InfoLines { get; } = new List<string>();
        public List<TaskFunc> Tasks { get; } = new List<TaskFunc>();
        public List<TaskFunc> Funcs { get; } = new List<TaskFunc>();
        public List<GlobalVar> GlobalVars { get; } = new List<GlobalVar>();


        public HeaderParser(string header)
        {
            try
            {
                if (string.IsNullOrEmpty(header))
                {
                    throw new Exception("Empty ProgInfo message!");
                }
                var lines = header.Split(_R, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length < 7)
                {
                    throw new Exception("Wrong ProgInfo message format: " + header);
                }

                CheckSum = GetInt(lines[0].Substring(2));
                Date = lines[1].Substring(2);
                FileName = lines[2].Substring(2);
                var indexOfInfoStart = GetInt(lines[3].Substring(2));
                var indexOfTasksStart = GetInt(lines[4].Substring(2));
                var indexOfVarsStart = GetInt(lines[5].Substring(2));
                // The end offset is moved back two characters. The last present section uses it as
                // its inclusive final index.
                var indexOfEndOfSection = GetInt(lines[6].Substring(2)) - 2;

                if (indexOfInfoStart != 0)
                {
                    var startIndex = indexOfInfoStart;
                    // For example, info at 100, tasks at 0 and variables at 250 make the info
                    // section cover characters 100 to 249.
                    var endIndex = indexOfTasksStart == 0 && indexOfVarsStart == 0 ? indexOfEndOfSection :
                        indexOfTasksStart == 0 ? indexOfVarsStart - 1 : indexOfTasksStart - 1;
                    var str = header.Substring(startIndex, endIndex - startIndex + 1);
                    InfoLines.AddRange(str.Split(_R, StringSplitOptions.RemoveEmptyEntries));
                }
                if (indexOfTasksStart != 0)
                {
                    var startIndex = indexOfTasksStart;
                    var endIndex = indexOfVarsStart == 0 ? indexOfEndOfSection : indexOfVarsStart - 1;
                    var msg = header.Substring(startIndex, endIndex - startIndex + 1);
                    var lns = msg.Split(_R, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var ln in lns)
                    {
                        // Each task-section line is parsed alone. A line starting with 'T' goes to
                        // Tasks and any other line goes to Funcs.
                        var tf = new TaskFunc(ln);
                        if (tf.IsTask)
                        {
                            Tasks.Add(tf);
                        }
                        else
                        {
                            Funcs.Add(tf);
                        }
                    }
                }
                if (indexOfVarsStart != 0)
                {
                    var startIndex = indexOfVarsStart;
                    var endIndex = indexOfEndOfSection;
                    var lns = header.Substring(startIndex, endIndex - startIndex + 1)
                        .Split(_R, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var ln in lns)
                    {
                        GlobalVars.Add(new GlobalVar(ln));
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers can detect a failed parse through CheckSum -1, since the properties are
                // get-only and set only in this constructor.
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
        /// Throws instead of returning a default, so a bad number sends the parse to the error
        /// state in the constructor's catch.
        /// </summary>
        internal static int GetInt(string line)
        {
            int n;
            if (!int.TryParse(line, out n))
            {
                throw new Exception("Failed parsing ProgInfo line: " + line);
            }
            return n;
        }
    }
}
