/*
 * Carries a controller reply together with the message that produced it, and classifies the reply
 * by its text.
 */
using System;

namespace SyvaZo.Services
{
    public class AACommEventArgs : EventArgs
    {
        #region Public Properties

        public bool IsError
        {
            get => MsgReceived.StartsWith("ERR") || MsgReceived.StartsWith("BOOT ERR") || MsgReceived.StartsWith("PC Suite: ERR");
        }

        public bool IsBoot
        {
            // Matches "BOOT" anywhere in the reply, so a "BOOT ERR" reply counts as both boot and
            // error.
            get => MsgReceived.Contains("BOOT");
        }

        public string MsgReceived { get; }

        public string MsgSent { get; }
        #endregion

        #region Constructor

        public AACommEventArgs(string msgReceived, string msgSent)
        {
            MsgReceived = msgReceived;
            MsgSent = msgSent;
        }

        #endregion
    }
}
