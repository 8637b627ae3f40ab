/*
 * Sends text commands for one axis through CommAPI and returns the reply text, with the axis
 * prefixed to every command and each call waiting for its answer. Offline register access goes
 * through the CIOfflineData elements: element 3 holds data, element 2 the address, and element 1 a
 * flag that OfflineSetWrite sets to 1 and OfflineSetRead to 0. CIOfflineSend executes the access,
 * and element 4 returns read data.
 */
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    internal class CICommunications
    {
        private readonly CommAPI _CommAPI;

        public CICommunications(CommAPI commAPI)
        {
            _CommAPI = commAPI;
        }

        /// <summary>
        /// Parses the CIStatus[1] reply as an integer and reports connected only for 3. A
        /// non-numeric reply makes int.Parse throw.
        /// </summary>
        public bool IsConnected(AxisRef axis)
        {
            return int.Parse(LowLevelSendRecieve(axis + "CIStatus[1]")) == 3;
        }

        public void Connect(AxisRef axis)
        {
            LowLevelSendRecieve(axis + "CIConnect");
        }

        public void Disconnect(AxisRef axis)
        {
            LowLevelSendRecieve(axis + "CIDisconnect");
        }

        /// <summary>
        /// Sends msg unchanged as one bulk message with a 2000 timeout, so a single call can carry
        /// many semicolon-joined commands such as those built by InternalFlash.GenerateFastWrite.
        /// </summary>
        public void OfflineBulkSend(string msg)
        {
            LowLevelSendRecieveBulk(msg);
        }

        public void OfflineSetWrite(AxisRef Axis)
        {
            LowLevelSendRecieve(Axis + "CIOfflineData[1]=1");
        }

        public void OfflineSetRead(AxisRef Axis)
        {
            LowLevelSendRecieve(Axis + "CIOfflineData[1]=0");
        }

        /// <summary>
        /// Uses four separate round trips. Data and address are stored first and the flag is set to
        /// 1, so CIOfflineSend runs last and acts on the values just stored.
        /// </summary>
        public void OfflineWrite(int Addr, int Data, AxisRef Axis)
        {
            LowLevelSendRecieve(Axis + "CIOfflineData[3]=" + Data);
            LowLevelSendRecieve(Axis + "CIOfflineData[2]=" + Addr);
            LowLevelSendRecieve(Axis + "CIOfflineData[1]=1");
            LowLevelSendRecieve(Axis + "CIOfflineSend");
        }

        /// <summary>
        /// Uses the same sequence with the flag at 0 and no data. The result is read from element 4
        /// after the send.
        /// </summary>
        public int OfflineRead(int Addr, AxisRef Axis)
        {
            LowLevelSendRecieve(Axis + "CIOfflineData[2]=" + Addr);
            LowLevelSendRecieve(Axis + "CIOfflineData[1]=0");
            LowLevelSendRecieve(Axis + "CIOfflineSend");
            return int.Parse(LowLevelSendRecieve(Axis + "CIOfflineData[4]"));
        }

        private string LowLevelSendRecieve(string tx)
        {
            var res = _CommAPI.SendReceive(new AACommMessage(tx));
            return res.MsgReceived;
        }

        private string LowLevelSendRecieveBulk(string tx)
        {
            var res = _CommAPI.SendReceive(new AACommMessage(tx, MessageType.BulkMessage, 2000));
            return res.MsgReceived;
        }
    }
}
