/*
 * Decodes one feature word into 31 yes-or-no flags, each testing a single bit. The word is the
 * value ReadIdentity receives for item 25; after Clear it is 0, and every flag reads false. The
 * flags are not listed in bit order, and bit 0x20 has no property, so check the masks before
 * adding a flag.
 */
namespace SyvaZo.Services
{
    public class ControllerIdentityFeature_01
    {
        /// <summary>
        /// Set once in the constructor, and ReadIdentity builds a new object on every read, so the
        /// flags never change after construction.
        /// </summary>
        private readonly int _Identity_26;


        /// <summary>
        /// Example: a word of 0x5 sets CNC_Feature_1_Supported and CNC_Feature_2_Supported, while
        /// LearnProcess_Supported, which tests 0x2, stays false.
        /// </summary>
        public bool CNC_Feature_1_Supported              => (_Identity_26 &               0x1) > 0;
        public bool CNC_Feature_2_Supported              => (_Identity_26 &               0x4) > 0;
        public bool CNC_Feature_3_Supported              => (_Identity_26 &              0x10) > 0;
        public bool LearnProcess_Supported               => (_Identity_26 &               0x2) > 0;
        public bool DInFault_Supported                   => (_Identity_26 &               0x8) > 0;
        public bool AllStat_MotorTemp_Supported          => (_Identity_26 &              0x40) > 0;
        public bool PwrTempMergedWithBoardTemp           => (_Identity_26 &              0x80) > 0;
        public bool CNC_Feature_5_Supported              => (_Identity_26 &             0x100) > 0;
        public bool HomingByLock_Supported               => (_Identity_26 &             0x200) > 0;
        public bool VectorMotion_Supported               => (_Identity_26 &             0x400) > 0;
        public bool CNC_TrueJerk_Supported               => (_Identity_26 &             0x800) > 0;
        public bool UserProgVarNames_Supported           => (_Identity_26 &            0x1000) > 0;
        public bool FullCurrDirOperation                 => (_Identity_26 &            0x2000) > 0;
        public bool CNC_Feature_6_Supported              => (_Identity_26 &            0x4000) > 0;
        public bool DataLoggerByTime                     => (_Identity_26 &            0x8000) > 0;
        public bool GearMasterProfiler                   => (_Identity_26 &           0x10000) > 0;
        public bool SmoothAutophase                      => (_Identity_26 &           0x20000) > 0;
        public bool DynamicArrayIndexing                 => (_Identity_26 &           0x40000) > 0;
        public bool HallsOnlyCommutation                 => (_Identity_26 &           0x80000) > 0;
        public bool CNC_Feature_7_Supported              => (_Identity_26 &          0x100000) > 0;
        public bool DoubleFlash_Supported                => (_Identity_26 &          0x200000) > 0;
        public bool HomingSteps_17_18_Supported          => (_Identity_26 &          0x400000) > 0;
        public bool CNC_Feature_8_Supported              => (_Identity_26 &          0x800000) > 0;
        public bool MasterPWM_Supported                  => (_Identity_26 &         0x1000000) > 0;
        public bool FloatPhase_1_Supported               => (_Identity_26 &         0x2000000) > 0;
        public bool MultipleGantry_Supported             => (_Identity_26 &         0x4000000) > 0;
        public bool HomingSteps_19_20_Supported          => (_Identity_26 &         0x8000000) > 0;
        public bool DoublePhase_1_Supported              => (_Identity_26 &        0x10000000) > 0;
        public bool HighPrecGainScale_Supported          => (_Identity_26 &        0x20000000) > 0;
        public bool InjectTypeBeforeMotorOn              => (_Identity_26 &        0x40000000) > 0;
        /// <summary>
        /// 0x80000000 is a uint literal, so this AND is done on long values. A word of int.MinValue
        /// yields 0x80000000 as a positive long, and the flag reads true.
        /// </summary>
        public bool CommutationLearnVBus                 => (_Identity_26 &        0x80000000) > 0;

        /// <summary>
        /// Internal, so code outside this assembly cannot build the flags from a word of its own.
        /// </summary>
        internal ControllerIdentityFeature_01(int identity_26)
        {
            _Identity_26 = identity_26;
        }
    } // class ControllerIdentityFeature_01
} // namespace SyvaZo.Services
