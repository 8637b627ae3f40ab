using System;

namespace SyvaZo.InternalServices
{
	/// <summary>
	/// Base class incapsulating exceptitons.
	/// </summary>
	internal class CanMessageHandler_Exception : Exception
	{
		/// <summary>
		/// Base type for all message-handler errors, so callers can catch them all at once.
		/// </summary>
		public CanMessageHandler_Exception( string message)
			:base( message )
		{}
	}
}
