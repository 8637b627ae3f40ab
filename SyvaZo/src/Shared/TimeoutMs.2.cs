/*
 * Per-operation timeouts in milliseconds. Flash save and load allow 120000 ms, two minutes,
 * against 2000 ms for Default.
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
        public const int Reset = 10001;
        public const int ResetMAS02 = 10002;
        public const int FirmwareDownload = 6000;
        public const int ContinuousMessage = 20000;
        public const int AfterResetWait = 3000;
        /// <summary>
        /// Underscores are digit separators only: 10_000 equals 10000 and 60_000 equals 60000.
        /// </summary>
        public const int AfterResetWaitMAS02 = 10_000;
        public const int DownloadFPGA = 60_000;

    }
}
