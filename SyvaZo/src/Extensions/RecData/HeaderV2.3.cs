/*
 * Layout for controllers with more than 8 vectors that lack the RecDataB or RecTrigsLogic
 * mnemonic. It holds one trigger set, samples start at value 80, and the trigger position is read
 * from the same index 3 as the item count.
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

        public override int RecTrigsModeIdx => -1;

        public override int RecTrigsLogicRelationBeginIdx => -1;

        public override int RecTrigPosIdx => 3;

        public override int GetUserUnitsIndex(int i)
        {
            // The unit of vector slot i sits at 45+i, so slot 2 is at 47.
            return 45 + i;
        }
    }
}
