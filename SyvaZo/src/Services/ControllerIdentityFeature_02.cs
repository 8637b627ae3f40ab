/*
 * Decodes the second feature word, the value ReadIdentity receives for item 62, into five flags
 * held in its lowest five bits; the zero word that Clear supplies reports every feature
 * unsupported.
 */
namespace SyvaZo.Services
{
    public class ControllerIdentityFeature_02
    {
        private readonly int _Identity_62;


        public bool DrawModeProfiler_Supported            => (_Identity_62 &               0x1) > 0;
        public bool HomingStep_21_Supported               => (_Identity_62 &               0x2) > 0;
        public bool HighPrecGainScaleOFR_Supported        => (_Identity_62 &               0x4) > 0;
        public bool AllStat_64bit_Supported               => (_Identity_62 &               0x8) > 0;
        public bool LockSrcZero_Supported                 => (_Identity_62 &              0x10) > 0;

        internal ControllerIdentityFeature_02(int identity_62)
        {
            _Identity_62 = identity_62;
        }
    } // class ControllerIdentityFeature_02 
} // namespace SyvaZo.Services
