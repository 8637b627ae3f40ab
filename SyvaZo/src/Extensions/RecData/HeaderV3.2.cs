/*
 * Layout used when the controller offers both RecDataB and RecTrigsLogic; it enables indexed
 * multi-trigger commands and reading the trigger mode and logic back.
 */
namespace SyvaZo.Extensions.RecData
{
    internal class HeaderV3 : HeaderBase
    {
        public override bool AdvancedRecSupported => true;
        public override bool RecTrigsLogicSupported => true;
        public override int RecDataFirstCCCIdx => 25;
        public override int RecDataNumOfRecItemsIdx => 3;
        public override int RecDataDataBeginIdx => 80;
        public override int RecLengthIdx => 1;
        public override int RecGapIdx => 8;
        /// <summary>
        /// Each trigger field is a run of three positions read at begin index plus trigger number,
        /// e.g. the types sit at 15, 16 and 17.
        /// </summary>
        public override int RecTrigTypBeginIdx => 15;
        public override int RecTrigSrcBeginIdx => 9;
        public override int RecTrigValBeginIdx => 18;
        public override int RecTrigMaskBeginIdx => 12;
        public override int RecTrigValMaxBeginIdx => 4;
        public override int RecTrigsModeIdx => 45;
        public override int RecTrigsLogicRelationBeginIdx => 46;
        public override int RecTrigPosIdx => 3;

        /// <summary>
        /// User units run from position 55, e.g. slot 3 sits at 58.
        /// </summary>
        public override int GetUserUnitsIndex(int i) => 55 + i;
    }
}
