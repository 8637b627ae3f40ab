/*
 * Turns a ConnectResult code into one readable line. Interpret is an extension method that
 * switches on the code and picks a category and a message for each case. It hands them to
 * GetInterp, which prefixes the category text from ErrTypeToStr and the code's name and number. A
 * short tip is added only for the few cases that pass one, and only when the caller asks for it.
 * Success alone skips this formatting, and any code without its own case falls to a generic
 * system-error line.
 */
using System;
using System.Linq;

namespace SyvaZo.Shared
{
    /// <summary>
    /// Stateless static class. Its only public entry is the Interpret extension, so callers write
    /// result.Interpret() on any ConnectResult.
    /// </summary>
    public static class ConnectResultInterpreter
    {
        /// <summary>
        /// The provideAACommTip flag matters only for the cases that forward it: AlreadyConnected,
        /// CorruptAboutFile, FwInfoMismatch and AACommServerNotRunning. Every other case formats
        /// without a tip, whatever the flag says.
        /// </summary>
        public static string Interpret(this ConnectResult cr, bool provideAACommTip = false)
        {
            // The category comes only from the ErrTypes argument of each arm, not from the comment
            // heading above it, so DuplicateUserUnit, listed among communications issues, reads as
            // a System error. Success is returned bare, without the prefix, number and period that
            // GetInterp adds. A value with no arm gives, for example, "System error: <name> (n) -
            // Unresolved code."
            return cr switch
            {
                //---- OK------------------------
                ConnectResult.Success => "Operation successful",

                //---- Deprecated ----------
                ConnectResult.EthernetInterfaceAbnormal => GetInterp(ErrTypes.Deprecated, cr, "DEPRECATED!!! Failed detecting Ethernet interfaces"),

                ConnectResult.SimOnlyOneSupported => GetInterp(ErrTypes.Deprecated, cr, "DEPRECATED!!! Only one 'Simulation' channel is supported"),

                ConnectResult.FailRS232CableType => GetInterp(ErrTypes.Deprecated, cr, "DEPRECATED!!! Timeout reading RS-232 Cable Type ('AIdentity[22]')"),

                //--------------------------------------------------------------------

                ConnectResult.InvalidConnectionData => GetInterp(ErrTypes.Api, cr, "Invalid connection data object was passed to 'CommAPI.Connect' method"),

                ConnectResult.AlreadyConnected => GetInterp(ErrTypes.Api, cr, "'CommAPI.Connect' method was invoked while already connected", "Disconnect first", provideAACommTip),

                ConnectResult.FailIOOperation => GetInterp(ErrTypes.System, cr, "IO read/write failure. Make sure no application files are locked/used"),

                //-------Socket related--------------
                ConnectResult.FailSocketConnect => GetInterp(ErrTypes.System, cr, "Failed initializing loopback communications socket"),

                ConnectResult.CANLibMissing => GetInterp(ErrTypes.System, cr, "'canlibCLSNET.dll' CAN library is missing. Try reinstalling PCSuite and/or Kvaser CAN Lib drivers"),

                ConnectResult.NoEthernetInterfaces => GetInterp(ErrTypes.System, cr, "No Ethernet interfaces detected"),
              //---------------------------
                //----Communications issues
                ConnectResult.EthernetInterfaceDisconnected => GetInterp(ErrTypes.System, cr, "Ethernet cable not connected"),

                ConnectResult.DuplicateUserUnit => GetInterp(ErrTypes.System, cr, "Duplicated UserUnits definitions. This indicates a FW error, please contact Cynevex support"),

                ConnectResult.EthernetFailARP => GetInterp(ErrTypes.Comms, cr, "Failed sending an ARP request to the controller IP"),

                ConnectResult.EthernetInterfaceMismatch => GetInterp(ErrTypes.Comms, cr, "Ethernet ipv4 subnet doesn't match the controller IP address defined in 'ConnectionData' object"),

                ConnectResult.RequiredConnectionUnavailable => GetInterp(ErrTypes.Comms, cr, "The connection channel specified in 'ConnectionData' is unavailable. Check communications hardware setup"),

                ConnectResult.FailRS232ClearBuffer => GetInterp(ErrTypes.Comms, cr, "Failed clearing RS-232 buffer. Usually indicated faulty connection"),

                ConnectResult.SimNotEnabled => GetInterp(ErrTypes.Comms, cr, $"'Simulation' mode isn't enabled in AACommServer"),

                ConnectResult.OpenChannelTimeout => GetInterp(ErrTypes.Comms, cr, "Timed out sending the 'Open' command to AACommServer"),

                ConnectResult.FailOpenCommHandler => GetInterp(ErrTypes.Comms, cr, "General error sending the 'Open' command to AACommServer. See AACommServer log for details"),

                ConnectResult.CorruptAboutFile => GetInterp(ErrTypes.Connect, cr, "Problem with reading/parsing the controller 'About' data", "It's possible to try call the 'CommAPI.Connect' method with 'forceAboutData = true'", provideAACommTip),

                ConnectResult.FailControllerInBootMode => GetInterp(ErrTypes.Connect, cr, "The controller is in BOOT mode. Firmware must be downloaded for proper connection"),

                ConnectResult.FailControllerType => GetInterp(ErrTypes.Connect, cr, "Timeout reading Controller Type ('AIdentity[1]')"),

                ConnectResult.FailCANDelay => GetInterp(ErrTypes.Connect, cr, "Error (or timeout) setting 'ACANDelay' (for CAN bus connection)"),

                ConnectResult.FailIdentity => GetInterp(ErrTypes.Connect, cr, "Timeout reading controller 'Identity' data"),

                ConnectResult.FailAboutData => GetInterp(ErrTypes.Connect, cr, "Timeout reading or failed parsing controller 'About' data"),

                ConnectResult.InvalidControllerType => GetInterp(ErrTypes.Connect, cr, "Connected controller doesn't match the controller type defined in 'ConnectionData' object"),

                ConnectResult.FwInfoMismatch => GetInterp(ErrTypes.Connect, cr, "Indicates a mismatch between local and controller FwInfo data", "It's possible to try call the 'CommAPI.Connect' method with 'forceAboutData = true'", provideAACommTip),

                ConnectResult.FailFwInfo => GetInterp(ErrTypes.Connect, cr, "Timeout reading controller 'FwInfo' data"),

                ConnectResult.FailMacAddress => GetInterp(ErrTypes.Connect, cr, "Timeout reading controller 'MACAddress' data"),

                ConnectResult.FailUserProgInfo => GetInterp(ErrTypes.Connect, cr, "Timeout reading controller 'ProgInfo' data"),

                ConnectResult.InvalidCANBaud => GetInterp(ErrTypes.Connect, cr, "Invalid CAN bus baud rate"),

                ConnectResult.InvalidAboutReply => GetInterp(ErrTypes.Connect, cr, "Controller 'About' reply is in incorrect format"),

                ConnectResult.ChannelInExclusiveCommsMode => GetInterp(ErrTypes.Connect, cr, "The required HW communications channel is in 'exclusive comms. mode'. Make sure other AAComm client has finished the exclusive operation prior to connecting"),

           

                 ConnectResult.FailIdentityIndex => GetInterp(ErrTypes.Connect, cr, "Error response for 'Identity[xxx]' index during Identity read"),

                 ConnectResult.FailIdentityParsing => GetInterp(ErrTypes.Connect, cr, "Error parsing 'Identity[xxx]' result during Identity read"),

                //-----AAComm server errors
                ConnectResult.AACommServerNotRunning => GetInterp(ErrTypes.AACS, cr, "AACommServer is not running", "Call 'CommAPI.StartAACommServer' method to start it", provideAACommTip),

                ConnectResult.AACommServerFailedToOpenProperly => GetInterp(ErrTypes.AACS, cr, "AACommServer is currently not running. It is likely that the local host communications between AAComm and AACommServer is not functioning properly. Most likely being occupied by another application. Please make sure only one instance is running, and no 3'rd party app, i.e. Firewall, Anti-virus, Anydesk, ToDesk, TeamViewer, is locking the local host Socket."),

                ConnectResult.AACS_SocketConnectTimeout => GetInterp(ErrTypes.AACS, cr, "Timed-out while connecting to AACommServer process socket"),

                ConnectResult.AACS_SocketConnectFail => GetInterp(ErrTypes.AACS, cr, "Failed connecting to AACommServer process socket"),

                ConnectResult.AACS_SocketConnectException => GetInterp(ErrTypes.AACS, cr, "Exception when trying to connect to AACommServer process socket"),

                ConnectResult.AACS_FileMissing => GetInterp(ErrTypes.AACS, cr, "Specified AACommServer application file is missing"),

                ConnectResult.AACS_ProcessStartFail => GetInterp(ErrTypes.AACS, cr, "Failed process.Start() call"),

                ConnectResult.AACS_ProcessStartException => GetInterp(ErrTypes.AACS, cr, "Exception while starting AACommServer process"),

                ConnectResult.AACS_ResolveWrongOS => GetInterp(ErrTypes.AACS, cr, "Auto-locating AACommServer is not supported on non-Windows platforms. Please specify the full file path at StartAACommServer() function call"),

                ConnectResult.AACS_ResolvePCSuiteDirMissing => GetInterp(ErrTypes.AACS, cr, "Failed resolving PCSuite installation directory. Please make sure PCSuite is installed"),

                ConnectResult.AACS_ResolveFileMissing => GetInterp(ErrTypes.AACS, cr, "AACommServer is missing from PCSuite installation directory. Please reinstall PCSuite"),

     

                _ => GetInterp(ErrTypes.System, cr, "Unresolved code"),
            };
        }

        /// <summary>
        /// Used only to pick the prefix text in ErrTypeToStr; a category never changes which
        /// message is chosen.
        /// </summary>
        private enum ErrTypes
        {
            Api,
            System,
            Comms,
            Connect,
            AACS,
            /// <summary>
            /// Has no arm in ErrTypeToStr, so its lines start with "Unknown (Deprecated):", for
            /// example "Unknown (Deprecated): SimOnlyOneSupported (n) - DEPRECATED!!! Only one
            /// 'Simulation' channel is supported."
            /// </summary>
            Deprecated
        }

        /// <summary>
        /// Builds the line in a fixed shape: category, code name, code number, message, then either
        /// a plain period or the tip in parentheses. Both tip and provideTip have defaults, so arms
        /// without a tip can leave them out.
        /// </summary>
        private static string GetInterp(ErrTypes et, ConnectResult cr, string interp, string tip = "", bool provideTip = false)
        {
            // For AlreadyConnected with the tip requested, the result is "API usage error:
            // AlreadyConnected (n) - 'CommAPI.Connect' method was invoked while already connected.
            // (Disconnect first).", where n is the enum's numeric value. Without the tip, the text
            // ends right after "connected.".
            var tipS = provideTip ? ". (" + tip + ")." : ".";
            // {cr} prints the enum member name and (int)cr prints its number. For a value that is
            // not a named member, the name slot shows the number too, as in "System error: 999
            // (999) - Unresolved code."
            return $"{ErrTypeToStr(et)}: {cr} ({(int)cr}) - {interp}{tipS}";
        }

        /// <summary>
        /// Maps a category to its prefix text. The discard arm covers any category without its own
        /// text; here that is only Deprecated.
        /// </summary>
        private static string ErrTypeToStr(ErrTypes et)
        {
            // The default arm echoes the member name, so an uncovered category still shows which
            // one it was.
            return et switch
            {
                ErrTypes.Api => "API usage error",
                ErrTypes.System => "System error",
                ErrTypes.Comms => "Communication error",
                ErrTypes.Connect => "Connection error",
                ErrTypes.AACS => "AACommServer error",
                _ => $"Unknown ({et})"
            };
        }

    }
}
