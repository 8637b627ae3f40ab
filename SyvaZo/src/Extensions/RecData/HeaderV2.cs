/*
 * Field positions for a single-trigger layout: CCC values start at 15, user units at 45 plus the
 * slot, and recorded data at 80. Trigger logic fields are absent.
 */
namespace SyvaZo.Extensions.RecData
{
    internal class HeaderV2 : HeaderBase
    {
        public override bool AdvancedRecSupported => false;
        public override bool RecTrigsLogicSupported => false;

        public override int RecLengthIdx => 1;

        public override int RecTrigPosIdx => 3;

        public override int RecTrigValMaxBeginIdx => 4;

        public override int RecGapIdx => 6;

        public override int RecTrigSrcBeginIdx => 7;

        public override int RecTrigMaskBeginIdx => 8;

        public override int RecTrigTypBeginIdx => 9;

        public override int RecTrigValBeginIdx => 10;

        public override int ControllerSampleRateIdx => 11;

        public override int IndexOfFirstElementIdx => 12;

        public override int IndexOfTriggerLocationIdx => 13;

        public override int IndexOfLastElementIdx => 14;

        public override int RecDataFirstCCCIdx => 15;

        /// <summary>
        /// -1 because this layout has no trigger mode or relations; the upload parser never reads
        /// them here.
        /// </summary>
        public override int RecTrigsModeIdx => -1;

        public override int RecTrigsLogicRelationBeginIdx => -1;

        public override int RecDataDataBeginIdx => 80;

        public override int RecDataNumOfRecordedPointsIdx => 3;

        public override int GetUserUnitsIndex(int i)
        {
            // One position per slot with no gaps; for example, slot 2 is read from position 47.
            return 45 + i;
        }
    }
}
