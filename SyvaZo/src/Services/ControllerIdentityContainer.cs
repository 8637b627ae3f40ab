/*
 * Reads the controller's identity table one item at a time over a CommAPI link and exposes the
 * replies as named integer properties. ReadIdentity must run first. It clears all state, fills one
 * shared reply list in request order, and then builds the feature, connectivity and version views
 * from that list. Until then, or after Clear, every view sits over an empty list or a zero word.
 * Versions keeps a reference to the list, not a copy, so a later ReadIdentity or Clear also
 * changes what an earlier Versions object reports.
 */
using System;
using System.Collections.Generic;
using SyvaZo.Shared;

namespace SyvaZo.Services
{
    public class ControllerIdentityContainer
    {
        public const string BootPrefix = "BOOT";

        /// <summary>
        /// Holds replies in the order they were requested, item 1 first; a read that stops early
        /// leaves it shorter than the table.
        /// </summary>
        private readonly List<int> _IdentityArray = new List<int>();

        /// <summary>
        /// Static, so it can be used before any identity is read: EtherCAT product types get 16000
        /// and all others get 16384.
        /// </summary>
        public static int DefaultSamplingRate(int type) => ProductTypes.IsEtherCAT(type) ? 16000 : 16384;

        public ControllerIdentityFeature_01 Features_01 { get; private set; }
        public ControllerIdentityFeature_02 Features_02 { get; private set; }

        public bool IsCiMaster => ProductTypes.IsAGM800(ProductType);
        public bool IsEtherCAT => ProductTypes.IsEtherCAT(ProductType);

        public bool InBootMode { get; private set; }
        public int UnitStat { get; private set; }
        public ControllerIdentityVersions Versions { get; private set; }
        public ControllerIdentityConnectivity Connectivity { get; private set; }

        public int ProductType => GetIdentityItem(1);
        public int SerialNumber => GetIdentityItem(2);
        public int ManufacturingDate => GetIdentityItem(6);
        public int TesterCode => GetIdentityItem(7);
        public int CustomerCode => GetIdentityItem(8);
        public int MaxContCurrent => GetIdentityItem(9);
        public int MaxPeakCurrent => GetIdentityItem(10);
        public int MinimalBusVoltage => GetIdentityItem(11);
        public int MaximalBusVoltage => GetIdentityItem(12);
        public int CurrentLoopSampleRate => GetIdentityItem(13);

        public int MaxDataRecordingPoints => GetIdentityItem(14);
        public int MaxNumOfRecVectors => GetIdentityItem(15);
        public int NumberOfAxes => GetIdentityItem(16);
        public int UP_NumOfThreads => GetIdentityItem(18);
        public int UP_DepthOfNumStack => GetIdentityItem(19);
        public int PWMMax => GetIdentityItem(20);

        public int NumberOfMessages => GetIdentityItem(21);
        public int NumOfServoAxes => GetIdentityItem(23);
        public int AnalogInputSampleRate => GetIdentityItem(24);
        /// <summary>
        /// Passes 0 to IdentityHelper.ItemAt where the plain items pass -1, which matches the zero
        /// word that Clear gives Features_01.
        /// </summary>
        public int NewFeatures_01 => IdentityHelper.ItemAt(_IdentityArray, 25, 0);

        public int FIFOPositionTrackingSize => GetIdentityItem(55);
        public int DrawMaxBlocksPerScheme => GetIdentityItem(56);
        public int DrawMaxParamsPerBlocks => GetIdentityItem(57);
        public int DrawNumOfSchemes => GetIdentityItem(58);
        public int DrawMaxFlashSize => GetIdentityItem(59);
        public int NewFeatures_02 => IdentityHelper.ItemAt(_IdentityArray, 62, 0);
        public int PrintfBufferSize => GetIdentityItem(73);
        public int PrintfDescriptorSize => GetIdentityItem(74);

        /// <summary>
        /// When the product type tests as AGM800, motor axes come from item 23; otherwise they come
        /// from item 16.
        /// </summary>
        public int NumOfMotorAxes => IsCiMaster ? NumOfServoAxes : NumberOfAxes;


        public ControllerIdentityContainer()
        {
            Clear();
        }

        public ConnectResult ReadIdentity(CommAPI api)
        {
            Clear();

            if (api == null)
                throw new Exception("CommAPI argument is null");
            if (!api.IsConnected)
                throw new Exception("CommAPI argument is disconnected");

            // The loop length is the MaxArrayIndex of the catalog's Identity entry, so the catalog
            // must be loaded and hold that entry first; for 80 the loop sends AIdentity[1] through
            // AIdentity[80].
            int maxIndex = api.MessagesContainer.GetDataFromMnemonic("Identity").MaxArrayIndex;

            for (int i = 1; i <= maxIndex; i++)
            {
                var reply = api.SendReceive(new SyvaZoMessage($"A{"Identity"}[{i}]"));
                if (reply.IsError)
                {
                    // A sync error aborts the whole read. Error codes 20 and 4016 end the loop but
                    // keep the items already read, and any other error fails the read.
                    if (reply.MsgReceived.StartsWith("ERR Sync: "))
                        return ConnectResult.FailIdentity;

                    int errorCode = ControllerErrorInterpreter.Instance.GetErrorCodeFromErrorString(reply.MsgReceived);
                    // we can get and ignore these specific errors
                    if (errorCode == 20 ||
                        errorCode == 4016)
                        break; // out of the for

                    return ConnectResult.FailIdentityIndex;
                }

                string msg = reply.MsgReceived;
                // A boot-mode reply carries BOOT after the number, so for "1234BOOT" the text
                // parsed is "1234"; a reply that starts with BOOT or lacks it ends the loop.
                if (reply.IsBoot)
                {
                    InBootMode = true;
                    int bootPPos = msg.IndexOf(BootPrefix);
                    if (bootPPos <= 0)
                        break;
                    msg = msg.Substring(0, bootPPos);
                }

                int identityValue;
                if (!int.TryParse(msg, out identityValue))
                    return ConnectResult.FailIdentityParsing;

                // Item 22 is forced to 2 on CAN and Ethernet channels, whatever the controller
                // replied. Items 25 and 62 are decoded into the feature objects before they are
                // stored.
                if (i == 22) // "BBTYPE"
                    identityValue = (api.CurrentConnectionData.CommChannelType == ChannelType.CAN) ||
                                    (api.CurrentConnectionData.CommChannelType == ChannelType.Ethernet) ? 2 : identityValue;

                else if (i == 25)
                    Features_01 = new ControllerIdentityFeature_01(identityValue);
                else if (i == 62)
                    Features_02 = new ControllerIdentityFeature_02(identityValue);

                _IdentityArray.Add(identityValue);
            } // for(int i=1; i <= maxIndex; i++)

            // get Unit Stat
            var rep = api.SendReceive(new SyvaZoMessage("AUnitStat"));
            // UnitStat is read after the table; a non-numeric reply, including an error text,
            // leaves it 0.
            int stat;
            UnitStat = int.TryParse(rep.MsgReceived, out stat) ? stat : 0;

            // Both views are built only after the loop, so Versions sees the final item count when
            // it picks the old or new layout.
            Connectivity = new ControllerIdentityConnectivity(_IdentityArray);
            Versions = new ControllerIdentityVersions(_IdentityArray, InBootMode, UnitStat);

            return ConnectResult.Success;
        }

        /// <summary>
        /// Gives Versions a fresh empty list rather than the one emptied here, so the new view does
        /// not share it.
        /// </summary>
        public void Clear()
        {
            _IdentityArray.Clear();
            Versions = new ControllerIdentityVersions(new List<int>(), false, 0);
            Connectivity = new ControllerIdentityConnectivity(new List<int>());
            Features_01 = new ControllerIdentityFeature_01(0);
            Features_02 = new ControllerIdentityFeature_02(0);
            UnitStat = 0;
            InBootMode = false;
        }

        private int GetIdentityItem(int at) => IdentityHelper.ItemAt(_IdentityArray, at, -1);
    } // class ControllerIdentityContainer
} // namespace SyvaZo.Services
