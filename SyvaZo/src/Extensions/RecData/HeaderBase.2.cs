/*
 * Describes one layout of the controller's recording header: where each field sits in the uploaded
 * comma-separated list and which recording features the layout supports. RecParamsResolver picks a
 * concrete layout, and RecordingDataContainer reads the upload through it.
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

        /// <summary>
        /// Returns the list position of the user-units field for recording slot i.
        /// </summary>
        public abstract int GetUserUnitsIndex(int i);
    }
}
