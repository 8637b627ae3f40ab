/*
 * Wraps a text command protocol over CommAPI, with every command prefixed by the axis. Offline
 * register access goes through numbered slots: slot 3 holds data, slot 2 the register address and
 * slot 1 the direction (1 write, 0 read). CIOfflineSend performs the access, and slot 4 returns
 * the read data.
 */
namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    internal class CICommunications
    {
        private readonly CommAPI _CommAPI;

        public CICommunications(CommAPI commAPI)
        {
            _CommAPI = commAPI;
        }

        public bool IsConnected(AxisRef axis)
        {
            var response = LowLevelSendRecieve($"{axis}CIStatus[1]");
            // The reply must be a plain integer or int.Parse throws; only 3 counts as connected.
            return int.Parse(response) == 3;
        }

        public void Connect(AxisRef axis)
        {
            LowLevelSendRecieve($"{axis}CIConnect");
        }

        public void Disconnect(AxisRef axis)
        {
            LowLevelSendRecieve($"{axis}CIDisconnect");
        }

        public void OfflineBulkSend(string msg)
        {
            LowLevelSendRecieveBulk(msg);
        }

        public void OfflineSetWrite(AxisRef Axis)
        {
            LowLevelSendRecieve($"{Axis}CIOfflineData[1]=1");
        }

        public void OfflineSetRead(AxisRef Axis)
        {
            LowLevelSendRecieve($"{Axis}CIOfflineData[1]=0");
        }

        public void OfflineWrite(int Addr, int Data, AxisRef Axis)
        {
            // Data and address are set before the direction and the send, so the access uses both
            // new values.
            LowLevelSendRecieve($"{Axis}CIOfflineData[3]={Data}");
            LowLevelSendRecieve($"{Axis}CIOfflineData[2]={Addr}");
            LowLevelSendRecieve($"{Axis}CIOfflineData[1]=1");
            LowLevelSendRecieve($"{Axis}CIOfflineSend");
        }

        public int OfflineRead(int Addr, AxisRef Axis)
        {
            LowLevelSendRecieve($"{Axis}CIOfflineData[2]={Addr}");
            LowLevelSendRecieve($"{Axis}CIOfflineData[1]=0");
            LowLevelSendRecieve($"{Axis}CIOfflineSend");
            // Slot 4 is read only after CIOfflineSend, so it holds the result of this access.
            var Data = LowLevelSendRecieve($"{Axis}CIOfflineData[4]");
            return int.Parse(Data);
        }

        private string LowLevelSendRecieve(string tx)
        {
            var ret = _CommAPI.SendReceive(new Services.SyvaZoMessage(tx));
            return ret.MsgReceived;
        }

        private string LowLevelSendRecieveBulk(string tx)
        {
            // A bulk string carries several ';'-separated commands in one exchange.
            var ret = _CommAPI.SendReceive(new Services.SyvaZoMessage(tx, Shared.MessageType.BulkMessage, 2000));
            return ret.MsgReceived;
        }
    }
}
