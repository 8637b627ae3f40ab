/*
 * Defines a static debug sink that AACommServerModel connects to its OnLogDebug, and two entry
 * types for traffic and debug events. Each entry is stamped with local time when created, and
 * ToString formats it as one log line.
 */
using System;

namespace ZalmeVan
{
    public static class GlobalLogger
    {
        /// <summary>
        /// Null until a handler is assigned, and LogDebug does nothing while it is null.
        /// </summary>
        public static Action<string, string> GlobalDebugLog;

        public static bool ExtendedLogEnabled { get; set; }

        public static void LogDebug(string sender, string msg, bool extendedLog = false)
        {
            // Ordinary messages always pass. Ones flagged extendedLog pass only when
            // ExtendedLogEnabled is set.
            if (!extendedLog || ExtendedLogEnabled)
                GlobalDebugLog?.Invoke(sender, msg);
        }
    }

    public class LogEntry
    {
        public bool IsTx { get; }

        public DateTime Time { get; }
        public string Message { get; }
        public string From { get; }
        public string To { get; }
        public int Timeout { get; }
        /// <summary>
        /// The only settable member. It is not assigned here and prints as 0 unless set.
        /// </summary>
        public int Index { get; set; }

        public string MessageStr => (IsTx ? "Tx" : "Rx") + ": " + Message;
        public string FromStr => "From: " + From;
        public string ToStr => "To: " + To;
        /// <summary>
        /// The timeout is shown only for Tx entries. For Rx entries this is an empty string.
        /// </summary>
        public string TimeoutStr => IsTx ? $"TO: {Timeout} ms" : "";

        public LogEntry(bool isTx, string message, string from, string to, int timeout)
        {
            IsTx = isTx;
            Time = DateTime.Now;
            Message = message;
            From = from;
            To = to;
            Timeout = timeout;
        }

        public override string ToString()
        {
            return $"{Time:HH:mm:ss.fff} {Index} {MessageStr}, {FromStr}, {ToStr} {TimeoutStr}";
        }
    }

    public class DebugLogEntry
    {
        public DateTime Time { get; }

        public string Source { get; }
        public string Event { get; }

        public DebugLogEntry(string source, string eventDesc)
        {
            Time = DateTime.Now;
            Source = source;
            Event = eventDesc;
        }

        public override string ToString()
        {
            return $"{Time:HH:mm:ss.fff}\tAt: {Source}:\tEvent: {Event}";
        }
    }
}
