/*
 * Raised for empty, badly formed or bulk-disallowed command text, with a PC Suite error string.
 */
namespace SyvaZo.InternalServices
{
    internal class CanMessageHandler_InvalidMessage_Exception : CanMessageHandler_Exception
    {
        public CanMessageHandler_InvalidMessage_Exception(string message)
            : base( message )
        {}
    }
}
