/*
 * Stands in for a controller by answering commands from an in-memory table of integer parameters
 * loaded from a text file. The constructor reads the file line by line. It keeps comment lines and
 * parameters in _ParametersList in file order and indexes parameters by lower-cased name in
 * _Parameters. Both collections hold the same Parameter objects, so a value set through the
 * dictionary appears when Close writes the list back to the same file. Send treats "name=value" or
 * "name,value" as an assignment and a bare name as a query, and every reply goes to OnMsgReceived
 * ending in ">\r".
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalmeVan.Comms
{
    internal class Communicator_Simulator : ICommunicator
    {
        #region Inner class
        /// <summary>
        /// One line of the parameters file. OriginalParam keeps the name as written, or the whole
        /// raw line for comments, so that Close can rewrite it; a null Value means the parameter
        /// has no value.
        /// </summary>
        private class Parameter
        {
            public bool IsComment { get; }
            public string OriginalParam { get; }
            public int? Value { get; set; }

            public Parameter(string originalParam, int? value, bool isComment)
            {
                this.OriginalParam = originalParam;
                this.Value = value;
                this.IsComment = isComment;
            }
        }
        #endregion //Inner class

        private readonly Dictionary<string, Parameter> _Parameters = new Dictionary<string, Parameter>();
        private readonly List<Parameter> _ParametersList = new List<Parameter>();

        private readonly string _ParamsFile;

        public Communicator_Simulator(Action<string> onMsgReceived, string paramsFile)
        {
            this.OnMsgReceived = onMsgReceived;

            this._ParamsFile = paramsFile;
            // The check comes before the try block, so a missing file throws SIM_1 directly
            // instead of being wrapped in SIM_4.
            if (!File.Exists(paramsFile))
                throw new Exception("ERR SIM_1: Parameters file " + paramsFile + " doesn't exist!");

            try
            {
                using (StreamReader sr = new StreamReader(paramsFile))
                {
                    string line = sr.ReadLine();
                    while (line != null)
                    {
                        string line0 = line;

                        // All tabs and spaces are removed, not only leading and trailing ones, so
                        // "Gain = 5" becomes "Gain=5"; line0 keeps the raw text for comment lines.
                        string [] seps = new[] { "\t", " "};
                        foreach (string sep in seps)
                            line = line.Replace(sep, "");

                        if (!string.IsNullOrEmpty(line))
                        {
                            // If comments, just add it and move on
                            if (line.StartsWith("//"))
                            {
                                Parameter comment = new Parameter(line0, 0, true);
                                _ParametersList.Add(comment);
                            }
                            else
                            {
                                // Variable
                                int? value = null;
                                // Empty entries are dropped, so "Gain=" gives one token and is
                                // stored with no value, while "Gain=5=6" gives three tokens and is
                                // rejected.
                                string[] spl = line.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                                if (spl.Length == 2)
                                {
                                    if (!int.TryParse(spl[1], out var tmp))
                                        throw new Exception("ERR SIM_2: Invalid parameter value: " + line);
                                    value = tmp;
                                }
                                else if (spl.Length != 1)
                                    throw new Exception("ERR SIM_3: Invalid parameter line: " + line);

                                // Names are matched case-insensitively. A repeated name keeps its
                                // first occurrence, and the later line is left out of the file
                                // written by Close.
                                string parName = spl[0].ToLower();
                                if (!_Parameters.ContainsKey(parName))
                                {
                                    // Lines named afwinfo are skipped entirely, so they are also
                                    // missing from the file written by Close.
                                    if (parName != "afwinfo")
                                    {
                                        Parameter par = new Parameter(spl[0], value, false);
                                        _Parameters.Add(parName, par);
                                        _ParametersList.Add(par);
                                    }
                                }
                            }
                        }

                        line = sr.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the read loop, including SIM_2 and SIM_3, is rethrown as
                // SIM_4 with the inner message appended.
                throw new Exception("ERR SIM_4: Failed reading Parameters file " + paramsFile + "\nEx:" + ex.Message);
            }
        }

        public Action<string> OnMsgReceived { get; private set; }

        public int InternalTimeoutMs { get; set; }

        /// <summary>
        /// Nothing needs opening; the table is ready once the constructor has run.
        /// </summary>
        public void Open(SocketMessageData connData) { }

        public void Send(string message) 
        {
            // Only a trailing carriage return is removed, so any other whitespace stays in the
            // command and makes the name unknown.
            message = message.TrimEnd('\r');
            string mlower = message.ToLower();

            string[] spl = mlower.Split(new[] { '=', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly two tokens means an assignment, so "Gain=7" or "gain,7" becomes
            // ["gain","7"]. "a=1,2" gives three tokens and falls through to a lookup of the whole
            // string.
            if (spl.Length == 2)
            {
                HandleAssignment(spl);
                return;
            }

            // Get command
            if (_Parameters.ContainsKey(mlower))
            {
                // A parameter without a value answers a bare "OK>"; otherwise the reply is its
                // number, for example "7>\r".
                Parameter par = _Parameters[mlower];

                // If set - return value
                if (!par.Value.HasValue)
                    OnMsgReceived("OK>\r");
                else
                    OnMsgReceived($"{par.Value}{">\r"}");
                return;
            }

            // The error echoes the message in its original case.
            OnMsgReceived("ERR SIM_5: Unrecognized command: " + message + ">\r");
        }

        private void HandleAssignment(string[] args)
        {
            // Assignment
            if (!_Parameters.ContainsKey(args[0]))
            {
                OnMsgReceived("ERR SIM_6: Unrecognized parameter: " + args[0] + ">\r");
                return;
            }

            if (!int.TryParse(args[1], out int tmp))
            {
                OnMsgReceived("ERR SIM_7: Invalid parameter value: " + args[1] + ">\r");
                return;
            }

            // Only the dictionary entry is changed, but it is the same object held in
            // _ParametersList, so Close saves the new value.
            _Parameters[args[0]].Value = tmp;
            OnMsgReceived("OK>\r");
        }

        public void Close() 
        {
            // The callback is cleared first, so no reply can be delivered after closing, even if
            // writing the file fails.
            OnMsgReceived = null;

            // Dump parameters to the file
            try
            {
                // The file is overwritten in full. Comment lines are restored as read, and
                // parameters are written as name=value, or as the bare name when no value was set.
                using (StreamWriter ser = new StreamWriter($"{_ParamsFile}"))
                {
                    foreach (Parameter pr in _ParametersList)
                    {
                        string val = pr.IsComment || pr.Value == null
                                         ? pr.OriginalParam
                                         : $"{pr.OriginalParam}={pr.Value}";

                        ser.WriteLine(val);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("ERR SIM_8: Failed writing Parameters file " + _ParamsFile + "\nEx:" + ex.Message);
            }
        }

        #region Const
        private const string SIM = "SIM";
        #endregion //Const
    }
}
