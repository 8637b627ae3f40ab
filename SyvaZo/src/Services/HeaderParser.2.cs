using System;
using System.Collections.Generic;

namespace SyvaZo.Services
{
    public class HeaderParser
    {
        public const char AddressChar = '@';
        public const char NamePadChar = '$';
        private static readonly char[] _R = new[] { '\r' };

        public int CheckSum { get; }
        public string Date { get; }
        public string FileName { get; }
        public List<string> InfoLines { get; } = new();
        public List<TaskFunc> Tasks { get; } = new();
        public List<TaskFunc> Funcs { get; } = new();
        public List<GlobalVar> GlobalVars { get; } = new();

        public HeaderParser(string header)
        {
            try
            {
                if(string.IsNullOrEmpty(header) ) throw new Exception("Empty ProgInfo message!");
                var lines = header.Split(_R, StringSplitOptions.RemoveEmptyEntries);
                if(lines.Length < 7) throw new Exception("Wrong ProgInfo message format: " + header);
                // The first two characters of each preamble line are skipped before the value is
                // read.
                CheckSum = GetInt(lines[0].Substring(2));// ignore leading '% '
                Date = lines[1].Substring(2); // ignore leading '% '
                FileName = lines[2].Substring(2); // ignore leading '% '
                var si = GetInt(lines[3].Substring(2));
                var sd = GetInt(lines[4].Substring(2));
                var sv = GetInt(lines[5].Substring(2));
                var ed = GetInt(lines[6].Substring(2)) - 2;
                if (si != 0)
                {
                    // A section ends one character before the next present section starts, or at
                    // ed. Example: si=100, sd=0, sv=250 gives e=249, so 150 characters are taken
                    // from offset 100.
                    var e = sd == 0 && sv == 0 ? ed : sd == 0 ? sv - 1 : sd - 1;
                    var info = header.Substring(si, e - si + 1);
                    InfoLines.AddRange(info.Split(_R, StringSplitOptions.RemoveEmptyEntries));
                }
                if (sd != 0)
                {
                    // The task/function section runs up to the variable section, or to ed when
                    // there are no variables.
                    var e = sv == 0 ? ed : sv - 1;
                    var descList = header.Substring(sd, e - sd + 1).Split(_R, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var info in descList)
                    {
                        var tf = new TaskFunc(info);
                        if(tf.IsTask) Tasks.Add(tf);
                        else Funcs.Add(tf);
                    }
                }
                if (sv != 0)
                {
                    var vars = header.Substring(sv, ed - sv + 1).Split(_R, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var info in vars)
                    {
                        GlobalVars.Add(new GlobalVar(info));
                    }
                }
            }
            catch (Exception ex)
            {
                // Get-only properties can still be assigned here because this is the constructor.
                CheckSum = -1;
                Date = "Error: " + ex.Message;
                FileName = "Error: " + ex.Message;
                InfoLines.Clear(); Tasks.Clear(); Funcs.Clear(); GlobalVars.Clear();
            }
        }
        /// <summary>
        /// Subtracts the low byte of each character of the date line ('% ', the date, then '\r')
        /// from CheckSum. Example: Date "A" subtracts 37+32+65+13 = 147.
        /// </summary>
        public int GetChecksumNoDate()
        {
            var cs = CheckSum;
            var d = "% " + Date + "\r";
            for (var i = 0; i < d.Length; i++)
            {
                var c = d[i];
                cs -= (byte)c;
            }
            return cs;
        }

        internal static int GetInt(string line)
        {
            // The thrown exception lands in the constructor's catch, which marks the whole header
            // as failed.
            if(!int.TryParse(line, out var i)) throw new Exception("Failed parsing ProgInfo line: "  + line);
            return i;
        }
    }
}
