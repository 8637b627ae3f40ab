/*
 * Outcome codes for a connection attempt. Success is 0 and the default value, and every other
 * member names a distinct failure point, from server start-up and socket connect through
 * controller identity, firmware info and Ethernet interface checks. Members carry no explicit
 * numbers, so their values follow declaration order. Inserting a member shifts every later value,
 * which matters wherever these codes are stored or compared as integers.
 */
using SyvaZo.Extensions;

namespace SyvaZo.Shared
{
    public enum ConnectResult
    {
        Success,
        AACommServerNotRunning,
        CorruptAboutFile,
        InvalidConnectionData,
        AlreadyConnected,
        RequiredConnectionUnavailable,
        FailIOOperation,
        FailSocketConnect,
        FailOpenCommHandler,
        FailRS232ClearBuffer,
        FailControllerInBootMode,
        FailControllerType,
        FailRS232CableType,
        FailCANDelay,
        FailIdentity,
        FailAboutData,
        InvalidControllerType,
        CANLibMissing,
        FwInfoMismatch,
        NoEthernetInterfaces,
        EthernetInterfaceDisconnected,
        EthernetInterfaceMismatch,
        EthernetInterfaceAbnormal,
        FailFwInfo,
        FailMacAddress,
        FailUserProgInfo,
        SimNotEnabled,
        SimOnlyOneSupported,
        EthernetFailARP,
        InvalidCANBaud,
        OpenChannelTimeout,
        InvalidAboutReply,
        AACommServerFailedToOpenProperly,
        ChannelInExclusiveCommsMode,
        DuplicateUserUnit,
        /// <summary>
        /// The AACS_ members group socket-connect, process-start and resolve failures under one
        /// shared prefix.
        /// </summary>
        AACS_SocketConnectTimeout,
        AACS_SocketConnectFail,
        AACS_SocketConnectException,
        AACS_FileMissing,
        AACS_ProcessStartFail,
        AACS_ProcessStartException,
        AACS_ResolveWrongOS,
        AACS_ResolvePCSuiteDirMissing,
        AACS_ResolveFileMissing,
        FailIdentityIndex,
        FailIdentityParsing
    }
}
