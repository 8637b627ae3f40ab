/*
 * Declares an empty internal class in the SyvaZo.Extensions namespace.
 */
namespace SyvaZo.Extensions;

internal class NamespaceDoc { }
