using System;
using SyvaZo.InternalServices;

namespace ZalmeVan.Comms
{
    /// <summary>
    /// Class that helps parse incoming 8-byte messages over CAN bus from ECM or CD card, and translates to readable TALRETRA text responses.
    /// This class is used for both real CAN bus (using Kvaser crads) and virtual CAN bus (using channel 32 as per Kvaser convention).
    /// </summary>
    internal class Communicator_CAN_Receiver
    {
        private readonly Action<string> MsgReceivedEvent;
        private readonly CanFromByteToString _CanToString = new CanFromByteToString();


        public Communicator_CAN_Receiver(Action<string> msgReceivedEvent)
        {
            MsgReceivedEvent = msgReceivedEvent;
        }


        /// <summary>
        /// Drains every queued frame until a read returns zero length; partial text is kept in
        /// continuousReply across calls.
        /// </summary>
        public void ReadOnce(CanBusWrapper canBusWrapper, ref string continuousReply)
        {
            while (true)
            {
                byte[] canbBusMessages;
                var readLength = 0;
                try
                {
                    canBusWrapper.Read(out canbBusMessages, ref readLength);
                }
                catch (Exception e)
                {
                    // A read failure closes the channel and reports a fatal text line to the
                    // client instead of throwing into the listener thread.
                    canBusWrapper.Close();
                    MsgReceivedEvent?.Invoke("!@#FATAL: CAN ReadOnce() Ex: " + e.Message + ">\r");
                    break;
                }
                if (readLength == 0) //no more
                    break;

                var stringResult = _CanToString.TranslateCanMessageToString(canbBusMessages, readLength, ref continuousReply);
                // An empty result means the frame was only added to continuousReply, so nothing is
                // sent yet.
                if (stringResult == "")
                    continue; //dont send this message, colled all into the reply.

                if (MsgReceivedEvent != null)
                    MsgReceivedEvent(stringResult);
            }
        }
    }
}
