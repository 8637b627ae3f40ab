using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using canlibCLSNET;

namespace ZalmeVan.Comms
{
    /// <summary>
    /// This class acts as a thin wrapper to the canlib.lib library provided by Kvaser.
    /// It translates error codes to readable strings and disposes of local/global variables
    /// </summary>
    internal class CanBusWrapper
    {
        /// <summary>
        /// Raised from the listener thread, not the caller's thread, whenever the wait handle
        /// signals; handlers must drain the receive queue themselves.
        /// </summary>
        public Action MessageReceivedEvent;

        /// <summary>
        /// Defines the constants for selecting bus speed for various Kvaser Can-Bus cards.
        /// </summary>
        public enum CanBaud
        {
            BAUD_1M = canlibCLSNET.Canlib.canBITRATE_1M,
            BAUD_500K = canlibCLSNET.Canlib.canBITRATE_500K,
            BAUD_250K = canlibCLSNET.Canlib.canBITRATE_250K,
            BAUD_125K = canlibCLSNET.Canlib.canBITRATE_125K,
            BAUD_100K = canlibCLSNET.Canlib.canBITRATE_100K,
            BAUD_62K = canlibCLSNET.Canlib.canBITRATE_62K,
            BAUD_50K = canlibCLSNET.Canlib.canBITRATE_50K,
            BAUD_83K = canlibCLSNET.Canlib.canBITRATE_83K,
        }

        /// <summary>
        /// To avoid deadlocks we create a new thread to wait for incoming Can messages first.
        /// If BreakListenerThread is set to true while in this thread, it will be stopped correctly,
        /// by not calling the method to log the message
        /// </summary>
        private bool _BreakListenerThread;
        /// <summary>
        /// Holds the single event handle obtained from canlib; WaitAny needs an array.
        /// </summary>
        private WaitHandle[] _WaitHandles;

        /// <summary>
        /// Initialize the Can channel specified. Opening of the channel is shared, so the same channel can be opened
        /// at multiple places in the program, and all access to the canlib library or the channel MUST go through
        /// this wrapper class, else exceptions will be thrown.
        /// </summary>
        /// <param name="channelNumber">The channel to use, can be device specific (have to check the Can driver manual)</param>
        /// <param name="boud">
        /// The boud rate to use, used the CanBaud enum to specify, SD cards don't have 
        /// auto boud rate detection (yet)
        /// </param>
        public void InitCanChannel(int channelNumber, CanBaud boud, int sendPortId)
        {
            _SendPortId = sendPortId;
            try
            {
                // Must run before any other canlib call, including canOpenChannel.
                canlibCLSNET.Canlib.canInitializeLibrary();

                // A negative return is a canStatus error code, not a handle, which is why it is
                // cast back for the message.
                _CanHandle = canlibCLSNET.Canlib.canOpenChannel(channelNumber, canlibCLSNET.Canlib.canOPEN_ACCEPT_VIRTUAL);
                if (_CanHandle < 0)
                    throw new Exception(GetErrorDescription((Canlib.canStatus) _CanHandle));

                // The bit rate constants select predefined timing, so the remaining timing
                // arguments are passed as zero.
                var retVal = canlibCLSNET.Canlib.canSetBusParams(_CanHandle, (int) boud, 0, 0, 0, 0, 0);
                if (retVal != canlibCLSNET.Canlib.canStatus.canOK)
                    throw new Exception(GetErrorDescription(retVal));

                retVal = canlibCLSNET.Canlib.canSetBusOutputControl(_CanHandle, canlibCLSNET.Canlib.canDRIVER_NORMAL);
                if (retVal != canlibCLSNET.Canlib.canStatus.canOK)
                    throw new Exception(GetErrorDescription(retVal));

                retVal = canlibCLSNET.Canlib.canBusOn(_CanHandle);
                if (retVal != canlibCLSNET.Canlib.canStatus.canOK)
                    throw new Exception(GetErrorDescription(retVal));

                // canIoCtl fills this object by reference with the native event handle; -1 is only
                // the initial placeholder.
                object obj = new IntPtr(-1);
                Canlib.canIoCtl(_CanHandle, canlibCLSNET.Canlib.canIOCTL_GET_EVENT_HANDLE, ref obj);
                var canLibWaitEvent = new CanLibWaitEvent(obj);


                _WaitHandles = new WaitHandle[] { canLibWaitEvent };
                // The listener is a foreground thread, so the process stays alive until Close sets
                // the break flag and the next one-second wait returns.
                var td = new Thread(WaitForMessageThread);
                td.Start();
            }
            catch (Exception e)
            {
                // On any failure after a successful open the channel is closed before rethrowing;
                // only the message text is kept.
                if (_CanHandle >= 0)
                    canlibCLSNET.Canlib.canClose(_CanHandle);
                _CanHandle = -1;
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Close the canbus channel. No more sending is possible, and no more logging
        /// </summary>
        public void Close()
        {
            // Set before the handle check so the listener loop stops even when the channel never
            // opened.
            _BreakListenerThread = true;
            if (_CanHandle < 0)
                return;

            try
            {
                // Queues are flushed before going bus-off and closing; the library is unloaded
                // last, and errors here are swallowed so Close can run more than once.
                canlibCLSNET.Canlib.canFlushReceiveQueue(_CanHandle);
                canlibCLSNET.Canlib.canFlushTransmitQueue(_CanHandle);
                canlibCLSNET.Canlib.canBusOff(_CanHandle);
                canlibCLSNET.Canlib.canClose(_CanHandle);
                canlibCLSNET.Canlib.canUnloadLibrary();
            }
            catch (Exception)
            {
            }
            _CanHandle = -1;
        }

        /// <summary>
        /// Sends a message to the CanBus bus specified in InitCanChannel.
        /// </summary>
        /// <param name="byteMessage">The message as a Byte array</param>
        /// <param name="messageLength">Number of bytes to send</param>
        public void Send(byte[] byteMessage, int messageLength)
        {
            var retVal = canlibCLSNET.Canlib.canWrite(_CanHandle, _SendPortId, byteMessage, messageLength, 0);
            if (retVal != canlibCLSNET.Canlib.canStatus.canOK)
            {
                // A failed write closes the whole channel, so every later Send on this wrapper
                // will fail too.
                Close();
                throw new Exception(GetErrorDescription(retVal));
            }
        }

        /// <summary>
        /// Tries to read from the can bus
        /// </summary>
        /// <param name="msg">the message as an array of bytes will be returned in this out parameter</param>
        /// <param name="length">the length will be modified to reflect the message</param>
        public void Read(out byte[] msg, ref int length)
        {
            // A CAN frame carries at most 8 data bytes, so this buffer fits any single read.
            msg = new byte[8];
            int nChannels;
            var retValGet = canlibCLSNET.Canlib.canGetNumberOfChannels(out nChannels);
            if (retValGet != canlibCLSNET.Canlib.canStatus.canOK || nChannels < 0)
                throw new Exception(String.Format("Canlib.canGetNumberOfChannels(): Status = {0}; nChannels = {1}", GetErrorDescription(retValGet),
                    nChannels));

            int id;
            int flags;
            long time;
            // One frame per call; length comes back as the frame's data length, and canERR_NOMSG
            // is not an error, it simply means the queue is empty.
            var retVal = canlibCLSNET.Canlib.canRead(_CanHandle, out id, msg, out length, out flags, out time);
            if (retVal != canlibCLSNET.Canlib.canStatus.canERR_NOMSG)
                if (retVal != canlibCLSNET.Canlib.canStatus.canOK)
                    throw new Exception("Canlib.canRead(): " + GetErrorDescription(retVal));
        }

        /// <summary>
        /// A thread that waits for messages with a blocking callout to the WaitForMessage API
        /// If BreakListenerThread is set, this thread will stop executing.
        /// </summary>
        private void WaitForMessageThread()
        {
            while (!_BreakListenerThread)
            {
                // The one-second timeout lets the loop recheck the break flag; a timeout returns
                // WaitTimeout, which is non-negative, so the handler also runs then and must
                // tolerate an empty queue.
                var n = WaitHandle.WaitAny(_WaitHandles, 1000, false);
                if (n >= 0) 
                    if (!_BreakListenerThread && MessageReceivedEvent != null)
                        MessageReceivedEvent();
            }
        }

        private static string GetErrorDescription(Canlib.canStatus status)
        {
            string tempString;
            canlibCLSNET.Canlib.canGetErrorText(status, out tempString);
            return String.Format("{0}; Error code = {1}", tempString, status);
        }
        private int _CanHandle = -1;
        private int _SendPortId;

    }
    /// <summary>
    /// Wraps the native event handle from canlib so it can be used with WaitHandle.WaitAny.
    /// </summary>
    internal class CanLibWaitEvent : WaitHandle
    {
        public CanLibWaitEvent(object we)
        {
            var safeHandle = new SafeWaitHandle((IntPtr)we, ownsHandle: true);
            SafeWaitHandle = safeHandle;
        }

        /// <summary>
        /// The handle is marked invalid so it is not released here, even though it was wrapped with
        /// ownsHandle true.
        /// </summary>
        ~CanLibWaitEvent() /* Finalizer. */
        {
            // in case that events are created via InterOp, we now invalidate the wrapped handle
            SafeWaitHandle.SetHandleAsInvalid();
        }

    } 
}
