using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SyvaZo.InternalServices;

namespace ZalmeVan.Comms
{
    /// <summary>
    /// Class that manages can bus communications. This is used for both real CAN bus (using Kvaser crads) and virtual CAN bus (using channel 32 as per Kvaser convention).
    /// </summary>
    internal class Communicator_CAN : ICommunicator
    {
        /// <summary>
        /// the maximum number of byte that can be transmitted at once
        /// </summary>
        private const int _CANMsgMaxLen = 8;

        /// <summary>
        /// Does the parsing of incoming frames; shares _ContinuousReply with this class through a
        /// ref argument.
        /// </summary>
        private readonly Communicator_CAN_Receiver _CommunicatorCanReceiver;
        private string _ContinuousReply; //only used for reference TC

        private bool _ApplyFWDelay;
        /// <summary>
        /// One 8-byte frame whose first byte becomes a carriage return in the constructor; it is
        /// sent with length 1 to end an upload.
        /// </summary>
        private static readonly byte[] _CANTerminator = new byte[_CANMsgMaxLen];

        public Action<string> OnMsgReceived { get; private set; }
        public int InternalTimeoutMs { get; set; }

        readonly CanBusWrapper _CanBusWrapper = new CanBusWrapper();

        /// <summary>
        /// This class uses the CanBusWrapper to send specially formatted 8-byte messages suitable to
        /// pass on to AAC firmware or store in AAC ECM user program memory. It also parses the 8-byte messages received from an ECM
        /// or CD card and presents on the server in a normal TALRETRA text.
        /// 
        /// This class is implemented for channel 32, which is virtual interface and does not involve sending messages on the CAN network from Kvaser.
        /// When using Kvaser devices some parts may not want to work at this point (but they will likely still work in similar ways).
        /// 
        /// Handles text receiving detection to inform of the end of transmission when multiple 8-byte responses are coming from ECM.
        /// </summary>
        /// <param name="onMsgReceived"></param>
        public Communicator_CAN(Action<string> onMsgReceived)
        {
            OnMsgReceived = onMsgReceived;
            _CommunicatorCanReceiver = new Communicator_CAN_Receiver(onMsgReceived);
            // Subscribed once, here, so opening again keeps a single reader.
            _CanBusWrapper.MessageReceivedEvent += () =>
                                                       {
                                                           _CommunicatorCanReceiver.ReadOnce(_CanBusWrapper, ref _ContinuousReply);
                                                       };
            // The array is static, so every instance writes the same byte into the shared
            // terminator.
            _CANTerminator[0] = Convert.ToByte('\r');
        }

        public void Open(SocketMessageData connData)
        {
            CanBusWrapper.CanBaud baud;
            switch (connData.Data.CAN_BaudRate)
            {
                case 1000000:
                    baud = CanBusWrapper.CanBaud.BAUD_1M;
                    break;
                case 500000:
                    baud = CanBusWrapper.CanBaud.BAUD_500K;
                    break;
                case 250000:
                    baud = CanBusWrapper.CanBaud.BAUD_250K;
                    break;
                case 125000:
                    baud = CanBusWrapper.CanBaud.BAUD_125K;
                    break;
                case 100000:
                    baud = CanBusWrapper.CanBaud.BAUD_100K;
                    break;
                
                case 62000:
                    baud = CanBusWrapper.CanBaud.BAUD_62K;
                    break;
                default:
                    throw new ArgumentException(string.Format("CAN baud rate {0} not supported", connData.Data.CAN_BaudRate));
            }


            _CanBusWrapper.InitCanChannel(connData.Data.CAN_Channel, baud, connData.Data.CAN_SendAddress);
        }

        /// <summary>
        /// Take messages received from TALRETRA extrenal applications and handle them properly. The module is effectively
        /// acting as a buffer for handling of entire message in terms of 8-byte messages. So any FW upgrade, EA transmission, RS mode change etc is handled here.
        /// 
        /// 
        /// </summary>
        /// <param name="message"></param>
        public void Send(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            if (message.StartsWith("@#"))
            {
                if (message.StartsWith("@#FW:"))
                {
                    // note this is not fool proof, the @#FW: and FF: strings may appear naturally within an encrption stream
                    // possibility of miss-hit, but potentially unlikely.
                    var realMessage = message.Substring("@#FW:".Length,
                        message.Length - "@#FW:".Length - 1);
                    // A second "@#" inside the payload requests a 100 ms pause before the
                    // terminator frame.
                    if (realMessage.StartsWith("@#"))
                    {
                        realMessage = realMessage.Remove(0, "@#".Length);
                        _ApplyFWDelay = true;
                    }
                    else
                    {
                        _ApplyFWDelay = false;
                    }
                    HandleSendingUserProgOrFirmware(realMessage, 0);
                    return;
                }
                if (message.StartsWith("@#UP:"))
                {
                    var realMessage = message.Substring("@#UP:".Length,
                        message.Length - "@#UP:".Length - 1);
                    // User programs are sent with a 2 ms pause between 8-byte frames; firmware
                    // with none.
                    HandleSendingUserProgOrFirmware(realMessage, 2);
                    return;
                }
                if (message.StartsWith("@#BUP:"))
                {
                    // To upload FW when in the boot mode.
                    var realMessage = message.Substring("@#BUP:".Length,
                        message.Length - "@#BUP:".Length - 1);
                    var testBytes = CommCommons.GetBytes(realMessage);
                    // Always sends 8 bytes; the message falls through to the text parsing below
                    // afterwards.
                    _CanBusWrapper.Send(testBytes, 8);
                }
                if (message.StartsWith("@#CT:"))
                {
                    // Starts a fresh accumulation of the multi-frame reply before the command
                    // itself is sent.
                    _ContinuousReply = "";
                    message = message.Substring("@#CT:".Length);
                }
            }

            // Expected form is id, byte list and byte count; a four-part message has an extra
            // leading field that is dropped.
            var splittedMessage = message.Split(CommCommons.splitter, StringSplitOptions.RemoveEmptyEntries).ToList();

            if (splittedMessage.Count < 3)
                return;
            if (splittedMessage.Count == 4)
                splittedMessage.RemoveAt(0);

            int length;
            // An unparsable count becomes 0, which only passes when the byte list is also empty.
            int.TryParse(splittedMessage[2], out length);
            var list = splittedMessage[1].Split(CommCommons.byteSplitter, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Silently drops the message when the count does not match the number of listed bytes.
            if (list.Count != length)
                return;
            var parsedData = new byte[length];

            for (int i = 0; i < length; i++)
            {
                if (!byte.TryParse(list[i], out parsedData[i]))
                    return;
            }

            _CanBusWrapper.Send(parsedData, length);
        }

        public void Close()
        {
            OnMsgReceived = null;
            _ContinuousReply = null;
            _CanBusWrapper.Close();
        }

        /// <summary>
        /// Most messages sent to this module can be expected to be small. However, in cases of 
        /// sending encryption, or uploading code to ECM, messages can be pretty big, what is
        /// determined by the memory capacity of ECM. This method chops up message into 8 byte parts and
        /// sends them to broked for sending.
        /// </summary>
        /// <param name="message">TALRETRA command, or part of command, to pass on</param>
        /// <param name="delayBetweenPartsMsec">extra control that may not be necessary, can use to slow down communications in the middle of a message</param>
        private void HandleSendingUserProgOrFirmware(string message, int delayBetweenPartsMsec)
        {
            byte[] firmwareBytes = CommCommons.GetBytes(message);

            // Steps through the payload in 8-byte frames; a 20-byte payload gives frames at 0, 8
            // and 16.
            for (int messageIndex = 0; messageIndex < firmwareBytes.Length; messageIndex += _CANMsgMaxLen)
            {
                Send8ByteOfText(_CanBusWrapper, messageIndex, firmwareBytes);
                if (delayBetweenPartsMsec != 0)
                    Thread.Sleep(delayBetweenPartsMsec);
            }
            if (_ApplyFWDelay)
                Thread.Sleep(100);

            _CanBusWrapper.Send(_CANTerminator, 1);
        }

        /// <summary>
        /// Utility method to chop up a message into sendable parts. Called repeatedly for parts of a message.
        /// </summary>
        /// <param name="canBusWrapper"></param>
        /// <param name="startIndex"></param>
        /// <param name="messageBytes"></param>
        private void Send8ByteOfText(CanBusWrapper canBusWrapper, int startIndex, byte[] messageBytes)
        {
            if (messageBytes == null)
                return;
            var _8byteBuffer = new byte[_CANMsgMaxLen];
            int bytesToCopy = _CANMsgMaxLen;

            // The last frame is zero-padded but still sent as a full 8 bytes, e.g. 4 data bytes
            // plus 4 zeros.
            if ((messageBytes.Length - startIndex) < _CANMsgMaxLen)
                bytesToCopy = messageBytes.Length - startIndex;

            Array.Copy(messageBytes, startIndex, _8byteBuffer, 0, bytesToCopy);
            canBusWrapper.Send(_8byteBuffer, _CANMsgMaxLen);
        }
    }
}
