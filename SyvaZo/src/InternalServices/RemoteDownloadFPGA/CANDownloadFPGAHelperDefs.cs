/*
 * Internal enumerations for the FPGA download over CAN: twelve axis letters and two flash size
 * models.
 */
namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    /// <summary>
    /// A through L take 0 to 11 in order, and the trailing comments show each value in binary.
    /// </summary>
    internal enum AxisRef
    {
        A = 0,//000,0000
        B,    //000,0001
        C,    //000,0010
        D,    //000,0011
        E,    //000,0100
        F,    //000,0101
        G,    //000,0110
        H,    //000,0111
        I,    //000,1000
        J,    //000,1001
        K,    //000,1010
        L     //000,1011
    }

    /// <summary>
    /// Starts at 1, so a zero value names no flash model.
    /// </summary>
    internal enum FlashSizes
    {
        Model4K = 1,
        Model8K = 2
    }
}
