/*
 * Chooses the header layout from the controller's identity and message list, and derives the
 * command names that the manager and trigger classes send. On layouts with advanced recording, the
 * names gain an "A" suffix or a "[1]" index.
 */
using System;

namespace SyvaZo.Extensions.RecData
{
    internal class RecParamsResolver
    {
        public HeaderBase Header { get; }
        public bool RecTrigValMaxSupported { get; }
        public bool DoubleSupported { get; }

        public string RecData { get; } = "RecData";
        public string RecParam { get; } = "RecParam";
        public string RecLength { get; } = "RecLength";
        public string RecGap { get; } = "RecGap";
        public string RecStat { get; } = "RecStat";
        public string RecStart { get; } = "RecStart";
        public string RecStop { get; } = "RecStop";
        public string RecUpload { get; } = "RecUpload";
        public string RecTrigForce { get; } = "RecTrigForce";
        public string RecTrigPos { get; } = "RecTrigPos";
        
        internal RecParamsResolver(CommAPI api)
        {
            // At most 8 vectors selects the first layout; otherwise having both RecDataB and
            // RecTrigsLogic selects the third, and anything else the second.
            if (api.IdentityContainer.MaxNumOfRecVectors <= 8)
                Header = new HeaderV1();
            else if (api.MessagesContainer.Contains("RecDataB") && api.MessagesContainer.Contains("RecTrigsLogic"))
                Header = new HeaderV3();
            else
                Header = new HeaderV2();

            // Independent of the layout: RecTrigValMax commands are added whenever the controller
            // knows RecTrigsLogic.
            RecTrigValMaxSupported = api.MessagesContainer.Contains("RecTrigsLogic");
            DoubleSupported = api.IdentityContainer.Features_01.DoublePhase_1_Supported;

            if (!Header.AdvancedRecSupported) return;

            // Callers prefix "A", so RecStart is sent as "ARecStart[1]" here and as "ARecStart"
            // without advanced recording.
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

        /// <summary>
        /// Shared precondition for every manager step and for building a trigger.
        /// </summary>
        internal static void ValidateAPI(CommAPI api)
        {
            if (api == null)
                throw new Exception("Invalid input argument: API is null");

            if (!api.IsConnected)
                throw new Exception("Invalid input argument: API not connected");
        }
    }
}
