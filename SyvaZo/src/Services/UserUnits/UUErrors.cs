/*
 * Result codes for user-unit operations; 0 is Success and every other value names one failure
 * reason.
 */
namespace SyvaZo.Services.UserUnits
{
    public enum UUErrors
    {
        Success = 0,
        Unsupported = 1,
        NotConnected = 2,
        NoUserUnits = 3,
        FW_FaultDuplicatedParameter = 4,
        ErrorReadingData = 5,
        UnsupportedGroup = 6,
        UnsupportedAxis = 7,
        InvalidState = 8,
        InvalidName = 9,
        InvalidFactor = 10,
        ErrorWritingData = 11
    }
}
