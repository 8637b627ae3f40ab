/*
 * Runs the connection-time queries to the controller through CommAPI.SendReceive. These read
 * identity indexes for controller type, cable type, product and firmware version, and probe an
 * RS232 link with empty commands. The "about" data is cached on disk under the user's Personal
 * folder, by controller type and version. ReadAboutData either loads that cache or has AboutReader
 * fetch it. It then checks that the cached mnemonic count and firmware-info text match what the
 * controller reports now. A WMI scan checks whether a specific CAN adapter is plugged in.
 */
using System;
using System.Management;
using System.IO;
using SyvaZo.Shared;
using SyvaZo.Services;

namespace SyvaZo.InternalServices
{
    internal static class ConnectHelper
    {
        /// <summary>
        /// Kept short for the quick identity probes and for the second RS232 probe.
        /// </summary>
        private const int Timeout = 100;

        // Read Controller identity
        internal static ConnectResult ReadControllerType(CommAPI api, out int type)
        {
            type = -1;
            AACommEventArgs args = api.SendReceive(new SyvaZoMessage("AIdentity[1]", MessageType.Regular, Timeout));
            if (args.IsError)
            {
                // An error reply is mapped to ChannelInExclusiveCommsMode only when its code
                // matches that error. Every other error becomes FailControllerType.
                return ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString(args.MsgReceived) != (int)CommApiErrors.ChannelInExclusiveCommsMode ?
                    ConnectResult.FailControllerType : ConnectResult.ChannelInExclusiveCommsMode;
            }
            if (args.IsBoot)
                return ConnectResult.FailControllerInBootMode;

            // A reply that is not an integer also fails, and type is then left at 0 by TryParse.
            return int.TryParse(args.MsgReceived, out type) ? ConnectResult.Success : ConnectResult.FailControllerType;
        }

        /// <summary>
        /// Only boot mode fails this check. Error replies and unparsable replies both count as
        /// success, with type -1.
        /// </summary>
        internal static ConnectResult ReadCableType(CommAPI api, out int type)
        {
            type = -1;
            AACommEventArgs args = api.SendReceive(new SyvaZoMessage("AIdentity[22]", MessageType.Regular, Timeout));
            if (args.IsError)
                return ConnectResult.Success; // this query may fail legitimately in ~legacy controllers, or if there's some unexpected problem. The most important thing for us is that the controller is not in boot mode
            if (args.IsBoot)
                return ConnectResult.FailControllerInBootMode;

            if (!int.TryParse(args.MsgReceived, out type))
                type = -1; // represents an unknown cable
            return ConnectResult.Success;
        }

        internal static bool ClearRS232Buffer(CommAPI api)
        {
            // we used to clear the Rx buffer prior to the 1st command to the controller, because there are issues with unterminated errors.
            // we currently use it also to clear the Tx buffer which prevents issue where the 1st error is sent late by FW, missing the 2nd
            // command in its history buffer and by that the recover mechanism doesn't work (forcing a physical power cycle)
            // In addition the operation can guarantee that the USB->rs232 connection truly works since it returns result in ~5msec, as
            // opposed to a 100msec timeout, and a possible ERR Busy response will also be a sign that the physical rs232 cable is connected 
            bool wasSynced(string cmdRx) => cmdRx.StartsWith("ERR Sync: ");

            // The first empty command gets a longer 1000 ms timeout to drain the link. A sync
            // error on it returns false without sending the second probe.
            if (wasSynced(api.SendReceive(new SyvaZoMessage("", MessageType.Regular, 1000)).MsgReceived))
                return false;

            // The second probe uses the 100 ms timeout, and the link counts as clean only if it
            // also avoids a sync error.
            return !wasSynced(api.SendReceive(new SyvaZoMessage("", MessageType.Regular, Timeout)).MsgReceived);
        }

        /// <summary>
        /// Throws a bare Exception when the reply is not an integer. ReadAboutData catches it and
        /// reports FailAboutIdentityIndex.
        /// </summary>
        private static int GetValueAndCheck(CommAPI api, string query)
        {
            if (int.TryParse(api.SendReceive(new SyvaZoMessage(query)).MsgReceived, out int value))
                return value;

            throw new Exception();
        }

        internal static ConnectResult ReadAboutData(CommAPI api, bool forceAboutData)
        {
            // verify there's a controller generating about data (otherwise the subsequent commands will take a long timeout and connect will also be very long)
            string version;
            int product;
            try
            {
                // Product and version are read first. Any failure in these queries fails the whole
                // method before any file is touched.
                product = GetValueAndCheck(api, "AIdentity[10]");
                version = ReadVersion(api);
            }
            catch
            {
                return ConnectResult.FailAboutIdentityIndex;
            }
            int type = api.CurrentConnectionData.ControllerType;
            // For example, controller type 3 and version "1.2.3" give the Personal folder plus
            // "/PCSuite/ApplicationData/3/1.2.3/". A firmware change therefore selects a different
            // cache.
            string cacheFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/PCSuite/ApplicationData/" + $"{type}/{version}/";
            string messagesFile = cacheFolder + "ControllerMessagesList.xml";
            string fwInfoFile = $"{cacheFolder}FwInfo_PeakCL_{product}.ver";

            // Forcing deletes both cached files, so the fetch path below runs. Any IO exception
            // ends with FailIOOperation.
            if (forceAboutData)
            {
                try
                {
                    if (File.Exists(messagesFile))
                        File.Delete(messagesFile);
                    if (File.Exists(fwInfoFile))
                        File.Delete(fwInfoFile);
                }
                catch (Exception)
                {
                    return ConnectResult.FailIOOperation;
                }
            }

            if (File.Exists(messagesFile))
            {
                // cached 'about' data already exits
                return InitFromFileAndCheck(api, messagesFile, fwInfoFile, true);
            }

            // about data doesn't exist or isn't relevant anymore (anyway re-fetch it)
            ConnectResult res = AboutReader.ReadAboutData(api, type, version);
            if (res != ConnectResult.Success)
                return res;

            return InitFromFileAndCheck(api, messagesFile, fwInfoFile, false);
        }

        private static string ReadVersion(CommAPI api)
        {
            int majorVer = GetValueAndCheck(api, "AIdentity[4]");
            // Below this threshold the single identity value is turned into a legacy version
            // string. Otherwise five more indexes are read, and any failure among them throws.
            if (majorVer < 4444)
                return ControllerIdentityVersions.LegacyFirmwareVersionStr(majorVer);

            int custom = GetValueAndCheck(api, "AIdentity[26]");
            int major = GetValueAndCheck(api, "AIdentity[27]");
            int minor = GetValueAndCheck(api, "AIdentity[28]");
            int phase = GetValueAndCheck(api, "AIdentity[29]");
            int revision = GetValueAndCheck(api, "AIdentity[30]");
            return ControllerIdentityVersions.BuildVersionString(new[] { custom, major, minor, phase, revision });
        }

        /// <summary>
        /// InitContainerFromFile returns a non-empty string on failure. A file that loads but whose
        /// mnemonic count differs from identity index 21 is also reported as corrupt.
        /// </summary>
        private static ConnectResult InitFromFileAndCheck(CommAPI api, string expectedMessagesFile, string expectedFwInfoFile, bool aboutExists)
        {
            // verify number of cached messages fits to the number reported from controller
            if (!int.TryParse(api.SendReceive(new SyvaZoMessage("AIdentity[21]")).MsgReceived, out int nMnemonic))
                return ConnectResult.FailAboutIdentityIndex;

            if (!String.IsNullOrEmpty(api.MessagesContainer.InitContainerFromFile(expectedMessagesFile)) ||
                nMnemonic != api.MessagesContainer.AllMnemonics.Count)
                return ConnectResult.CorruptAboutFile;

            return HandleFwInfo(api, expectedFwInfoFile, aboutExists);
        }

        private static ConnectResult HandleFwInfo(CommAPI api, string expectedFwInfoFile, bool aboutExists)
        {
            // note Fw Info is a regular but non-existing message (NOT meta-command!) in Legacy FW/protocol, and since about does not get it, this query may fail legitimately on Legacy controllers
            AACommEventArgs res = api.SendReceive(new SyvaZoMessage("AFwInfo"));
            // An error reply without the "!@#FATAL: " marker is accepted as success so that reset
            // or firmware download stays possible. A fatal reply fails the connection.
            if (res.IsError)
            {
                return !res.MsgReceived.Contains("!@#FATAL: ") ? ConnectResult.Success : // no response to about data query - either no about data in controller, or invalid data (but allow us reset/downloadFW)
                                                ConnectResult.FailFwInfo;
            }

            if (File.Exists(expectedFwInfoFile))
            {
                try
                {
                    // The cached text must equal the reply exactly, including any whitespace, or
                    // the cache is reported as corrupt.
                    return File.ReadAllText(expectedFwInfoFile) == res.MsgReceived ? ConnectResult.Success : ConnectResult.CorruptAboutFile;
                }
                catch
                {
                    return ConnectResult.FailIOOperation;
                }
            }

            // in case we didn't just refresh about data, stored the fwInfo
            if (!aboutExists)
            {
                try
                {
                    File.WriteAllText(expectedFwInfoFile, res.MsgReceived);
                }
                catch
                {
                    return ConnectResult.FailIOOperation;
                }
            }

            return ConnectResult.Success;
        }

        internal static bool IsKvaserLeafConnected()
        {
            bool found = false;
            // Searches all Win32_PnPEntity objects and stops at the first whose Description
            // contains the fixed adapter text. Entries without a string Description are skipped.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity"))
            {
                using (ManagementObjectCollection objs = searcher.Get())
                {
                    foreach (ManagementBaseObject mo in objs)
                    {
                        if ((mo.GetPropertyValue("Description") as string)?.Contains("Kvaser Leaf") == true)
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }
            return found;
        }
    }
}
