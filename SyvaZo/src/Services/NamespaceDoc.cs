/*
 * Declares an empty internal class with no members or behavior.
 */
namespace SyvaZo.Services;

internal class NamespaceDoc
{
}
