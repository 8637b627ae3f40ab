/*
 * Command timeouts in milliseconds, e.g. Default 2000 is two seconds and SaveToFlash 120000 is two
 * minutes. Several names match SpecialMessages constants, such as MotorOn, EventCorrect, SaveUser
 * and DownloadFPGA.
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
        public const int AfterResetWaitMAS02 = 10000;
        public const int DownloadFPGA = 60000;
    }
}
