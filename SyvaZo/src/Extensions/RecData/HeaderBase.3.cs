/*
 * Describes one layout of the controller's uploaded recording data. It gives where each field sits
 * among the comma-separated values, whether advanced recording and trigger logic exist, and which
 * value holds each vector slot's user unit. Trigger indices are starting points, offset by trigger
 * number.
 */
namespace SyvaZo.Extensions.RecData
{
    internal abstract class HeaderBase
    {
        public abstract bool AdvancedRecSupported { get; }
        public abstract bool RecTrigsLogicSupported { get; }

        public abstract int RecDataFirstCCCIdx { get; }
        public abstract int RecDataNumOfRecItemsIdx { get; }
        public abstract int RecDataDataBeginIdx { get; }
        public abstract int RecLengthIdx { get; }
        public abstract int RecGapIdx { get; }

        public abstract int RecTrigTypBeginIdx { get; }
        public abstract int RecTrigSrcBeginIdx { get; }
        public abstract int RecTrigValBeginIdx { get; }
        public abstract int RecTrigMaskBeginIdx { get; }
        public abstract int RecTrigValMaxBeginIdx { get; }

        public abstract int RecTrigsModeIdx { get; }
        public abstract int RecTrigsLogicRelationBeginIdx { get; }

        public abstract int RecTrigPosIdx { get; }

        public abstract int GetUserUnitsIndex(int i);
    }
}
