/*
 * Field positions for the advanced layout with three triggers. Source, mask, type and value each
 * take three consecutive positions (sources 9 to 11, values 18 to 20), followed by the trigger
 * mode at 45 and two logic relations at 46 and 47.
 */
namespace SyvaZo.Extensions.RecData
{
    internal class HeaderV3 : HeaderBase
    {
        public override bool AdvancedRecSupported => true;

        public override bool RecTrigsLogicSupported => true;

        public override int RecLengthIdx => 1;

        public override int RecTrigPosIdx => 3;

        public override int RecTrigValMaxBeginIdx => 4;

        public override int RecGapIdx => 8;

        public override int RecTrigSrcBeginIdx => 9;

        public override int RecTrigMaskBeginIdx => 12;

        public override int RecTrigTypBeginIdx => 15;

        public override int RecTrigValBeginIdx => 18;

        public override int ControllerSampleRateIdx => 21;

        public override int IndexOfFirstElementIdx => 22;

        public override int IndexOfTriggerLocationIdx => 23;

        public override int IndexOfLastElementIdx => 24;

        public override int RecDataFirstCCCIdx => 25;

        public override int RecTrigsModeIdx => 45;

        public override int RecTrigsLogicRelationBeginIdx => 46;

        public override int RecDataDataBeginIdx => 80;

        public override int RecDataNumOfRecordedPointsIdx => 3;

        public override int GetUserUnitsIndex(int i)
        {
            // One position per slot; for example, slot 0 is at 55 and slot 3 at 58.
            return 55 + i;
        }
    }
}
