namespace SyvaZo.Shared
{
    /// <summary>
    /// All values are in milliseconds, for example 2000 is 2 seconds.
    /// </summary>
    public static class TimeoutMs
    {
        // Timeout in ms for any messages recieved
        public const int Default = 2000;

        // Timeout for Saving to flash to INT flash,
        // total flash erase takes 6 sec. at 150 MHz, and 30 sec. at 45 MHz external frequency
        public const int SaveToFlash = 10000;

        // Timeout for Motor On command
        public const int MotorOn = 20000;

        // Timeout for finding pulse/rev correction on spindle on RDC via the EventCorrect command
        public const int EventCorrect = 10000;

        // Time to allow for Program erase.
        public const int ProgErase = 3000;

        // Timeout for Writing User Data to Controller (only MAS-01)
        public const int SaveUser = 3000;

        // Timeout for encoder pulse ratio correction calculation on the spindle
        public const int EPPCalc = 5000;

        // Timeout for Erasing Flash
        public const int EraseFlash = 22000;

        //Reset is tested separately
        public const int Reset = 10001;

        //Timeout for Reset for MAS02
        public const int ResetMAS02 = 10002;

        //Timeout For firmware download from ASCII mode.
        public const int FirmwareDownload = 6000;

        // Communication's timeout for Continious Message done by CommCANMessenger Class
        public const int ContinuousMessage = 20000;

        // Time to wait after reset, before returning for MAS01
        public const int AfterResetWait = 3000;

        // Time to wait after reset, before returning
        public const int AfterResetWaitMAS02 = 8000;

        //Timeout for FPGA download
        public const int DownloadFPGA = 60000;
    }
}
