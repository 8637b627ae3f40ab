/*
 * Selects Logical or Serial multi-trigger mode; numbering starts at 1, so zero is unnamed.
 */
namespace SyvaZo.Extensions.RecData
{
    public enum MultiTriggerModes
    {
        Logical = 1,
        Serial = 2,
    }
}
