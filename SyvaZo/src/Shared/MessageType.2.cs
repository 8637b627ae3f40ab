/*
 * Message kinds numbered 0 to 14 in declared order; Regular, value 0, is the default.
 */
namespace SyvaZo.Shared
{
    public enum MessageType
    {
        Regular, ResetRequest, Continuous, Firmware, UserProgram, UserProgramBin, EraseUserProg, BulkMessage, BulkMessageIgnore, EthernetASCII, SpecialBulk, SpecialBulkB, BulkMessageCNC, BulkMessageCNCB, InternalAACS
    }
}
