/*
 * Keeps name maps for the running user program's tasks and global variables and rewrites outgoing
 * messages with them. Refresh clears the maps, checks the connection and firmware feature, asks
 * the controller whether a program runs, then reads its header and parses it with HeaderParser.
 * AdaptUserProgMessage splits bulk messages, rewrites each part and returns a new message. Until
 * Refresh has filled the maps, messages pass through with at most separator and whitespace
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyvaZo.InternalServices;

namespace SyvaZo.Services
{
	/// <summary>
	/// Replace user program names to the original numbers when necessary.
	/// </summary>
	public class UserProgVarsAdapter
	{
		/// <summary>
		/// Task name to task number; with duplicate names the first one wins.
		/// </summary>
		public Dictionary<string, int> TaskNames { get; } = new Dictionary<string, int>();

		/// <summary>
		/// Variable or array-element name to allocation target, for example "A[2][2]" to
		/// "alloc[14]".
		/// </summary>
		public Dictionary<string, string> GlobalVars { get; } = new Dictionary<string, string>();

		/// <summary> ret error description </summary>
		public string Refresh(CommAPI api)
		{
			// Clearing first means every early return leaves empty maps, so names from an earlier
			// program are never applied.
			Clear();

			if (!api.IsConnected)
				return "SyvaZo API is not connected";

			// An empty string means success, including the cases with no names to load.
			if (!api.IdentityContainer.Features_01.UserProgVarNames_Supported)
				return ""; // old fw - no names.

			// Check if user program running
			var aps = api.SendReceive(new SyvaZoMessage("AProgStat[1]"));
			if (aps.IsError)
				return ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(aps);
			// A reply of "-1" means no program runs.
			if (aps.MsgReceived == "-1")
				return ""; // user prog not running, no names

			var pInfoAC = api.SendReceive(new SyvaZoMessage("AProgInfo"));
			if (pInfoAC.IsError)
				return ControllerErrorInterpreter.Instance.GetErrorDescriptionBySyvaZoEventArgs(pInfoAC);

			var parser = new HeaderParser(pInfoAC.MsgReceived);
			// CheckSum -1 marks a failed parse, and Date then carries the error text.
			if (parser.CheckSum == -1)
				return "Error parsing User Program header: " + parser.Date;

			foreach (var task in parser.Tasks)
			{
				if (!TaskNames.ContainsKey(task.Name))
					TaskNames.Add(task.Name, task.Number);
			}
			
			foreach (var gVar in parser.GlobalVars)
			{
				foreach(var name_target in gVar.Targets)
				if (!GlobalVars.ContainsKey(name_target.Key))
					GlobalVars.Add(name_target.Key, name_target.Value);
			}

			return "";
		}

		public SyvaZoMessage AdaptUserProgMessage(SyvaZoMessage message)
		{
			var sb = new StringBuilder();
			string[] msgs;
				// Splits on every character of BulkTxSplit and drops empty parts; the parts are
				// rejoined with the first character only.
				msgs = message.Message.Split(CommCommons.BulkTxSplit, StringSplitOptions.RemoveEmptyEntries);

			for (int mIndex = 0; mIndex < msgs.Length; mIndex++)
			{
				AdaptMessage(msgs[mIndex], sb);

				if (msgs.Length > 1 && mIndex != msgs.Length - 1) // if bulk, adding splitter
					sb.Append(CommCommons.BulkTxSplit[0]);
			}

			// since the SyvaZo.CommManager is usually use the message string
			// that registered in the reply received event, we have to have a new message obj.
			return new SyvaZoMessage(message.OnReplyReceived, sb.ToString(), message.MessageType, message.TimeoutMs);
		}

		public void Clear()
		{
			TaskNames.Clear();
			GlobalVars.Clear();
		}

		private void AdaptMessage(string msg, StringBuilder sb)
		{
			// Parse only the messages that sets program variable value
			char eqChar = msg.IndexOf(',') > 0 ? ',' :
							msg.IndexOf('=') > 0 ? '=' : (char)0;

			// A comma takes precedence over '='; a separator at index 0 doesn't count.
			if (eqChar == '\0')
			{
				// if this string is not set command just try to replace the global var name if so.
				string name;
				// A message without a separator is treated as one whole name: "MyVar" is replaced
				// by its target if known.
				sb.Append(GlobalVars.TryGetValue(msg, out name) ? name : msg);
				return;
			}

			// Whitespace around the separator is trimmed and is not written back.
			string[] splitted = msg.Split(eqChar).Select(d => d.Trim()).ToArray();
            // Messages with more than one separator, or a left side under two characters, are
            // passed unchanged.
            if (splitted.Length != 2 || splitted[0].Length < 2)
			{
				sb.Append(msg);
				return; // odd but unimplemented command? (not checked)
			}

			// If is task, no need to check the ProgVar
			if (splitted[0].Substring(1).StartsWith("ProgRun", StringComparison.OrdinalIgnoreCase))
			{
				// The first character is skipped before testing for "ProgRun". A known task name
				// on the right is replaced by its number: "XProgRun=Main" with Main as task 2
				// gives "XProgRun=2".
				int taskNum;
				var found = TaskNames.TryGetValue(splitted[1], out taskNum);
				sb.Append(splitted[0]).Append(eqChar).Append(found ? taskNum.ToString() : splitted[1]);
				return;
			}

			string gName;
			// For other set commands only the left-side name is replaced; the value is kept as
			// written.
			var replaced = GlobalVars.TryGetValue(splitted[0], out gName) ? gName : splitted[0];
			sb.Append(replaced).Append(eqChar).Append(splitted[1]);
		}
	}
}
