/*
 * Lists every outcome of opening a connection: 0 is success and each other value names the
 * condition that failed. The values are explicit and grouped by blank lines. Shifting an existing
 * number would change the meaning of any integer already compared or stored, so new members take
 * the next free value.
 */
namespace SyvaZo.Shared
{
    public enum ConnectResult
    {
        /// <summary>
        /// The only success value; every other member is a positive failure code.
        /// </summary>
        Success                              =  0,

        AACommServerNotRunning               =  1,
        CorruptAboutFile                     =  2,
        InvalidConnectionData                =  3,
        AlreadyConnected                     =  4,
        RequiredConnectionUnavailable        =  5,

        FailIOOperation                      =  6,
        FailSocketConnect                    =  7,
        FailOpenCommHandler                  =  8,
        FailRS232ClearBuffer                 =  9,         
        FailControllerInBootMode             = 10,
        FailControllerType                   = 11,
        FailRS232CableType                   = 12,
        FailCANDelay                         = 13,
        FailIdentity                         = 14,
        FailAboutData                        = 15,

        InvalidControllerType                = 16,

        CANLibMissing                        = 17,

        FwInfoMismatch                       = 18,
        NoEthernetInterfaces                 = 19,
        EthernetInterfaceDisconnected        = 20,
        EthernetInterfaceMismatch            = 21,
        EthernetInterfaceAbnormal            = 22,

        FailFwInfo                           = 23, 
        FailMacAddress                       = 24,
        FailUserProgInfo                     = 25,

        SimNotEnabled                        = 26,
        SimOnlyOneSupported                  = 27,

        EthernetFailARP                      = 28,
        InvalidCANBaud                       = 29,
        OpenChannelTimeout                   = 30,
        InvalidAboutReply                    = 31,
        AACommServerFailedToOpenProperly     = 32,
        ChannelInExclusiveCommsMode          = 33,

        /// <summary>
        /// A separate code from UUErrors.FW_FaultDuplicatedParameter, which user-unit operations
        /// return on their own.
        /// </summary>
        DuplicateUserUnit                    = 34,

        /// <summary>
        /// Codes 35 to 43 share the AACS_ prefix, while the related AACommServer codes sit at 1 and
        /// 32, so search by name rather than by range.
        /// </summary>
        AACS_SocketConnectTimeout            = 35, // Opened process but sockects are not connecting by timeout
        AACS_SocketConnectFail               = 36, // Opened processor but sockets didn't connect properly for other reason
        AACS_SocketConnectException          = 37, // Socket connect exception occurs
        AACS_FileMissing                     = 38, // AACS File is missing from specified location
        AACS_ProcessStartFail                = 39, // Opened process but it immediatelly exited
        AACS_ProcessStartException           = 40, // Exception starting the procesS
        AACS_ResolveWrongOS                  = 41, // Resolver is not supported for given OS
        AACS_ResolvePCSuiteDirMissing        = 42, // PCSuite directory is missing
        AACS_ResolveFileMissing              = 43, // AACS File not found int the PC Suite dir

        /// <summary>
        /// Identity failures are spread over 14, 44, 45 and 46.
        /// </summary>
        FailIdentityIndex                    = 44, // Could not get closed loop indication
        FailIdentityParsing                  = 45, // Parse error when parsing Identity response
        /// <summary>
        /// 46 is the highest value, so the next new member takes 47.
        /// </summary>
        FailAboutIdentityIndex               = 46, // Identity buffer too short when parsing About Response
    }
}
