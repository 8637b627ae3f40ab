/*
 * Collects the mnemonic names of special controller commands as string constants grouped by
 * purpose, so every caller uses one spelling. Each value is spelled exactly like its member name.
 * Being const, the strings are copied into calling assemblies at build time, so changing a value
 * means rebuilding those callers.
 */
namespace SyvaZo.Services
{
    public static class SpecialMessages
    {
        // Identification
        public const string Identity = "Identity";
        public const string UnitStat = "UnitStat";              
        public const string FwInfo = "FwInfo";
        public const string About = "About";
        public const string AllStat = "AllStat";

        // Special commands
        public const string Reset = "Reset";
        public const string Save = "Save";                      
        public const string Load = "Load";                      
        public const string ParamAbout = "ParamAbout";
        public const string EventCorrect = "EventCorrect";      
        public const string SaveUser = "SaveUser";              
        public const string BuffCalc = "BuffCalc";              
        public const string CANDelay = "CANDelay";              
        public const string MotorOn = "MotorOn";                
        public const string ProgStat = "ProgStat";          
        public const string ProgInfo = "ProgInfo";          
        public const string ProgErase = "ProgErase";       
        public const string DownloadFW = "DownloadFW";    
        public const string DownloadCM = "DownloadCM";      
        public const string DownloadESI = "DownloadESI";  
        public const string DownloadFPGA = "DownloadFPGA"; 
        public const string DownloadUPBin = "DownloadUPBin";        
        public const string DownloadUProg = "DownloadUProg";        
        public const string DontDownload = "DontDownload";          

        // Recording
        public const string RecUpload = "RecUpload";                
        public const string RecUploadNext = "RecUploadNext";
        public const string ScopeUpload = "ScopeUpload";
        public const string LoggerUpload = "LoggerUpload";

        // CI
        public const string CiIdentity = "CiIdentity";
        public const string CiDeviceType = "CiDeviceType";
        public const string ConFltSnapVal = "ConFltSnapVal";
        public const string ConFltSnapSrc = "ConFltSnapSrc";
        public const string ProgSnapVal = "ProgSnapVal";
        public const string ProgSnapSrc = "ProgSnapSrc";
    }
}
