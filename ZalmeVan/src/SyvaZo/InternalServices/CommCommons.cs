/*
 * Shared constants for the communication layer: reply terminators, a message separator, and
 * "@#"-based channel prefixes built at compile time from shorter tags. It also holds the BOOT and
 * ERR markers, a socket port chosen by OS, and the socket message kinds.
 */
using System;
using SyvaZo.Shared;

namespace SyvaZo.InternalServices
{
    internal static class CommCommons
    {
        internal const char RS232ReplyEndChar = '>';
        internal const char CR_Char = '\r';

        internal const string ReplyEnd = ">\r";
        internal const string CommMsgSprtr = "#@#";
        internal const string CommCANPrefix = "@#";
        internal const string ASCIIP = "EA:";
        internal const string BulkP = "BM:";
        internal const string SBulkP = "SBC:";
        internal const string BulkCncP = "BMC:";
        /// <summary>
        /// Constant concatenation gives, for example, "@#EA:" here and "@#BM:" on the next line.
        /// </summary>
        internal const string ASCIIPrefix = CommCANPrefix + ASCIIP;
        internal const string BulkPrefix = CommCANPrefix + BulkP;
        internal const string SpecialBulkPrefix = CommCANPrefix + SBulkP;
        internal const string BulkCNCPrefix = CommCANPrefix + BulkCncP;
        internal const string ContPrefix = CommCANPrefix + "CT:";
        internal const string FirmwarePrefix = CommCANPrefix + "FW:";
        internal const string UserProgramPrefix = CommCANPrefix + "UP:";
        internal const string UserProgramBinPrefix = CommCANPrefix + "BUP:";
        internal const string CommFatalErr = "!@#FATAL: ";
        internal const string BootPrefix = "BOOT";
        internal const string ErrPrefix = "ERR";
        internal const string User1Timeout = "User1Timeout";
        internal const string SyvaZoVersion = "3.0.2.9";

        internal const int MaxUdpPayloadLen = 120;
        /// <summary>
        /// The port the client library connects to, so the server binds the same one.
        /// </summary>
        internal static int GetOS_SpecificSocketPort()
        {
            // Windows NT gets port 399; every other platform gets 1024.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return 1024;
            return 399;
        }
        
        /// <summary>
        /// The explicit values fix each kind's number, so reordering members doesn't change them.
        /// </summary>
        internal enum SocketMessageType 
        { 
            Open = 0, 
            Close = 1, 
            Message = 2, 
            ShutDown = 3, 
            ShutDownForce = 4 
        }
    }
}
