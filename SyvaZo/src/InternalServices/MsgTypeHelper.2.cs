/*
 * A fixed table keyed by exact command text gives the MessageType, the timeout in milliseconds and
 * whether the command may appear in a bulk. The constructor is private, so MsgToParams holds the
 * only instances.
 */
using System.Collections.Generic;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
	internal class MsgTypeHelper
	{
		public MessageType Type { get; }
		public int TimeoutMs { get; }
		public bool AllowInBulk { get; }

		/// <summary>
		/// Keys are upper case and compared by the default string comparer, which is
		/// case-sensitive. MOTORON appears in both its =1 and ,1 forms because bulk commands have
		/// their commas turned into '='. RESET uses ResetRequest with 10001 ms, the same value
		/// SendMessage sets when not CI master.
		/// </summary>
		public static Dictionary<string, MsgTypeHelper> MsgToParams { get; } = new Dictionary<string, MsgTypeHelper>
		{
			{ "ABOUT", new MsgTypeHelper(MessageType.Continuous, 20000, false) },
			{ "RECUPLOAD", new MsgTypeHelper(MessageType.Continuous, 20000, false) },
			{ "RECUPLOADA", new MsgTypeHelper(MessageType.Continuous, 20000, false) },
			{ "RECUPLOADB", new MsgTypeHelper(MessageType.Continuous, 20000, false) },
			{ "ALLSTAT", new MsgTypeHelper(MessageType.Continuous, 20000, false) },
			{ "FWINFO", new MsgTypeHelper(MessageType.Continuous, 20000, false) },
			{ "PROGINFO", new MsgTypeHelper(MessageType.Continuous, 20000, false) },

			{ "DOWNLOADUPBIN", new MsgTypeHelper(MessageType.Regular, 10000, false) },
			{ "PROGERASE", new MsgTypeHelper(MessageType.EraseUserProg, 3000, false) },
			{ "RESET", new MsgTypeHelper(MessageType.ResetRequest, 10001, false) },

			{ "RECUPLOADNEXT", new MsgTypeHelper(MessageType.Regular, 2000, false) },
			{ "LOGGERUPLOAD", new MsgTypeHelper(MessageType.Regular, 2000, false) },
			{ "PARAMABOUT", new MsgTypeHelper(MessageType.Regular, 2000, false) },
			{ "SAVE", new MsgTypeHelper(MessageType.Regular, 120000, true) },
			{ "LOAD", new MsgTypeHelper(MessageType.Regular, 120000, true) },
			{ "EVENTCORRECT", new MsgTypeHelper(MessageType.Regular, 10000, true) },
			{ "SAVEUSER", new MsgTypeHelper(MessageType.Regular, 3000, true) },
			{ "EPPCALC", new MsgTypeHelper(MessageType.Regular, 5000, true) },
			{ "BUFFCALC", new MsgTypeHelper(MessageType.Regular, 5000, true) },
			{ "MOTORON=1", new MsgTypeHelper(MessageType.Regular, 20000, true) },
			{ "MOTORON,1", new MsgTypeHelper(MessageType.Regular, 20000, true) },
		};

		private MsgTypeHelper(MessageType type, int timeoutMs, bool allowInBulk)
		{
			Type = type;
			TimeoutMs = timeoutMs;
			AllowInBulk = allowInBulk;
		}
	}
}
