/*
 * Raised when the mnemonic is not in the controller message container, or the container is null.
 */
namespace SyvaZo.InternalServices
{
    internal class CanMessageHandler_UnknownMnemonic_Exception : CanMessageHandler_Exception
    {
        public CanMessageHandler_UnknownMnemonic_Exception(string message)
            : base( message )
        {}
    }
}
