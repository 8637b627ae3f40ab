/*
 * Describes one task or function of a running user program. It is built either from a name and
 * number, or by HeaderParser from one fixed-layout header line. Only functions carry an event
 * number, and ToString returns the same summary as ToInfoString.
 */
namespace SyvaZo.Services
{
	public class TaskFunc
	{
		public const char TC = 'T';
		public const char FC = 'F';
		public const string EventStart = "E#";
		public const string NameStart  = "N:";
 

		public bool IsTask { get; }

		public string Name { get; }

		public int Number { get; }

		public int Event { get; }

		public int Address { get; }

		/// <summary>
		/// Builds a task; Event is 0 and Address stays 0.
		/// </summary>
		public TaskFunc(string name, int number)
		{
			IsTask = true;
			Name = name;
			Number = number;
			Event = 0;
		}

		/// <summary>
		/// Builds a function with its event number; Address stays 0.
		/// </summary>
		public TaskFunc(string name, int number, int eventNum)
		{
			IsTask = false;
			Name = name;
			Number = number;
			Event = eventNum;
		}

		#region Parsing Program Info message

		/// <summary>
		/// Layout: 'T' as first character marks a task, anything else a function. Characters 1-3
		/// hold the number, six digits after '@' the address, three digits after "E#" the event
		/// (functions only), and the name follows "N:". Bad digits make GetInt throw.
		/// </summary>
		internal TaskFunc(string headerLine)
		{
			IsTask = headerLine[0] == TC;
			Number = HeaderParser.GetInt(headerLine.Substring(1, 3));

			Address = HeaderParser.GetInt(
					headerLine.Substring(headerLine.IndexOf(HeaderParser.AddressChar) + 1, 6));

			Event = IsTask ? 0 : HeaderParser.GetInt(
				headerLine.Substring(
					headerLine.IndexOf(EventStart, System.StringComparison.InvariantCulture) + EventStart.Length, 3));

			Name = headerLine.Substring(
				headerLine.IndexOf(NameStart, System.StringComparison.InvariantCulture) + NameStart.Length);

			// The name is padded with '$', and everything from the first pad character on is cut.
			int nameEnd = Name.IndexOf(HeaderParser.NamePadChar);
			if (nameEnd >= 0)
				Name = Name.Remove(nameEnd);
		}

		#endregion Parsing Program Info message

		#region Info and ToString override

		public string ToInfoString()
		{
			// Event 0 is left out, giving for example "Func #3: 'Foo' (Event #2)".
			string evtStr = Event > 0 ? string.Format(" (Event #{0})", Event) : "";

			return string.Format("{0} #{1}: '{2}'{3}",
				IsTask ? "Task" : "Func",
				Number, Name, evtStr);
		}

		public override string ToString()
		{
			return ToInfoString();
		}

		#endregion Info and ToString override
	}
}
