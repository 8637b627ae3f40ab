/*
 * Raised when MessageToTokens cannot parse a bracketed index; the text carries ERR 6.
 */
namespace SyvaZo.InternalServices
{
    internal class CanMessageHandler_InvalidIndex_Exception : CanMessageHandler_Exception
    {
        public CanMessageHandler_InvalidIndex_Exception(string message)
            :base( message )
        {}
    }
}
