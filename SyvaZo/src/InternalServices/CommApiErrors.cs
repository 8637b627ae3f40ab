/*
 * Codes of the errors that CommAPI and its helpers raise themselves, sent back as
 * "PC Suite: ERR <code>". The values are the 4000-series codes CommCommons gives the same errors.
 */
namespace SyvaZo.InternalServices
{
    internal enum CommApiErrors
    {
        IllegalMsgToSend = CommCommons.EMPTY_MESSAGE,
        MaxNumOfCanBulkExceeded = CommCommons.BULK_MESSAGE_TOO_LONG,
        IllegalMsgType = CommCommons.INVALID_MESSAGE_TYPE,
        EthernetOnlyOp = CommCommons.MESSAGE_ETHERNET_ONLY,
        ChannelInExclusiveCommsMode = CommCommons.CHANNEL_IS_EXCLUSIVE,
    }
}
