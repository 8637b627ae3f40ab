// STAND-IN, not the Kvaser CANlib .NET assembly. The real library drives CAN interface cards and
// no package registry serves it; this file replaces it with a virtual CAN bus inside the process,
// with only the members that ZalmeVan's CanBusWrapper calls. A frame written on one handle is
// queued for every other handle that is bus-on on the same channel number, and that handle's event
// is set, so a test can open a second handle on the channel and play the controller.
using System;
using System.Collections.Generic;
using System.Threading;

namespace canlibCLSNET
{
    public static class Canlib
    {
        public enum canStatus
        {
            canOK = 0,
            canERR_PARAM = -1,
            canERR_NOMSG = -2,
            canERR_INVHANDLE = -3
        }

        public const int canBITRATE_1M = -1;
        public const int canBITRATE_500K = -2;
        public const int canBITRATE_250K = -3;
        public const int canBITRATE_125K = -4;
        public const int canBITRATE_100K = -5;
        public const int canBITRATE_62K = -6;
        public const int canBITRATE_50K = -7;
        public const int canBITRATE_83K = -8;

        public const int canOPEN_ACCEPT_VIRTUAL = 0x20;
        public const int canDRIVER_NORMAL = 4;
        public const int canIOCTL_GET_EVENT_HANDLE = 14;

        /// <summary>
        /// Channel numbers 0 to NumberOfChannels - 1 exist on the virtual bus.
        /// </summary>
        private const int NumberOfChannels = 64;

        private class Frame
        {
            public int Id;
            public byte[] Data;
            public int Dlc;
            public int Flags;
        }

        private class Handle
        {
            public int Channel;
            public bool BusOn;
            public readonly Queue<Frame> RxQueue = new Queue<Frame>();
            public readonly AutoResetEvent RxEvent = new AutoResetEvent(false);
        }

        private static readonly Dictionary<int, Handle> _Handles = new Dictionary<int, Handle>();
        private static int _NextHandle;
        private static readonly object _SyncObj = new object();

        public static void canInitializeLibrary()
        {
        }

        /// <summary>
        /// The bus lives as long as the process, so there is nothing to unload.
        /// </summary>
        public static canStatus canUnloadLibrary()
        {
            return canStatus.canOK;
        }

        public static int canOpenChannel(int channel, int flags)
        {
            if (channel < 0 || channel >= NumberOfChannels)
                return (int)canStatus.canERR_PARAM;

            lock (_SyncObj)
            {
                _Handles.Add(_NextHandle, new Handle { Channel = channel });
                return _NextHandle++;
            }
        }

        public static canStatus canGetNumberOfChannels(out int channelCount)
        {
            channelCount = NumberOfChannels;
            return canStatus.canOK;
        }

        public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp, int syncmode)
        {
            if (freq > canBITRATE_1M || freq < canBITRATE_83K)
                return canStatus.canERR_PARAM;
            return Find(handle, out _);
        }

        public static canStatus canSetBusOutputControl(int handle, int drivertype)
        {
            return Find(handle, out _);
        }

        public static canStatus canBusOn(int handle)
        {
            return SetBusOn(handle, true);
        }

        public static canStatus canBusOff(int handle)
        {
            return SetBusOn(handle, false);
        }

        /// <summary>
        /// Only canIOCTL_GET_EVENT_HANDLE is known: it hands back, as an IntPtr, the wait handle
        /// that is set whenever a frame reaches this handle's receive queue.
        /// </summary>
        public static canStatus canIoCtl(int handle, int func, ref object buffer)
        {
            var status = Find(handle, out var h);
            if (status != canStatus.canOK)
                return status;
            if (func != canIOCTL_GET_EVENT_HANDLE)
                return canStatus.canERR_PARAM;

            buffer = h.RxEvent.SafeWaitHandle.DangerousGetHandle();
            return canStatus.canOK;
        }

        public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flag)
        {
            if (msg == null || dlc < 0 || dlc > 8 || dlc > msg.Length)
                return canStatus.canERR_PARAM;

            lock (_SyncObj)
            {
                if (!_Handles.TryGetValue(handle, out var sender) || !sender.BusOn)
                    return canStatus.canERR_INVHANDLE;

                foreach (var receiver in _Handles.Values)
                {
                    if (receiver == sender || !receiver.BusOn || receiver.Channel != sender.Channel)
                        continue;

                    var data = new byte[dlc];
                    Array.Copy(msg, data, dlc);
                    receiver.RxQueue.Enqueue(new Frame { Id = id, Data = data, Dlc = dlc, Flags = flag });
                    receiver.RxEvent.Set();
                }
            }
            return canStatus.canOK;
        }

        public static canStatus canRead(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time)
        {
            id = 0;
            dlc = 0;
            flag = 0;
            time = Environment.TickCount;

            lock (_SyncObj)
            {
                if (!_Handles.TryGetValue(handle, out var h))
                    return canStatus.canERR_INVHANDLE;
                if (h.RxQueue.Count == 0)
                    return canStatus.canERR_NOMSG;

                var frame = h.RxQueue.Dequeue();
                id = frame.Id;
                dlc = frame.Dlc;
                flag = frame.Flags;
                Array.Copy(frame.Data, msg, frame.Dlc);
            }
            return canStatus.canOK;
        }

        public static canStatus canFlushReceiveQueue(int handle)
        {
            lock (_SyncObj)
            {
                var status = Find(handle, out var h);
                if (status == canStatus.canOK)
                    h.RxQueue.Clear();
                return status;
            }
        }

        /// <summary>
        /// Frames are delivered as they are written, so no transmit queue is ever pending.
        /// </summary>
        public static canStatus canFlushTransmitQueue(int handle)
        {
            return Find(handle, out _);
        }

        public static canStatus canClose(int handle)
        {
            lock (_SyncObj)
            {
                return _Handles.Remove(handle) ? canStatus.canOK : canStatus.canERR_INVHANDLE;
            }
        }

        public static canStatus canGetErrorText(canStatus err, out string msg)
        {
            switch (err)
            {
                case canStatus.canOK:
                    msg = "No error";
                    break;
                case canStatus.canERR_PARAM:
                    msg = "Error in parameter";
                    break;
                case canStatus.canERR_NOMSG:
                    msg = "No messages available";
                    break;
                case canStatus.canERR_INVHANDLE:
                    msg = "Handle is invalid";
                    break;
                default:
                    msg = "Unknown error";
                    return canStatus.canERR_PARAM;
            }
            return canStatus.canOK;
        }

        private static canStatus SetBusOn(int handle, bool busOn)
        {
            lock (_SyncObj)
            {
                var status = Find(handle, out var h);
                if (status == canStatus.canOK)
                    h.BusOn = busOn;
                return status;
            }
        }

        private static canStatus Find(int handle, out Handle h)
        {
            lock (_SyncObj)
            {
                return _Handles.TryGetValue(handle, out h) ? canStatus.canOK : canStatus.canERR_INVHANDLE;
            }
        }
    }
}
