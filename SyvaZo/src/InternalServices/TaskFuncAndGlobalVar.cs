namespace SyvaZo.InternalServices
{
    /// <summary>
    /// Class incapsulating data about task/func defined in the controller PROJ_INFO.
    /// </summary>
    internal class TaskFunc
    {
        /// <summary>
        /// A header line starts with 'T' for a task or 'F' for a function; then come a 3-digit
        /// number, '@' with a 6-digit address, "E#" with a 3-digit event (functions only) and "N:"
        /// with a name padded with '$'.
        /// </summary>
        internal const char TC = 'T';
        internal const char FC = 'F';
        internal const string EventStart = "E#";
        internal const string NameStart = "N:";

        public bool IsTask { get; }
        public string Name { get; }
        public int Number { get; }
        public int Event { get; }
        public int Address { get; }

        /// <summary>
        /// Type c'tor. Used for testing and manual testing form.
        /// </summary>
        internal TaskFunc(bool isTask, string name, int number, int eventNum)
        {
            IsTask = isTask;
            Name = name;
            Number = number;
            Event = eventNum;
        }

        /// <summary>
        /// Task/func Object is created from its header line.
        /// </summary>
        internal TaskFunc(string headerLine)
        {
            IsTask = headerLine[0] == TC;
            Number = HeaderParser.GetInt(headerLine.Substring(1, 3));
            Address = HeaderParser.GetInt(headerLine.Substring(headerLine.IndexOf('@') + 1, 6));
            Event = IsTask
                ? 0
                : HeaderParser.GetInt(headerLine.Substring(headerLine.IndexOf(EventStart, System.StringComparison.InvariantCulture) + EventStart.Length, 3));
            Name = headerLine.Substring(headerLine.IndexOf(NameStart, System.StringComparison.InvariantCulture) + NameStart.Length);
            var i = Name.IndexOf('$');
            // Padding from the first '$' onward is removed, also from position 0.
            if (i >= 0)
            {
                Name = Name.Remove(i);
            }
        }

        /// <summary>
        /// Collects all the properties into single text string.
        /// </summary>
        public string ToInfoString()
        {
            // An event of 0, which every task gets, is not printed.
            var eventStr = Event > 0 ? $" (Event #{Event})" : "";
            return $"{(IsTask ? "Task" : "Func")} #{Number}: '{Name}'{eventStr}";
        }
    }

    /// <summary>
    /// Class incapsulating data about global variable defined in the controller PROJ_INFO.
    /// </summary>
    internal class GlobalVar
    {
        internal const char VC = 'V';

        public string Name { get; }
        public string Target { get; }

        /// <summary>
        /// Global variable Object is created from its header line.
        /// </summary>
        internal GlobalVar(string headerLine)
        {
            // The name lies between the leading 'V' and the first '$'; the target follows '@' and
            // is cut at its own '$' padding.
            var endIndex = headerLine.IndexOf('$');
            Name = headerLine.Substring(1, endIndex - 1);
            var addressStart = headerLine.IndexOf('@');
            Target = headerLine.Substring(addressStart + 1);
            endIndex = Target.IndexOf('$');
            if (endIndex > 0)
            {
                Target = Target.Remove(endIndex);
            }
        }
        /// <summary>
        /// Collects all the properties into single text string.
        /// </summary>
        public string ToInfoString()
        {
            return $"{Name} : {Target}";
        }
    }
}
