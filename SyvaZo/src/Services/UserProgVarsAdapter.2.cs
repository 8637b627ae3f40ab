/*
 * Holds a task-name-to-number map and a global-variable-name-to-target map read from the
 * controller's program header, and uses them to rewrite outgoing messages. Refresh clears both
 * maps, then queries program status and the header and parses it with HeaderParser. It returns an
 * empty string on success or when nothing applies, and error text otherwise. AdaptUserProgMessage
 * splits a bulk message, rewrites each part through AdaptMessage and rejoins the parts. Until
 * Refresh fills the maps, names pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyvaZo.InternalServices;

namespace SyvaZo.Services {
    public class UserProgVarsAdapter {
        public Dictionary<string, int> TaskNames { get; } = new();
        public Dictionary<string, string> GlobalVars { get; } = new();

        public string Refresh(CommAPI api) {
            // Clearing first means every early return leaves both maps empty.
            Clear();
            if (!api.IsConnected) {
                return "AAComm API is not connected";
            }
            if (!api.IdentityContainer.Features_01.UserProgVarNames_Supported)
                return "";
            var resp = api.SendReceive(new AACommMessage("AProgStat[1]"));
            if (resp.IsError) return ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(resp);
            // A status reply of "-1" ends the refresh with empty maps and no error text.
            if (resp.MsgReceived == "-1") return "";
            resp = api.SendReceive(new AACommMessage("AProgInfo"));
            if (resp.IsError) return ControllerErrorInterpreter.Instance.GetErrorDescriptionByAACommEventArgs(resp);
            var progHeader = new HeaderParser(resp.MsgReceived);
            // A CheckSum of -1 is HeaderParser's failure marker, and Date then carries the error
            // message.
            if (progHeader.CheckSum == -1) return "Error parsing User Program header: " + progHeader.Date;
            foreach (var task in progHeader.Tasks) {
                // For duplicate names, the first one read is kept.
                if(!TaskNames.ContainsKey(task.Name))
                    TaskNames.Add(task.Name, task.Number);
            }
            foreach (var gVar in progHeader.GlobalVars) {
                foreach (var target in gVar.Targets) {
                    if(!GlobalVars.ContainsKey(target.Key))
                        GlobalVars.Add(target.Key, target.Value);
                }
            }
            return "";
        }

        /// <summary>
        /// Convert target names to identifiers via ProgInfo header, before sending messages
        /// </summary>
        /// <returns>The resulting message, if bulk message, informs the bulk message for reply sending</returns>
        public AACommMessage AdaptUserProgMessage(AACommMessage message) {
            var sb = new StringBuilder();
            // Empty pieces are dropped, so repeated or trailing separators vanish from the rebuilt
            // message.
            var msgs = message.Message.Split(CommCommons.BulkTxSplit, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < msgs.Length; i++)
            {
                AdaptMessage(msgs[i], sb);
                if (msgs.Length > 1 && i != msgs.Length - 1)
                    sb.Append(CommCommons.BulkTxSplit[0]);
            }
            // The new message keeps the original callback, type and timeout.
            return new AACommMessage(message.OnReplyReceived, sb.ToString(), message.MessageType, message.TimeoutMs);
        }

        public void Clear() {
            TaskNames.Clear();
            GlobalVars.Clear();
        }

        // ASSIGN SEPARATOR,  A Vel, 3, V Pos[1][4]
        // ASSIGN SEPARATOR, Pos[2][1] = 12
        // PROGSTART Test
        private void AdaptMessage(string msg, StringBuilder sb) {
            // A comma after position 0 takes priority. Otherwise '=' after position 0 is used,
            // otherwise there is no separator.
            var sepInd = msg.IndexOf(',');
            var separator = sepInd > 0 ? ',' : msg.IndexOf('=') > 0 ? '=' : '\0';
            if (separator == 0) { // not assignment
                // Without a separator, the whole text is swapped only when it is exactly a known
                // element name, for example "Pos[2][1]" becomes its slot.
                sb.Append(GlobalVars.TryGetValue(msg, out var gVar) ? gVar : msg);
                return;
            }
            var parts = msg.Split(separator).Select(m => m.Trim()).ToArray();
            // Messages with more than one separator, or a left side shorter than 2 characters, are
            // passed through untouched.
            if (parts.Length != 2 || parts[0].Length < 2) {
                sb.Append(msg);
                return;
            }
            // The first character of the left side is skipped, so any one-character prefix before
            // "ProgRun" matches. The right side becomes the task number when the name is known.
            if (parts[0].Substring(1).StartsWith("ProgRun", StringComparison.OrdinalIgnoreCase)) {
                // first check if it is name
                var task = TaskNames.TryGetValue(parts[1], out var r);
                sb.Append(parts[0]).Append(separator).Append(task ? r.ToString() : parts[1]);
                return;
            }
            // if target var can't be resolved, keep as is
            var arg2 = GlobalVars.TryGetValue(parts[0], out var aVar) ? aVar : parts[0];
            // Trimmed parts are rejoined without spaces. Example: "Pos[2][1] = 12" becomes
            // "<slot>=12".
            sb.Append(arg2).Append(separator).Append(parts[1]);
        }
    }
}
