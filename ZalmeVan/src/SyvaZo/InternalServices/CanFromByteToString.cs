/*
 * Turns the payload of one CAN frame into a text reply ending in ">\r", choosing how to decode it
 * by the frame length. Replies that span several frames build up in the caller's continuousReply
 * string, passed by ref. Frames ending in ',' and 8-byte frames without '>' add to it. A later
 * frame holding '>' returns the collected text and sets it back to null. Numbers are read with
 * BitConverter and then byte-reversed with the ReverseBytes extensions, so on a little-endian host
 * the wire bytes are read as big-endian.
 */
using System;
using SyvaZo.InternalServices;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
    internal class CanFromByteToString
    {
        // Takes a byte array from CAN and makes an ASCII string from it.
        internal string TranslateCanMessageToString(byte[] recievedMessage, int messageLength, ref string continuousReply)
        {
            // The empty string is returned for unhandled lengths, for frames whose marker bytes
            // don't match, and for ',' frames, meaning no reply is complete yet.
            string message = "";
            short shortInput;
            int intInput;

            switch (messageLength)
            {
                case 1:
                    // A lone '>' ends a pending multi-frame reply: "12,34," becomes "12,34,>\r".
                    if (Convert.ToChar(recievedMessage[0]) == '>')
                    {
                        if (continuousReply != null)
                        {
                            message = continuousReply + CommCommons.ReplyEnd;
                            // Setting it back to null makes the next lone '>' give "OK>\r" instead
                            // of repeating the old text.
                            continuousReply = null;
                        }
                        else
                        {
                            message = "OK>\r";
                        }
                    }
                    else if (Convert.ToChar(recievedMessage[0]) == '?')
                    {
                        message = "PASSWORD:>\r";
                    }
                    break;
                case 2:
                    if (Convert.ToChar(recievedMessage[0]) == '!' && Convert.ToChar(recievedMessage[1]) == '>')
                    {
                        message = "BOOT OK>\r";
                    }
                    break;
                case 3:
                    // Only bytes 0 and 1 form the error code; byte 2 is ignored. For example,
                    // bytes 00 05 are read as 0x0500 and reversed to 5, giving "ERR 5>\r".
                    shortInput = BitConverter.ToInt16(recievedMessage, 0);
                    message = string.Format(CommCommons.ErrPrefix + " {0}" + CommCommons.ReplyEnd, shortInput.ReverseBytesInt16());
                    break;
                case 4:
                    if (Convert.ToChar(recievedMessage[0]) == '!')
                    {
                        // Offset 1 skips the '!' marker, so bytes 1 and 2 hold the boot error
                        // code.
                        shortInput = BitConverter.ToInt16(recievedMessage, 1);
                        message = string.Format(CommCommons.BootPrefix + " " + CommCommons.ErrPrefix + " {0}" + CommCommons.ReplyEnd, shortInput.ReverseBytesInt16());
                    }
                    break;
                case 5:
                    if (Convert.ToChar(recievedMessage[4]) == '>')
                    {
                        // For example, bytes 00 00 01 00 '>' are reversed to 256, giving "256>\r",
                        // or 256 appended to the pending text.
                        intInput = BitConverter.ToInt32(recievedMessage, 0);
                        intInput = intInput.ReverseBytesInt32();
                        if (continuousReply != null)
                        {
                            message = continuousReply + intInput + CommCommons.ReplyEnd;
                            continuousReply = null;
                        }
                        else
                        {
                            message = intInput + CommCommons.ReplyEnd;
                        }
                    }
                    else if (Convert.ToChar(recievedMessage[4]) == ',')
                    {
                        // A ',' frame only adds the value and a comma, so "12," then "34," build
                        // up until a '>' frame arrives.
                        intInput = BitConverter.ToInt32(recievedMessage, 0);
                        if (continuousReply == null)
                            continuousReply = "";
                        continuousReply = continuousReply + ((intInput.ReverseBytesInt32())) + ",";
                    }
                    break;
                case 6:
                    // This branch is tested first, so a frame starting with '!' never reaches the
                    // "!>" test on bytes 4 and 5.
                    if (Convert.ToChar(recievedMessage[0]) == '!')
                    {
                        intInput = BitConverter.ToInt32(recievedMessage, 1);
                        message = (intInput.ReverseBytesInt32()) + CommCommons.ReplyEnd;
                    }
                    else if (Convert.ToChar(recievedMessage[4]) == '!' && Convert.ToChar(recievedMessage[5]) == '>')
                    {
                        intInput = BitConverter.ToInt32(recievedMessage, 0);
                        message = intInput.ReverseBytesInt32() + CommCommons.BootPrefix + CommCommons.ReplyEnd;
                    }
                    break;
                case 8:
                    var completeReply = false;
                    // Characters are added one by one until the first '>'; any bytes after it are
                    // dropped.
                    foreach (var ch in recievedMessage)
                    {
                        var readch = Convert.ToChar(ch);
                        if (readch == '>')
                        {
                            completeReply = true;
                            break;
                        }
                        else
                            continuousReply = continuousReply + readch;
                    }
                    if (completeReply)
                    {
                        message = continuousReply + CommCommons.ReplyEnd;
                        continuousReply = null;
                        return message;
                    }
                    else
                        return "";
            }

            return message;
        }
    }
}
