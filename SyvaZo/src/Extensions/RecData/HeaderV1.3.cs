/*
 * RecParamsResolver picks this layout for controllers with at most 8 recording vectors, and it has
 * no advanced recording or trigger logic. The -1 indices mark the mode and logic fields this
 * layout lacks; RecordingDataContainer reads those only when RecTrigsLogicSupported is true.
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

        public override int RecTrigsModeIdx => -1;

        public override int RecTrigsLogicRelationBeginIdx => -1;

        public override int RecTrigPosIdx => 25;

        /// <summary>
        /// User-unit slots are not contiguous here: for example i=3 maps to 22 and i=4 maps to 26.
        /// </summary>
        public override int GetUserUnitsIndex(int i)
        {
            // With at most 8 vectors, i from 0 to 3 maps to 19 to 22, and i from 4 to 7 maps to 26
            // to 29.
            if (i >= 4)
            {
                return 22 + i;
            }

            return 19 + i;
        }
    }
}
