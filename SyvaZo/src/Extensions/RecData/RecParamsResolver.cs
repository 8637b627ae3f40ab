/*
 * Works out, once per connection, which recording header layout the controller uses and builds the
 * command mnemonics for one recording system. The constructor reads the controller's vector count
 * and message table to pick HeaderV1, HeaderV3 or HeaderV2. When that header supports advanced
 * recording, it adds an axis letter or a [recSysID] index to each name. The other recording
 * classes read these strings and flags to build their commands, and nothing changes after
 * construction.
 */
using System;
using SyvaZo.Services;
using SyvaZo.Shared;

namespace SyvaZo.Extensions.RecData
{
    public class RecParamsResolver
    {
        /// <summary>
        /// Chosen in the constructor; its AdvancedRecSupported flag and point-count indices decide
        /// every string built below.
        /// </summary>
        internal HeaderBase Header { get; }
        /// <summary>
        /// Base names only; the constructor may append a system suffix, so the final values exist
        /// only after construction.
        /// </summary>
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

        /// <summary>
        /// 1-based; the constructor maps system 1 to axis index 0.
        /// </summary>
        public int RecSysID { get; }
        public bool RecTrigValMaxSupported { get; }
        /// <summary>
        /// When false, trigger values are sent as whole ints and fractional ones are rejected.
        /// </summary>
        public bool DoubleSupported { get; }
        public bool AdvancedRecSupported => Header.AdvancedRecSupported;
        public string RecDataNumOfRequestedPoints { get; }
        public string RecDataNumOfRecordedPoints { get; }

        private const int NumOfRecParams_V1 = 8;
        /// <summary>
        /// Eight or fewer recording vectors selects the first layout: 8 gives true, 9 gives false.
        /// </summary>
        public static bool HeaderV1(int nRecParams)
        {
            return nRecParams <= NumOfRecParams_V1;
        }

        /// <summary>
        /// Needs both mnemonics; the constructor repeats this same test inline.
        /// </summary>
        public static bool HeaderV3(ControllerMessagesContainer mc)
        {
            return mc.Contains("RecDataB") &&
                   mc.Contains(DataRecParams.RecTrigsLogicS);
        }

        public RecParamsResolver(CommAPI api, int recSysID = 1)
        {
            // Order matters: the vector-count test wins even when the V3 mnemonics exist, and V2
            // is the fallback.
            if (HeaderV1(api.IdentityContainer.MaxNumOfRecVectors))
                Header = new HeaderV1();
            else if (api.MessagesContainer.Contains("RecDataB") &&
                     api.MessagesContainer.Contains(DataRecParams.RecTrigsLogicS))
                Header = new HeaderV3();
            else
                Header = new HeaderV2();

            RecSysID = recSysID;
            RecTrigValMaxSupported = api.MessagesContainer.Contains(DataRecParams.RecTrigsLogicS);
            DoubleSupported = api.IdentityContainer.Features_01.DoublePhase_1_Supported;

            if (Header.AdvancedRecSupported)
            {
                // RecData and RecParam get the axis string for index recSysID - 1; the other names
                // get a bracketed index, e.g. RecStat[2] for system 2.
                var strAxis = AACommAxisHelper.ToAxisStr(recSysID - 1);
                RecData += strAxis;
                RecParam += strAxis;
                var strIdx = $"[{recSysID}]";
                RecLength += strIdx;
                RecGap    += strIdx;
                RecTrigPos += strIdx;
                RecStat += strIdx;
                RecStart += strIdx;
                RecStop += strIdx;
                RecTrigForce += strIdx;
                RecUpload += strIdx;
            }

            // Built after the suffixing, so the index addresses the system-specific RecData name.
            RecDataNumOfRequestedPoints =
                $"{RecData}[{Header.RecDataNumOfRequestedPointsIdx}]";
            RecDataNumOfRecordedPoints = 
                $"{RecData}[{Header.RecDataNumOfRecordedPointsIdx}]";
        }

        /// <summary>
        /// Advanced headers pass the system as the index and the step as a second argument: system
        /// 2, step 1 gives "RecUploadNext[2], 1"; otherwise step 1 gives "RecUploadNext[1]".
        /// </summary>
        public string GetRecUploadNext(int idx)
        {
            if (Header.AdvancedRecSupported)
                return $"RecUploadNext[{RecSysID}], {idx}";
            
            return $"RecUploadNext[{idx}]";
        }
        
        /// <summary>
        /// Throws a plain Exception, not ArgumentException, for a null or disconnected API.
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
