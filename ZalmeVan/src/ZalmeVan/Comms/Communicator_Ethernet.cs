/*
 * Carries text commands to a controller over Ethernet through EthernetWrapper and turns its byte
 * replies back into text replies ending in ">\r". Send turns "@#"-prefixed commands into byte
 * frames in HandleSpecialMessages; "@#BM:" and "@#BMI:" only switch the current Send to bulk
 * framing. Other commands are parsed from their text fields into bytes behind a one-byte type
 * prefix. Replies come back through the EthernetWrapper.MsgReceived event into MsgRecieved, which
 * decodes bulk replies itself and hands everything else to TranslateCanMessageToString. The flags
 * _handlingCtMsg and _uploadRecordFlag, and the _continuousReply buffer, carry state between Send
 * and later replies, so a multi-part reply can be built up over several received frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SyvaZo.Services;

namespace ZalmeVan.Comms
{
    /// <summary>
    /// This class uses the EthernetWrapper to track replies coming from user program in encryption mode,
    /// firmware mode etc. Also it takes our commands and parses appropriately depending on the corresponding mode, 
    /// </summary>
    internal class Communicator_Ethernet : ICommunicator
    {
        public Action<string> OnMsgReceived { get; }
        public int InternalTimeoutMs { get; set; }

        /// <summary>
        /// Set only by HandleSpecialMessages for "@#BM:" or "@#BMI:" and cleared again by the same
        /// Send call, so it picks the bulk framing path for that one message.
        /// </summary>
        private bool _bulkMessageFlag;

        private readonly EthernetWrapper _comm;
        public Communicator_Ethernet(Action<string> onMsgReceived)
        {
            OnMsgReceived = onMsgReceived;
            _comm = new EthernetWrapper();
            // Every reply frame from the wrapper enters this class through MsgRecieved, which then
            // forwards text to OnMsgReceived.
            _comm.MsgReceived += MsgRecieved;
        }

        public void Open(SocketMessageData connData)
        {
            if (_comm.Port == connData.Data.ET_Port && _comm.Server == connData.Data.ET_IP_Str)    // in case port is already open?
                return;

            ARPTools.PingAddress(connData.Data.ET_IP_Str);
            // Open throws if the address does not answer this check, so Connect is never tried on
            // an unreachable address.
            if (!ARPTools.PingAddress(connData.Data.ET_IP_Str))
                throw new Exception("Failed sending ARP request to IP " + connData.Data.ET_IP_Str);

            _comm.Connect(connData.Data.ET_IP_Str, connData.Data.ET_Port);
        }

        public void Close()
        {
            // Only the wrapper is disconnected; the reply flags and _continuousReply keep their
            // values.
            _comm.Disconnect();
        }

        /// <summary>
        /// Takes our commands and parses appropriately depending on the corresponding mode.
        /// </summary>
        /// <param name="message"></param>
        public void Send(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            if (message.StartsWith("@#"))
            {
                // Special commands are sent directly; "@#BM:" and "@#BMI:" return false so the text
                // continues as a bulk message.
                if (HandleSpecialMessages(message))
                    return;
                if (message.StartsWith("@#CT:"))
                {
                    // From here on, replies are read in continuous mode:
                    // TranslateCanMessageToString goes straight to its default branch, and
                    // MsgRecieved may add a delay before forwarding.
                    _handlingCtMsg = true;
                    _continuousReply = "";
                    message = message.Substring("@#CT:".Length);
                }
                // bulk is handled below
            }

            // The first byte of every frame names its type: MsgTypeBM (2) for bulk, MsgTypeNormal
            // (0) otherwise.
            var preFixBytes = CommCommons.Combine(_bulkMessageFlag ? MsgTypeBM : MsgTypeNormal);
            // Bulk mode lasts for one Send only, also one that returns early.
            var isBulk = _bulkMessageFlag;
            _bulkMessageFlag = false;
            var splittedMessage = message.Split(CommCommons.splitter, StringSplitOptions.RemoveEmptyEntries);
            var messageSplittedList = splittedMessage.ToList();
            // A message with fewer than three fields is dropped and nothing is sent.
            if (messageSplittedList.Count < 3)
                return;
            if (!isBulk)
            {
                // With four fields the first one is dropped, so the data field is always at index
                // 1 and the byte count at index 2.
                if (messageSplittedList.Count == 4)
                    messageSplittedList.RemoveAt(0);
                var list = messageSplittedList[1].Split(CommCommons.byteSplitter).ToList();
                // List.Remove takes out only the first empty entry, if there is one.
                list.Remove("");
                int length;
                // If the count does not parse it becomes 0, and then only an empty data list gets
                // past the check below.
                int.TryParse(messageSplittedList[2], out length);
                if (list.Count != length)
                    return;
                var parsedData = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    // Any value outside 0..255 stops the whole send; nothing is transmitted.
                    if (!byte.TryParse(list[i], out parsedData[i]))
                        return;
                }
                preFixBytes = CommCommons.Combine(preFixBytes, parsedData);
            }
            else
            {
                // Fields are read in groups of three. Group i takes its data from
                // splittedMessage[1], which moves forward three fields on each pass, and its count
                // from messageSplittedList[2 + i*3] of the unchanged list. For example, six fields
                // give two groups, with data in fields 1 and 4 and counts in fields 2 and 5.
                for (int i = 0; i < messageSplittedList.Count / 3; i++)
                {
                    var dataList = splittedMessage[1].Split(CommCommons.byteSplitter).ToList();
                    int length;
                    int.TryParse(messageSplittedList[2 + i * 3], out length);
                    // Data entries beyond the stated count are ignored; fewer entries than the
                    // count stop the send.
                    if (length < 0 || dataList.Count < length)
                        return;
                    var parsedData = new byte[length];
                    for (int j = 0; j < length; j++)
                    {
                        if (!byte.TryParse(dataList[j], out parsedData[j]))
                            return;
                    }
                    // In bulk framing each group is written as one count byte followed by that
                    // many data bytes.
                    preFixBytes = CommCommons.Combine(preFixBytes, new[] { (byte)length });
                    preFixBytes = CommCommons.Combine(preFixBytes, parsedData);
                    splittedMessage = splittedMessage.Skip(3).ToArray();
                }
            }
            _comm.Send(preFixBytes);
        }

        /// <summary>
        /// Returns true when the command has been sent as a special frame. It returns false for
        /// "@#BM:", "@#BMI:" and unknown commands, and Send then parses the text itself.
        /// </summary>
        private bool HandleSpecialMessages(string message)
        {
            if (message.StartsWith("@#FW:"))
            {
                // The prefix and the last character are cut off, so "@#FW:ABC>" gives "ABC".
                var realMessage = message.Substring("@#FW:".Length,
                    message.Length - "@#FW:".Length - 1);
                if(realMessage.StartsWith("@#"))
                    realMessage = realMessage.Remove(0, "@#".Length);
                return _comm.Send(CommCommons.GetBytes(realMessage));
            }
            // A binary or text user program chunk goes as its payload.
            if (message.StartsWith("@#BUP:") || message.StartsWith("@#UP:"))
            {
                // IndexOf(':') + 1 finds where the payload starts for either prefix: 6 for
                // "@#BUP:" and 5 for "@#UP:".
                var prefixLength = message.IndexOf(':') + 1;
                var realMessage = message.Substring(prefixLength, message.Length - prefixLength - 1);
                return _comm.Send(CommCommons.GetBytes(realMessage));
            }
            if (message.StartsWith("@#SBC:"))
            {
                var realMessage = message.Substring("@#SBC:".Length,
                    message.Length - "@#SBC:".Length - 1);
                // Comma-separated values are converted with GetBytesFrom32BitStringArray and
                // placed behind the MsgTypeSBC header.
                return _comm.Send(CommCommons.Combine(MsgTypeSBC,
                    CommCommons.GetBytesFrom32BitStringArray(realMessage.Split(new char[] {','}))));
            }
            if (message.StartsWith("@#BMC:"))
            {
                var realMessage = message.Substring("@#BMC:".Length,
                    message.Length - "@#BMC:".Length - 1);
                var commands = new[] { ";" };
                // Commands are separated by ';'. Each command goes into the frame as a count byte,
                // the two MsgTypeBMCCode bytes, and then its converted comma-separated values.
                var separatedCommands = realMessage.Split(commands, StringSplitOptions.RemoveEmptyEntries);
                var allBytes = CommCommons.Combine(MsgTypeBMC);

                foreach (var command in separatedCommands)
                {
                    var splittedBytes = command.Split(new char[] { ',' });
                    // The count is four per value plus the two code bytes. For "1,2;3" the counts
                    // are 2*4+2 = 10 and 1*4+2 = 6.
                    allBytes = CommCommons.Combine(allBytes, new[] { (byte)(splittedBytes.Length * 4 + 2) });
                    allBytes = CommCommons.Combine(allBytes, MsgTypeBMCCode);
                    allBytes =
                        CommCommons.Combine(allBytes, CommCommons.GetBytesFrom32BitStringArray(splittedBytes));
                }
                return _comm.Send(allBytes);
            }
            if (message.StartsWith("@#BM:") || message.StartsWith("@#BMI:"))
            {
                _bulkMessageFlag = true;
                return false;
            }
            // An internal (IA) body goes to the controller as ASCII too, as on the other
            // channels; both prefixes are five characters long.
            if (message.StartsWith("@#EA:") || message.StartsWith("@#IA:"))
            {
                var realMessage = message.Substring("@#EA:".Length,
                    message.Length - "@#EA:".Length - 1);
                // A NUL character is appended, so the payload goes out terminated.
                realMessage += "\0";
                return _comm.Send(CommCommons.GetBytes(realMessage));
            }
            return false;
        }

        /// <summary>
        /// Handles incoming messages from user program in Encryption or firmware upload mode, and also 
        /// from ECM in runtime mode. Some minor work needs to be done to implement velocity state mode
        ///</summary>
        /// <param name="msg"></param>
        private void MsgRecieved(byte[] msg)
        {
            var msgToClient = "";
            // Outside upload-record mode, a leading 0x02 marks a bulk reply. Once that byte is
            // removed, the body is a series of entries, each a length byte followed by that many
            // bytes.
            if (!_uploadRecordFlag && msg[0] == 0x02)
            {
                msg = msg.Skip(1).ToArray();
                // Only the entry lengths 0, 2 and 4 are understood, so any other first byte, or an
                // empty body, is reported to the client as an error.
                if (msg.Length == 0 || (msg[0] != 0x00 && msg[0] != 0x02 && msg[0] != 0x04))
                {
                    GlobalLogger.LogDebug("Communicator_Ethernet", $"Unexpected BULK message reply: {BitConverter.ToString(msg)}", false);
                    msgToClient += $"ERR Unexpected BULK message reply! Contact Sam!{CommCommons.RS232ReplyEndStr}";
                }
                else
                {
                    do
                    {
                        // n is the entry's payload length: 0 gives OK, 2 gives ERR with a 16-bit
                        // code, and 4 gives a 32-bit number. A truncated last entry stops the
                        // loop.
                        var n = msg[0];
                        if (msg.Length < n + 1)
                            break;
                        if (n == 0x00)
                        {
                            msgToClient += "OK" + CommCommons.RS232ReplyEndStr;
                        }
                        else if (n == 0x02)
                        {
                            msgToClient += $"{"ERR"} {CommCommons.ReverseBytesInt16(BitConverter.ToInt16(msg, 1))}{CommCommons.RS232ReplyEndStr}";
                        }
                        else if (n == 0x04)
                        {
                            msgToClient += CommCommons.ReverseBytesInt32(BitConverter.ToInt32(msg, 1)).ToString() + CommCommons.RS232ReplyEndStr;
                        }
                        // Moves past the length byte and its n payload bytes to the next entry.
                        // For example, {00},{04,a,b,c,d} gives "OK" and then one number.
                        msg = msg.Skip(n + 1).ToArray();
                    } while (msg.Length != 0);
                }
                // Every bulk result ends with a single "\r" after the RS232 end strings of its
                // entries.
                msgToClient += "\r";
            }
            else
            {
                if (!_uploadRecordFlag && !_handlingCtMsg)
                {
                    // In normal mode, frames shorter than 8 bytes lose their first byte. The
                    // length passed to the translator then counts only the bytes that follow it.
                    if (msg.Length < 8)
                        msg = msg.Skip(1).ToArray();
                }
                else if (msg.Length == 4 && _handlingCtMsg)
                {
                    var msgStr = CommCommons.GetString(msg);
                    if (!msgStr.Contains("RecUploadOK") && !msgStr.Contains("RecUpload") && !msgStr.Contains("AxisStatusOK") && !msgStr.Contains("AxSt"))
                    {
                        // A 4-byte continuous-mode reply that is not a record header has its first
                        // byte dropped and ends continuous mode. It is then translated by length
                        // like a normal reply.
                        msg = msg.Skip(1).ToArray();
                        _handlingCtMsg = false;
                    }
                }
                msgToClient = TranslateCanMessageToString(msg, msg.Length, ref _continuousReply);
                // An empty result means the reply is still being built in _continuousReply.
                // Returning here skips the reset below, so the partial text is kept for the next
                // frame.
                if (string.IsNullOrEmpty(msgToClient))
                    return;
            }
            if (_handlingCtMsg)
            {
                var msgStr = CommCommons.GetString(msg);
                if (!msgStr.Contains("AxisStatusOK") && !msgStr.Contains("AxSt"))
                {
                    // In continuous mode, replies other than axis status are held back for 50 ms
                    // before they are passed on.
                    Thread.Sleep(50);
                }
            }
            OnMsgReceived?.Invoke(msgToClient);
            // Each reply that is passed on ends continuous mode and clears the buffer. The next
            // "@#CT:" Send turns continuous mode on again.
            _handlingCtMsg = false;
            _continuousReply = "";
        }

        /// <summary>
        /// Picks the reply format from the frame length and returns the text with "&gt;\r" added.
        /// It returns "" while a multi-frame reply is still being built in continuousReply.
        /// </summary>
        private string TranslateCanMessageToString(byte[] recievedMessage, int messageLength, ref string continuousReply)
        {
            var result = "";

            int tempint;
            int upLoINt4;
            var headerOffset = 0;
            // In upload or continuous mode the real length is saved in headerOffset. Setting 999
            // forces the default branch, which parses record headers and free text.
            if (_uploadRecordFlag || _handlingCtMsg)
            {
                headerOffset = messageLength;
                messageLength = 999;
            }
            switch (messageLength)
            {
                case 1:
                    // A lone '>' ends a reply: any buffered text is returned and cleared, and with
                    // nothing buffered the reply is "OK>\r".
                    if (Convert.ToChar(recievedMessage[0]) == '>')
                    {
                        if (!string.IsNullOrEmpty(continuousReply))
                        {
                            result = continuousReply + ">\r";
                            continuousReply = null;
                        }
                        else
                        {
                            result = "OK>\r";
                        }

                    }
                    else if (Convert.ToChar(recievedMessage[0]) == '?')
                    {
                        result = "PASSWORD:>\r";
                    }
                    break;
                case 2: //boot mode is active after T::
                    if (Convert.ToChar(recievedMessage[0]) == '!' && Convert.ToChar(recievedMessage[1]) == '>')
                        result = "BOOT OK>\r";
                    break;
                case 3:
                    // The first two bytes form the error code; the third byte is not read.
                    short bootMsg = BitConverter.ToInt16(recievedMessage, 0);
                    result = "ERR " + CommCommons.ReverseBytesInt16(bootMsg) + ">\r";
                    break;
                case 4: //boot mode command reply error
                    if (Convert.ToChar(recievedMessage[0]) == '!')
                    {
                        bootMsg = BitConverter.ToInt16(recievedMessage, 1);
                        result = "BOOT ERR " + CommCommons.ReverseBytesInt16(bootMsg) + ">\r";
                    }
                    break;
                case 5:
                    // A 5-byte frame is a 4-byte number followed by a marker. ',' adds the number
                    // to the buffer and '>' ends the reply, so frames 1+',' and then 2+'>' give
                    // "1,2>\r".
                    if (Convert.ToChar(recievedMessage[4]) == '>')
                    {
                        int tempInt = CommCommons.ReverseBytesInt32(BitConverter.ToInt32(recievedMessage, 0));
                        if (continuousReply != null)
                        {
                            result = continuousReply + tempInt + ">\r";
                            continuousReply = null;
                        }
                        else
                            result = tempInt + ">\r";
                    }
                    else if (Convert.ToChar(recievedMessage[4]) == ',')
                    {
                        if (continuousReply == null)
                            continuousReply = "";
                        continuousReply += CommCommons.ReverseBytesInt32(BitConverter.ToInt32(recievedMessage, 0)) + ",";
                    }
                    break;
                case 6: //boot mode commands have data
                    // A 6-byte frame is either '!' followed by a 4-byte number, or a 4-byte number
                    // followed by "!>", which gives a "BOOT>" reply.
                    if (Convert.ToChar(recievedMessage[0]) == '!')
                    {
                        tempint = BitConverter.ToInt32(recievedMessage, 1);
                        upLoINt4 = CommCommons.ReverseBytesInt32(tempint);
                        result = upLoINt4 + ">\r";
                    }
                    else if (Convert.ToChar(recievedMessage[4]) == '!' && Convert.ToChar(recievedMessage[5]) == '>')
                    {
                        tempint = BitConverter.ToInt32(recievedMessage, 0);
                        upLoINt4 = CommCommons.ReverseBytesInt32(tempint);
                        result = upLoINt4 + "BOOT>\r";
                    }
                    break;
                default:
                    if (_uploadRecordFlag)
                        messageLength = headerOffset;
                    var headerLength = 0;
                    // The whole frame is decoded as a string so that the record headers below can
                    // be recognised at its start.
                    var startingMessage = CommCommons.GetString(recievedMessage);
                    if (startingMessage.StartsWith("RecUploadOK;"))
                    {
                        _uploadRecordFlag = true;
                        headerLength = "RecUploadOK;".Length;
                    }
                    else if (startingMessage.StartsWith("AxisStatusOK;"))
                    {
                        _uploadRecordFlag = true;
                        headerLength = "AxisStatusOK;".Length;
                    }
                    else if (startingMessage.StartsWith("RecUpload;"))
                    {
                        _uploadRecordFlag = true;
                        headerLength = "RecUpload;".Length;
                    }
                    else if (startingMessage.StartsWith("AxSt;"))
                    {
                        _uploadRecordFlag = true;
                        headerLength = "AxSt;".Length;
                    }
                    // _uploadRecordFlag stays set across later frames that carry no header. In
                    // those frames headerLength is 0 and records start at byte 0.
                    if (_uploadRecordFlag)
                    {
                        var recordOffset = headerLength;
                        // Records are 5 bytes each: a 4-byte number and a separator. For example,
                        // "AxSt;" followed by 10 bytes holds two records, and a '>' separator
                        // returns all the numbers collected so far and leaves upload mode.
                        for (int i = 0; i < (recievedMessage.Length - headerLength) / 5; i++)
                        {
                            var recByte = BitConverter.ToInt32(recievedMessage, recordOffset);
                            if (continuousReply == null)
                                continuousReply = "";
                            if (Convert.ToChar(recievedMessage[recordOffset + 4]) == '>')
                            {
                                _uploadRecordFlag = false;
                                return continuousReply + CommCommons.ReverseBytesInt32(recByte) + ">\r";
                            }
                            continuousReply += CommCommons.ReverseBytesInt32(recByte) + ",";
                            recordOffset += 5;
                        }
                    }
                    else
                    {
                        var foundRequest = false;
                        // Free text is added character by character until a '>' is found; the rest
                        // of the frame after it is ignored.
                        for (int i = 0; i < recievedMessage.Length; i++)
                        {
                            var tempChar = Convert.ToChar(recievedMessage[i]);
                            if (tempChar == '>')
                            {
                                foundRequest = true;
                                break;
                            }
                            continuousReply += tempChar;
                        }
                        if (foundRequest)
                        {
                            result = continuousReply + ">\r";
                            continuousReply = null;
                            return result;
                        }
                    }
                    // Returning "" tells MsgRecieved to hold back the reply, because more frames
                    // are still expected.
                    return "";
            }
            return result;
        }

        /// <summary>
        /// This single type byte is placed in front of ordinary Send frames; MsgTypeBM is used
        /// instead for bulk ones.
        /// </summary>
        private static readonly byte[] MsgTypeNormal = { 0x00 };
        private static readonly byte[] MsgTypeSBC = { 0x01, 0x01, 0xD5 };
        private static readonly byte[] MsgTypeBM = { 2 };

        private static readonly byte[] MsgTypeBMC = { 0x02 };
        private static readonly byte[] MsgTypeBMCCode = { 0x01, 0xD5 };
        /// <summary>
        /// Set by an "@#CT:" Send and cleared by MsgRecieved after a reply is passed on, so this
        /// flag is shared between the sending and receiving sides.
        /// </summary>
        private bool _handlingCtMsg;
        private string _continuousReply;
        /// <summary>
        /// Set when a record header is seen and cleared when a record ends with '&gt;'. While it is
        /// set, a leading 0x02 is not treated as a bulk reply.
        /// </summary>
        private bool _uploadRecordFlag;
    }
}
