/*
 * Describes where each field sits in the comma-separated recording upload for one controller
 * format. Each property is a zero-based position in the list of parsed numbers, so
 * RecordingDataContainer can read fields without knowing the format. AdvancedRecSupported decides
 * whether SendRecordingParams accepts more than one trigger. RecTrigsLogicSupported decides
 * whether the three-trigger layout with mode and logic relations is read.
 */
using SyvaZo.Services;

namespace SyvaZo.Extensions.RecData
{
    /// <summary>
    /// Base recording upload header
    /// </summary>
    internal abstract class HeaderBase
    {
        public abstract bool AdvancedRecSupported { get; }

        public abstract bool RecTrigsLogicSupported { get; }

        public virtual int RecDataNumOfRequestedPointsIdx => 1;

        public abstract int RecLengthIdx { get; }

        public abstract int RecTrigPosIdx { get; }

        public abstract int RecTrigValMaxBeginIdx { get; }

        public abstract int RecGapIdx { get; }

        public abstract int RecTrigSrcBeginIdx { get; }

        public abstract int RecTrigMaskBeginIdx { get; }

        public abstract int RecTrigTypBeginIdx { get; }

        public abstract int RecTrigValBeginIdx { get; }

        public abstract int ControllerSampleRateIdx { get; }

        public abstract int IndexOfFirstElementIdx { get; }

        public abstract int IndexOfTriggerLocationIdx { get; }

        public abstract int IndexOfLastElementIdx { get; }

        public abstract int RecDataFirstCCCIdx { get; }

        /// <summary>
        /// Get the index for the 'user units' idx, input is the vector num
        /// </summary>
        /// <param name="i">Vector index</param>
        /// <returns>User units index</returns>
        public abstract int GetUserUnitsIndex(int i);

        /// <summary>
        /// Formats without trigger logic return -1 here and for the relation position. Both are
        /// read only when RecTrigsLogicSupported is true.
        /// </summary>
        public abstract int RecTrigsModeIdx { get; }

        public abstract int RecTrigsLogicRelationBeginIdx { get; }

        public abstract int RecDataDataBeginIdx { get; }

        public abstract int RecDataNumOfRecordedPointsIdx { get; }
    }
}
