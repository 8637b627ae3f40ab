/*
 * Enumerations for the channel a connection uses and for the outcome of a connect attempt.
 */
namespace SyvaZo.Shared
{
    /// <summary>
    /// Members take implicit values 0 to 5 in order. ConnectionDataDefaults stores Ethernet as the
    /// int 2, so reordering these members changes what that default means.
    /// </summary>
    public enum ChannelType
    {
        RS_232,
        CAN,
        Ethernet,
        Simulator,
        User1UDP,
        User1RS232
    }

    /// <summary>
    /// Success is the implicit 0, so a default ConnectResult reads as Success. Every other member
    /// names a distinct reason a connection failed.
    /// </summary>
    public enum ConnectResult
    {
        Success,
        SyvaZoServerNotRunning,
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
        SyvaZoServerFailedToOpenProperly
    }
}
