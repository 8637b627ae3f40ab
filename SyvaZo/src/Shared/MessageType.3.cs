/*
 * Names the kinds of message the communication layer handles.
 */
namespace SyvaZo.Shared
{
    public enum MessageType
    {
        /// <summary>
        /// Only Regular has an explicit value, so the others run from 1 up to 14 for InternalAACS.
        /// </summary>
        Regular = 0,
        ResetRequest,
        Continuous,
        Firmware,
        UserProgram,
        UserProgramBin,
        EraseUserProg,
        BulkMessage,
        BulkMessageIgnore,
        EthernetASCII,
        SpecialBulk,
        SpecialBulkB,
        BulkMessageCNC,
        BulkMessageCNCB,
        InternalAACS
    }
}
