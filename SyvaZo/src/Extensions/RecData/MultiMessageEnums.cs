/*
 * Two enumerations for multiple triggers, a mode and an AND/OR relation, both numbered from 1,
 * with missing XML-doc warnings switched off around them.
 */
#pragma warning disable 1591
namespace SyvaZo.Extensions.RecData
{
    /// <summary>
    /// No member is 0, so a default or zeroed MultiTriggerModes value matches neither Logical nor
    /// Serial.
    /// </summary>
    public enum MultiTriggerModes
    {
        Logical = 1,
        Serial = 2
    };

    public enum LogicalTriggerRelation
    {
        And = 1,
        Or = 2
    };
}
#pragma warning restore 1591
