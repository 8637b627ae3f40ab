/*
 * Advanced layout used when the controller knows both RecDataB and RecTrigsLogic. Each trigger
 * field has three consecutive values, one per trigger, starting at 9, 12, 15 and 18.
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

        public override int RecTrigTypBeginIdx => 15;

        public override int RecTrigSrcBeginIdx => 9;

        public override int RecTrigValBeginIdx => 18;

        public override int RecTrigMaskBeginIdx => 12;

        public override int RecTrigValMaxBeginIdx => 4;

        /// <summary>
        /// The multi-trigger mode is at 45, followed by the two logical relations at 46 and 47.
        /// </summary>
        public override int RecTrigsModeIdx => 45;

        public override int RecTrigsLogicRelationBeginIdx => 46;

        public override int RecTrigPosIdx => 3;

        public override int GetUserUnitsIndex(int i)
        {
            // The unit of vector slot i sits at 55+i.
            return 55 + i;
        }
    }
}
