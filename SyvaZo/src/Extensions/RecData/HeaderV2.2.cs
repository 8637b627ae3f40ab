/*
 * Layout for controllers with more than 8 vectors that lack RecDataB or RecTrigsLogic: a single
 * trigger, no logic, and sample data starting at position 80.
 */
namespace SyvaZo.Extensions.RecData
{
    internal class HeaderV2 : HeaderBase
    {
        public override bool AdvancedRecSupported => false;
        public override bool RecTrigsLogicSupported => false;
        public override int RecDataFirstCCCIdx => 15;
        public override int RecDataNumOfRecItemsIdx => 3;
        public override int RecDataDataBeginIdx => 80;
        public override int RecLengthIdx => 1;
        public override int RecGapIdx => 6;
        public override int RecTrigTypBeginIdx => 9;
        public override int RecTrigSrcBeginIdx => 7;
        public override int RecTrigValBeginIdx => 10;
        public override int RecTrigMaskBeginIdx => 8;
        public override int RecTrigValMaxBeginIdx => 4;
        /// <summary>
        /// These are -1 and are never read while RecTrigsLogicSupported is false.
        /// </summary>
        public override int RecTrigsModeIdx => -1;
        public override int RecTrigsLogicRelationBeginIdx => -1;
        public override int RecTrigPosIdx => 3;

        /// <summary>
        /// User units run in order from position 45, e.g. slot 2 sits at 47.
        /// </summary>
        public override int GetUserUnitsIndex(int i) => 45 + i;
    }
}
