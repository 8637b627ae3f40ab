/*
 * Flash model sizes numbered from 1, so a default zero is unnamed.
 */
namespace SyvaZo.InternalServices.RemoteDownloadFPGA
{
    public enum FlashSizes: int
    {
        Model4K = 1,
        Model8K = 2,
    }
}
