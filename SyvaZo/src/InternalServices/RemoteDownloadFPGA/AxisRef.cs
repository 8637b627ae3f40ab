/*
 * Names the twelve axes A to L, numbered 0 to 11 in order.
 */
namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    internal enum AxisRef: int
    {
        A, 
        B, 
        C, 
        D, 
        E, 
        F, 
        G, 
        H,
        I, J, K, L
    }
}
