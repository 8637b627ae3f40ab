/*
 * Turns recording settings into controller command strings and sample counts.
 * ParamsToRecParamArray fills every recording vector slot the controller identity allows from a
 * list of signal entries. CalculateActualGapValue and CalculateLengthValue convert a gap and a
 * duration into counts from the current loop sample rate, and CalculateLengthValue builds on the
 * already rounded gap. Every method first checks the api with RecParamsResolver.ValidateAPI.
 */
using SyvaZo.Extensions.RecData;
using System.Collections.Generic;
using System;

namespace SyvaZo.Shared
{
    public class DataRecParams
    {
        public const string RecUploadNextS = "RecUploadNext";
        public const string RecUploadS = "RecUpload";
        public const string RecTrigTypS = "RecTrigTyp";
        public const string RecTrigValS = "RecTrigVal";
        public const string RecTrigMaskS = "RecTrigMask";
        public const string RecTrigValMaxS = "RecTrigValMax";
        public const string RecTrigSrcS = "RecTrigSrc";
        public const string RecTrigPosS = "RecTrigPos";
        public const string RecTrigForceS = "RecTrigForce";
        public const string RecTrigsLogicS = "RecTrigsLogic";
        public const string RecTrigsModeS = "RecTrigsMode";
        public const string RecDataS = "RecData";
        public const string RecParamS = "RecParam";
        public const string RecLengthS = "RecLength";
        public const string RecGapS = "RecGap";
        public const string RecStatS = "RecStat";
        public const string RecStartS = "RecStart";
        public const string RecStopS = "RecStop";

        public static List<string> ParamsToRecParamArray(List<string> recParams, CommAPI api, int recSysID = 1)
        {
            RecParamsResolver.ValidateAPI(api);
            if (recParams == null)
            {
                throw new Exception("Recording parameters container is null");
            }

            // The given recording system's vectors: RecParamB for system 2 on an advanced header.
            var prm = new RecParamsResolver(api, recSysID);
            var result = new List<string>();

            // One command is made per slot up to MaxNumOfRecVectors. Slots beyond the supplied
            // list are still sent, cleared to 0, and list entries beyond the slot count are
            // ignored.
            for (int i = 0; i < api.IdentityContainer.MaxNumOfRecVectors; i++)
            {
                // An entry that is missing or equal to "0" becomes 0 without conversion. Any other
                // entry goes through CanDescriptionBuilder with the axis count and messages
                // container.
                int can =
                    i >= recParams.Count
                    || "0" == recParams[i]
                    ? 0
                    : SyvaZo.Services.CanDescriptionBuilder.GetCanDescriptionFromParameter(recParams[i], api.IdentityContainer.NumberOfAxes, api.MessagesContainer);

                // Slot numbers are 1-based, so list item 0 becomes "A{RecParam}[1]=...".
                result.Add($"A{prm.RecParam}[{i + 1}]={can}");
            }
            return result;
        }

        public static int CalculateActualGapValue(double gap, CommAPI api)
        {
            RecParamsResolver.ValidateAPI(api);
            // Example: gap 0.5 at a sample rate of 16000 gives round(0.0005 × 16000) = 8.
            // Math.Round sends halves to the even value.
            int result = (int)Math.Round(gap / 1000 * api.IdentityContainer.CurrentLoopSampleRate);

            // A result below 1, as from a zero or negative gap, is raised to 1.
            return Math.Max(1, result);
        }

        public static int CalculateLengthValue(double gap, double duration, CommAPI api)
        {
            RecParamsResolver.ValidateAPI(api);
            // Example: duration 2 with that gap of 8 gives round(2 / 8 × 16000) = 4000. A zero or
            // negative duration yields 1.
            int result = (int)Math.Round((duration / CalculateActualGapValue(gap, api)) * api.IdentityContainer.CurrentLoopSampleRate);

            return Math.Max(1, result);
        }
    }
}
