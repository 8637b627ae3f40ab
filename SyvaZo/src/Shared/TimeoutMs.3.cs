/*
 * Timeout constants in milliseconds for operations that need longer than the 2000 ms default. Both
 * flash operations allow 120000 ms, which is two minutes.
 */
namespace SyvaZo.Shared
{
    public static class TimeoutMs
    {
        public const int Default = 2000;
        public const int SaveToFlash = 120000;
        public const int LoadFromFlash = 120000;
        public const int MotorOn = 20000;
        public const int EventCorrect = 10000;
        public const int ProgErase = 3000;
        public const int DownloadUPBin = 10000;
        public const int SaveUser = 3000;
        public const int EPPCalc = 5000;
        public const int EraseFlash = 22000;
        /// <summary>
        /// Reset and ResetMAS02 differ by only 1 ms, so each reset kind has a distinct timeout
        /// value.
        /// </summary>
        public const int Reset = 10001;
        public const int ResetMAS02 = 10002;
        public const int FirmwareDownload = 6000;
        public const int ContinuousMessage = 20000;
        public const int AfterResetWait = 3000;
        public const int AfterResetWaitMAS02 = 8000;
        /// <summary>
        /// 60000 ms gives the FPGA download one minute.
        /// </summary>
        public const int DownloadFPGA = 60000;
    }
}
