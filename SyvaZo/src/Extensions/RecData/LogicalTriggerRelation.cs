/*
 * Combines recorder triggers by And or Or; zero names no member.
 */
namespace SyvaZo.Extensions.RecData
{
    public enum LogicalTriggerRelation
    {
        And = 1,
        Or = 2
    }
}
