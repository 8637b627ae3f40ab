/*
 * Numbers the kinds of message a send can carry, 0 through 14, with Regular as the default.
 */
namespace SyvaZo.Shared
{
    public enum MessageType
    {
        Regular = 0,                  //Default
        ResetRequest = 1,             //Reset message
        Continuous = 2,
        Firmware = 3,                 //!! Deprecated, used with ESPUD (ARMUD)
        UserProgram = 4,              //!! Deprecated, used with ESPUD (ARMUD)
        UserProgramBin = 5,           //Used for UserProg download with CheckSum
        EraseUserProg = 6,            //Special msg asking for 'soft' erase at EOT
        BulkMessage = 7,              //Special msg asking a list of mmemonics at a time
        BulkMessageIgnore = 8,        //Special msg asking a list of mmemonics at a time, but ignore fails
        EthernetASCII = 9,            //Ethernet ASCII message through Commands Port  
        SpecialBulk = 10,             //Special Message for Bulks with Specific Time
        /// <summary>
        /// SpecialBulkB has no comment of its own, and BulkMessageCNCB repeats BulkMessageCNC's
        /// comment word for word, so the comments do not tell these pairs apart.
        /// </summary>
        SpecialBulkB = 11,
        BulkMessageCNC = 12,          //Special msg asking a list of mmemonics at a time, 64 bit values
        BulkMessageCNCB = 13,         //Special msg asking a list of mmemonics at a time, 64 bit values
        /// <summary>
        /// The values are explicit, so reordering members does not change them; 14 is the highest.
        /// </summary>
        InternalAACS = 14,           //Message to be handled by AACS internally
    }
}
