/*
 * Picks the recording-data header for a controller from its vector count and known mnemonics. It
 * also exposes the recorder command names that the managers and trigger containers send, which
 * callers prefix with A. For the advanced header the names gain an A suffix or a [1] index.
 * ValidateAPI holds the null and connection checks shared by every operation.
 */
using System;

namespace SyvaZo.Extensions.RecData
{
    internal class RecParamsResolver
    {
        public HeaderBase Header { get; private set; }

        public string RecData { get; private set; } = "RecData";
        public string RecParam { get; private set; } = "RecParam";
        public string RecLength { get; private set; } = "RecLength";
        public string RecGap { get; private set; } = "RecGap";
        public string RecStat { get; private set; } = "RecStat";
        public string RecStart { get; private set; } = "RecStart";
        public string RecStop { get; private set; } = "RecStop";
        public string RecUpload { get; private set; } = "RecUpload";
        public string RecTrigForce { get; private set; } = "RecTrigForce";
        public string RecTrigPos { get; private set; } = "RecTrigPos";
        
        /// <summary>
        /// True whenever the controller knows RecTrigsLogic, whichever header was chosen; it
        /// decides whether trigger commands include RecTrigValMax.
        /// </summary>
        public bool RecTrigValMaxSupported;

        internal RecParamsResolver(CommAPI api)
        {
            if (api.IdentityContainer.MaxNumOfRecVectors <= 8)
            {
                Header = new HeaderV1();
            }
            else if (api.MessagesContainer.AllMnemonicsHashLow.Contains("RecDataB".ToLower()) && 
                     api.MessagesContainer.AllMnemonicsHashLow.Contains("RecTrigsLogic".ToLower()))
            {
                Header = new HeaderV3();
            }
            else
            {
                Header = new HeaderV2();
            }

            RecTrigValMaxSupported = api.MessagesContainer.AllMnemonicsHashLow.Contains("RecTrigsLogic".ToLower());

            // Only HeaderV3 reports advanced support, so V1 and V2 keep the plain names.
            if (!Header.AdvancedRecSupported)
            {
                return;
            }

            // For example, RecStart becomes RecStart[1] and is sent as ARecStart[1], while
            // parameter slot 3 is sent as ARecParamA[3]=...
            RecData += "A";
            RecParam += "A";
            RecLength += "[1]";
            RecGap += "[1]";
            RecTrigPos += "[1]";
            RecStat += "[1]";
            RecStart += "[1]";
            RecStop += "[1]";
            RecTrigForce += "[1]";
            RecUpload += "[1]";
        }

        internal static void ValidateAPI(CommAPI api)
        {
            if (api is null)
            {
                throw new Exception("Invalid input argument: API is null");
            }

            if (!api.IsConnected)
            {
                throw new Exception("Invalid input argument: API not connected");
            }
        }
    }
}
