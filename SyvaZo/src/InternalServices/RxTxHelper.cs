/*
 * Converts between the text form of CAN data used on the socket and raw bytes.
 * ConvertAACommMsgToTx reads the "bytes,length" part of an encoded command into an array.
 * ConvertRxToAACommMsg decodes a received frame by its length into reply text, appending it to a
 * shared buffer. Its return value tells the receiving loop whether the reply is complete or more
 * frames must follow.
 */
using System;
using System.Linq;
using System.Text;

namespace SyvaZo.InternalServices
{
    internal class RxTxHelper
    {
        public static readonly char[] S_Comma = { ',' };
        public static readonly char[] S_Dash = { '-' };


        /// <summary>
        /// Reads the format built as "text,b0-b1-...,n". With three fields the bytes are field 1;
        /// with four, field 2. For example, "X,65-1-2,3" gives {65, 1, 2}, and the values are
        /// parsed as decimal.
        /// </summary>
        public byte[] ConvertAACommMsgToTx(string message)
        {
            string[] ommParts = message.Split(RxTxHelper.S_Comma, StringSplitOptions.RemoveEmptyEntries);
            int shift = ommParts.Length == 4 ? 2 : 1; // 2 for multiple rx (rsp + gap), otherwise 1
            string[] hexaStrings = ommParts[shift].Split(RxTxHelper.S_Dash, StringSplitOptions.RemoveEmptyEntries);
            // The stated length decides how many byte fields are read. Only the first len entries
            // are used.
            int len = int.Parse(ommParts[shift + 1]);
            byte[] response = new byte[len];
            for (int i = 0; i < len; i++)
            {
                response[i] = byte.Parse(hexaStrings[i]);
            }
            return response;
        }

        public void AppendErrString(byte[] rx, int startIdx, StringBuilder aacBuff)
        {
            // Takes two bytes from startIdx as an Int16, passes them through ReverseBytesInt16 and
            // appends "ERR <value>".
            aacBuff.Append("ERR").Append(" ").Append(CommCommons.ReverseBytesInt16(BitConverter.ToInt16(rx, startIdx)));
        }

        // return value: was the message terminated? I.e. has its end been reached: either response just arrived, or the retry reached the final retry(which may be an exception)
        // this is a way to communicate between the ConvertRxToAACommMsg user and the rxThread, that the rx is not yet terminated and need to retry UUCanTx() again
        public bool ConvertRxToAACommMsg(byte[] rx, int rxLen, StringBuilder aacBuff)
        {
            // in case of CAN we may encouter boot mode errors only in the NMT response case (because its unexpectedly matched), but other cases
            // including subscription afterwards and other info queries don't have 2bytes (BOOT error), the dual-ERR response may be due to CNC
            switch (rxLen)
            {
                // A single '>' means OK, and '?' means a password prompt. Any other byte appends
                // nothing but still counts as complete.
                case 1:
                    if (rx[0] == '>')
                        aacBuff.Append("OK");
                    else if (rx[0] == '?')
                        aacBuff.Append("PASSWORD:");
                    break;
                case 2:
                    // "!>" marks a boot-mode OK.
                    if (rx[0] == '!' && rx[1] == '>')
                        aacBuff.Append("BOOT").Append(" ").Append("OK");
                    break;
                case 3:
                    // A three-byte frame is always read as an error code from its first two bytes.
                    // The third byte is not checked.
                    AppendErrString(rx, 0, aacBuff);
                    break;
                case 4:
                    // A boot-mode error: '!' followed by a two-byte code at offsets 1–2.
                    if (rx[0] == '!')
                        aacBuff.Append("BOOT").Append(" ").Append("ERR").Append(" ").Append(CommCommons.ReverseBytesInt16(BitConverter.ToInt16(rx, 1)));
                    break;
                case 5:
                    // Four value bytes followed by '>' complete the reply. Followed by ',', the
                    // value is appended with a comma and false asks for the next frame.
                    if (rx[4] == '>')
                    {
                        aacBuff.Append(CommCommons.ReverseBytesInt32(BitConverter.ToInt32(rx, 0)));
                    }
                    else if (rx[4] == ',')
                    {
                        // 6hex don't participate in any boot mode indicator, it must be multiple responses (otherwise - exception will stop the thread and the -retry- will never appear)
                        aacBuff.Append(CommCommons.ReverseBytesInt32(BitConverter.ToInt32(rx, 0))).Append(',');
                        return false;
                    }
                    break;
                case 6:
                    // A four-byte value followed by "!>" is appended with "BOOT" straight after
                    // it.
                    if (rx[4] == '!' && rx[5] == '>')
                    {
                        aacBuff.Append(CommCommons.ReverseBytesInt32(BitConverter.ToInt32(rx, 0))).Append("BOOT");
                    }
                    break;
                case 8:
                    // note 8hex doesn't participate in any boot/error mode indicator
                    foreach (byte b in rx)
                    {
                        char c = Convert.ToChar(b);
                        if (c == '>')
                            return true;

                        aacBuff.Append(c);
                    }
                    return false;
                case 9:
                    // Same as the five-byte case, but with an eight-byte value whose ninth byte is
                    // '>' or ','.
                    if (rx[8] == '>')
                    {
                        aacBuff.Append(CommCommons.ReverseBytesInt64(BitConverter.ToInt64(rx, 0)));
                    }
                    else if (rx[8] == ',')
                    {
                        aacBuff.Append(CommCommons.ReverseBytesInt64(BitConverter.ToInt64(rx, 0))).Append(',');
                        return false;
                    }
                    break;
            }
            // Lengths not listed, such as 7 or 10, append nothing and are treated as complete.
            return true;
        }
    }
}
