/*
 * Declares an empty internal class in the SyvaZo.Services namespace.
 */
namespace SyvaZo.Services
{
    internal class NamespaceDoc
    {
    }
}
