/*
 * Builds controller settings for data recording. ParamsToRecParamArray turns parameter names into
 * one assignment command per recording slot. The two Calculate methods turn a gap and a duration
 * into the integers the controller takes, and CalculateLengthValue reuses the rounded gap. Each
 * method first checks the CommAPI through RecParamsResolver.ValidateAPI.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System;
using SyvaZo.Extensions.RecData;
using SyvaZo.Services;

namespace SyvaZo.Shared
{
    public class DataRecParams
    {
        /// <summary>
        /// Controller keyword names for recording commands; none of them is read within this class.
        /// </summary>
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

        public static List<string> ParamsToRecParamArray(List<string> recParams, CommAPI api)
        {
            RecParamsResolver.ValidateAPI(api);
            if (recParams == null) throw new Exception("Recording parameters container is null");
            var cdb = new CanDescriptionBuilder();
            var ap = new RecParamsResolver(api);
            var lst = new List<string>();
            // Always emits exactly MaxNumOfRecVectors lines, and entries beyond that count are
            // ignored. For example, with four slots and ["X","0"], slot 1 gets the code built from
            // "X" and slots 2 to 4 get 0, because short lists and "0" entries both yield 0.
            // Indices in the text are 1-based.
            for (int i = 0; i < api.IdentityContainer.MaxNumOfRecVectors; i++)
            {
                var par = i < recParams.Count && recParams[i] != "0" ?
                    cdb.GetCanDescriptionFromParameter(recParams[i], api.IdentityContainer.NumberOfAxes, api.MessagesContainer) : 0;
                lst.Add($"A{ap.RecParam}[{i + 1}]={par}");
            }
            return lst;
        }

        public static int CalculateActualGapValue(double gap, CommAPI api)
        {
            RecParamsResolver.ValidateAPI(api);
            // Math.Round sends halves to the even integer. With gap 100 and a loop rate of 20000,
            // this gives 100 / 1000 * 20000 = 2000.
            int actualGap = (int)Math.Round(gap / 1000.0 * api.IdentityContainer.CurrentLoopSampleRate);
            // A result of 0 is raised to 1, which also keeps the divisor in CalculateLengthValue
            // nonzero.
            return Math.Max(1, actualGap);
        }

        /// <summary>
        /// Calculate sample length for recording 
        /// </summary>
        /// <param name="gap">in uS</param>
        /// <param name="duration">in ms</param>
        /// <param name="api"></param>
        /// <returns>lenght of recording calculated in loop number</returns>
        public static int CalculateLengthValue(double gap, double duration, CommAPI api)
        {
            RecParamsResolver.ValidateAPI(api);
            //calculate actual Gap that is send to controller min values is 1 gap is in uS
            int actualGap = CalculateActualGapValue(gap, api);

            // Continuing the example, duration 500 gives 500 / 2000 * 20000 = 5000. Like the gap,
            // the length never drops below 1.
            int length = (int)Math.Round(duration / actualGap
                                              * api.IdentityContainer.CurrentLoopSampleRate);
            return Math.Max(1, length);
        }


    }
}
