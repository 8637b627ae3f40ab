/*
 * Declares an empty class with no members in the SyvaZo.Extensions namespace.
 */
namespace SyvaZo.Extensions
{
	/// <summary>
	/// Internal by default, so it is not visible outside its assembly.
	/// </summary>
	class NamespaceDoc
	{
	}
}
