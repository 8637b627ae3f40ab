/*
 * Converts one raw CAN reply frame into the PC suite text reply, and picks the layout from the
 * byte count passed in messageLength. A reply that spans several frames builds up in the caller's
 * continuousReply string, which is passed by ref. A frame that is not the last one adds to that
 * string and returns "". The frame that ends with '>' puts the stored text in front of its own
 * text and then resets the string to null. The caller must therefore pass the same variable for
 * each frame, in order. Numbers are read with BitConverter and then have their bytes reversed.
 */
using System;
using SyvaZo.Services;

namespace SyvaZo.InternalServices
{
    internal class CanFromByteToString
    {
        /// <summary>
        /// Translates a CAN reply into the PC suite text protocol.
        /// </summary>
        /// <param name="recievedMessage">byte array from can to be converted</param>
        /// <param name="messageLength">bytes recieved in the array to be converted</param>
        /// <param name="continuousReply">type of <see cref="String"/>, used for joining of messages that are continuous</param>
        /// <returns type="String">recieved message in PC suite protocol</returns>
        internal string TranslateCanMessageToString(byte[] recievedMessage, int messageLength, ref string continuousReply)
        {
            // ret stays "" for any count not handled below (0, 7, above 8) and for a first byte
            // that is not recognised, so the caller receives an empty string.
            string ret = "";

            // The layout is chosen by messageLength, not by recievedMessage.Length.
            switch (messageLength)
            {
                case 1: //only and excactly ">\r" or "?\r"
                    {
                        if (Convert.ToChar(recievedMessage[0]) == '>')
                        {
                            // A bare '>' closes a pending continuation. For example,
                            // continuousReply "1,2," gives "1,2,>\r" and the pending text is
                            // cleared.
                            if (continuousReply != null)
                            {
                                ret = continuousReply + ">\r";
                                continuousReply = null;
                            }
                            else
                            {
                                ret = "OK>\r";
                            }
                        }
                        else if (Convert.ToChar(recievedMessage[0]) == '?')
                        {
                            ret = "PASSWORD:" + ">\r";
                        }
                    }
                    break;
                case 2: //only and accuratly "!>" or "BOOT OK>"
                    {
                        if (Convert.ToChar(recievedMessage[0]) == '!' && Convert.ToChar(recievedMessage[1]) == '>')
                        {
                            ret = "BOOT OK" + ">\r";
                        }
                    }
                    break;
                case 3: //only error messages with '>' at the end
                    {
                        // The error code is in bytes 0-1, and byte 2 is not examined. For example,
                        // bytes 00 0C read by BitConverter on a little-endian host give 0x0C00,
                        // the reversal gives 12, and the result is "ERR 12>\r".
                        var retrVal = BitConverter.ToInt16(recievedMessage, 0);
                            ret = String.Format("{0} {1}{2}", "ERR", retrVal.ReverseBytesInt16(), ">\r");
                    }
                    break;
                case 4: //only boot error messages with '>' at the end
                    {
                        if (Convert.ToChar(recievedMessage[0]) == '!')
                        {
                            // Byte 0 is the '!' boot marker, so the error code is taken from bytes
                            // 1-2.
                            var retrVal = BitConverter.ToInt16(recievedMessage, 1);
                            ret = String.Format("BOOT {0} {1}{2}", "ERR", retrVal.ReverseBytesInt16(), ">\r");
                        }
                    }
                    break;
                case 5: //only int message, with '>' at the end or ',' if continuous
                    {
                        // Byte 4 decides whether the 32-bit value in bytes 0-3 ends the reply
                        // ('>') or continues it (',').
                        if (Convert.ToChar(recievedMessage[4]) == '>')
                        {
                            int value = BitConverter.ToInt32(recievedMessage, 0);
                            value = value.ReverseBytesInt32();

                            if (continuousReply != null)
                            {
                                ret = continuousReply + value + ">\r";
                                continuousReply = null;
                            }
                            else
                            {
                                ret = value + ">\r";
                            }
                        }
                        else if (Convert.ToChar(recievedMessage[4]) == ',')
                        {
                            // For example, 00 00 00 05 ',' appends "5," to the pending text and
                            // the call returns "".
                            var value = BitConverter.ToInt32(recievedMessage, 0);
                            if (continuousReply == null)
                            {
                                continuousReply = "";
                            }
                            continuousReply += value.ReverseBytesInt32() + ",";
                        }
                    }
                    break;
                case 6: //only error or boot message with '>' at the end
                    {
                        // The leading '!' test runs first. The value is then taken from bytes 1-4,
                        // and byte 5 is not checked.
                        if (Convert.ToChar(recievedMessage[0]) == '!')
                        {
                            var value = BitConverter.ToInt32(recievedMessage, 1);
                            var val = value.ReverseBytesInt32();
                            ret = val+ ">\r";
                        }
                        else if (Convert.ToChar(recievedMessage[4]) == '!' && Convert.ToChar(recievedMessage[5]) == '>')
                        {
                            var value = BitConverter.ToInt32(recievedMessage, 0);
                            var val = value.ReverseBytesInt32();

                            ret = val + "BOOT" + ">\r";
                        }
                    }
                    break;
                case 8:
                    {
                        // This case walks the whole array, not messageLength bytes. It copies
                        // characters into continuousReply until it finds a '>'. A frame with no
                        // '>' only adds to the pending text and returns "".
                        var boolRescievedMessageFull = false;
                        foreach (var chr2 in recievedMessage)
                        {
                            var chr = Convert.ToChar(chr2);
                            if (chr == '>')
                            {
                                boolRescievedMessageFull = true;
                                break;
                            }
                            // String += treats a null continuousReply as empty, so the first frame
                            // starts the buildup.
                            continuousReply += chr;
                        }

                        if (boolRescievedMessageFull)
                        {
                            ret = continuousReply + ">\r";
                            continuousReply = null;
                            return ret;
                        }
                        return "";
                    }
            }

            return ret;
        }
    }
}
