/*
 * Field positions for a single-trigger layout whose recorded data starts at position 40. User
 * units sit right after the trigger location fields.
 */
namespace SyvaZo.Extensions.RecData
{
    internal class HeaderV1 : HeaderBase
    {
        public override bool AdvancedRecSupported => false;

        public override bool RecTrigsLogicSupported => false;

        public override int RecDataFirstCCCIdx => 1;

        public override int RecLengthIdx => 9;

        public override int RecGapIdx => 10;

        public override int RecTrigSrcBeginIdx => 11;

        public override int RecTrigMaskBeginIdx => 12;

        public override int RecTrigTypBeginIdx => 13;

        public override int RecTrigValBeginIdx => 14;

        public override int ControllerSampleRateIdx => 15;

        public override int IndexOfFirstElementIdx => 16;

        public override int IndexOfTriggerLocationIdx => 17;

        public override int IndexOfLastElementIdx => 18;

        public override int RecTrigPosIdx => 25;

        public override int RecTrigValMaxBeginIdx => 30;

        public override int RecTrigsModeIdx => -1;

        public override int RecTrigsLogicRelationBeginIdx => -1;

        public override int RecDataDataBeginIdx => 40;

        /// <summary>
        /// Shares position 25 with RecTrigPosIdx, so both properties read the same number.
        /// </summary>
        public override int RecDataNumOfRecordedPointsIdx => 25;

        public override int GetUserUnitsIndex(int i)
        {
            // Slots 0 to 3 map to positions 19 to 22, and later slots skip 23 to 25. For example,
            // slot 3 gives 22 and slot 4 gives 26.
            return i < 4 ? 19 + i : 22 + i;
        }
    }
}
