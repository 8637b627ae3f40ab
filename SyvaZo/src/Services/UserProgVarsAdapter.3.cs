/*
 * Replaces user-program task names and global-variable names in outgoing messages with the
 * controller's task numbers and allocated addresses. Refresh must run first: it queries program
 * status and program info, parses the header with HeaderParser and fills both maps. Until it does,
 * the maps are empty and messages pass through unchanged. AdaptUserProgMessage splits a bulk
 * message into parts, substitutes names in each part and rejoins them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyvaZo.InternalServices;

namespace SyvaZo.Services
{
    public class UserProgVarsAdapter 
    {
        public Dictionary<string, int> TaskNames { get; } = new Dictionary<string, int>();
        public Dictionary<string, string> GlobalVars { get; } = new Dictionary<string, string>();

        public string Refresh(CommAPI api)
        {
            this.Clear();
            if (!api.IdentityContainer.UserProgVarNames_Supported)
                return "";

            var progStat = api.SendReceive(new SyvaZoMessage("AProgStat[1]"));
            if (progStat.IsError)
                return ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(progStat);

            // A reply of "-1" ends the refresh with empty maps and no error.
            if (progStat.MsgReceived == "-1")
                return "";

            var progInfo = api.SendReceive(new SyvaZoMessage("AProgInfo"));
            if (progInfo.IsError)
                return ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(progInfo);

            var hp = new HeaderParser(progInfo.MsgReceived);
            if (hp.CheckSum == -1)
                return "Error parsing User Program header: " + hp.Date;

            // When a name repeats, the first task or array element keeps the mapping.
            foreach (var t in hp.Tasks)
            {
                if (!TaskNames.ContainsKey(t.Name))
                    TaskNames.Add(t.Name, t.Number);
            }

            foreach (var v in hp.GlobalVars)
            {
                foreach (var kvp in v.Targets)
                {
                    if (!GlobalVars.ContainsKey(kvp.Key))
                        GlobalVars.Add(kvp.Key, kvp.Value);
                }
            }
            return "";
        }

        public SyvaZoMessage AdaptUserProgMessage(SyvaZoMessage message)
        { 
            var sb = new StringBuilder();  
            var msgs = message.Message.Split(CommCommons.BulkTxSplit, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < msgs.Length; i++)
            { 
                this.AdaptMessage(msgs[i], sb);

                if (msgs.Length > 1 && i != msgs.Length - 1)
                    sb.Append(CommCommons.BulkTxSplit[0]); 
            }

            return new SyvaZoMessage(message.OnReplyReceived, sb.ToString(), message.MessageType, message.TimeoutMs); 
        }

        /// <summary>
        /// The separator is ',' if one appears after the first character, otherwise '='. Both parts
        /// are trimmed, so "myVar = 5" with myVar mapped to "X[10]" becomes "X[10]=5". A message
        /// with more than one separator, or with a left part shorter than two characters, is copied
        /// unchanged.
        /// </summary>
        private void AdaptMessage(string msg, StringBuilder sb)
        {
            var c = msg.IndexOf(',') > 0 ? ',' : msg.IndexOf('=') > 0 ? '=' : '\0';
            if (c == 0)
            {
                // This is a "simpler" message (query or command) without parameters set (no ',' nor '=').
                sb.Append(this.GlobalVars.ContainsKey(msg) ? this.GlobalVars[msg] : msg);
                return;
            }

            var spl = msg.Split(new[] { c }).Select(d => d.Trim()).ToArray();
            if (spl.Length != 2 || spl[0].Length < 2)
            {
                // Control goes here when the message contains ',' or '=' only as a part of its string value.
                sb.Append(msg);
                return;
            }

            // For a ProgRun command, counted from its second character, the right side is a task
            // name that is replaced by its number. For example, "AProgRun,Main" becomes
            // "AProgRun,1" when Main is task 1.
            if (spl[0].Substring(1).ToLower().StartsWith("progrun"))
            {
                sb.Append(spl[0])
                  .Append(c)
                  .Append(this.TaskNames.ContainsKey(spl[1]) ? this.TaskNames[spl[1]].ToString() : spl[1]);
            }
            else
            {
                var ssp0 = this.GlobalVars.ContainsKey(spl[0]) ? this.GlobalVars[spl[0]] : spl[0];
                sb.Append(ssp0).Append(c).Append(spl[1]);
            }
        }

        public void Clear()
        {
            this.TaskNames.Clear();
            this.GlobalVars.Clear();
        }
    }
}
