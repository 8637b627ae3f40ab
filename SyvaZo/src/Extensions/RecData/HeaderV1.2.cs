/*
 * Layout picked when the controller records at most 8 vectors; it allows a single trigger and has
 * no trigger logic.
 */
namespace SyvaZo.Extensions.RecData
{
    internal class HeaderV1 : HeaderBase
    {
        public override bool AdvancedRecSupported => false;
        public override bool RecTrigsLogicSupported => false;
        public override int RecDataFirstCCCIdx => 1;
        public override int RecDataNumOfRecItemsIdx => 25;
        public override int RecDataDataBeginIdx => 40;
        public override int RecLengthIdx => 9;
        public override int RecGapIdx => 10;
        public override int RecTrigTypBeginIdx => 13;
        public override int RecTrigSrcBeginIdx => 11;
        public override int RecTrigValBeginIdx => 14;
        public override int RecTrigMaskBeginIdx => 12;
        public override int RecTrigValMaxBeginIdx => 30;
        /// <summary>
        /// Both are -1; the only code that reads them runs when RecTrigsLogicSupported is true,
        /// which it is not here.
        /// </summary>
        public override int RecTrigsModeIdx => -1;
        public override int RecTrigsLogicRelationBeginIdx => -1;
        public override int RecTrigPosIdx => 25;

        /// <summary>
        /// Slots 0 to 3 map to positions 19 to 22, and later slots skip 23 to 25, e.g. slot 4 maps
        /// to 26.
        /// </summary>
        public override int GetUserUnitsIndex(int i) => i < 4 ? 19 + i : 22 + i;
    }
}
