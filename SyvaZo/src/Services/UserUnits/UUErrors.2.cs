/*
 * Result codes for user-unit operations; Success is 0, the default value, and every other member
 * names a failure.
 */
using SyvaZo.Extensions;
using SyvaZo.Shared;

namespace SyvaZo.Services.UserUnits
{
    public enum UUErrors
    {
        Success, Unsupported, NotConnected, NoUserUnits, FW_FaultDuplicatedParameter, ErrorReadingData, UnsupportedGroup, UnsupportedAxis, InvalidState, InvalidName, InvalidFactor, ErrorWritingData
    }
}
