/*
 * AxisRef numbers the letters A to L from 0 to 11; FlashSizes starts at 1.
 */
namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    internal enum AxisRef { A=0, B, C, D, E, F, G, H, I, J, K, L }
    internal enum FlashSizes { Model4K = 1, Model8K }
}
