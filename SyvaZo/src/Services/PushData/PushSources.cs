/*
 * Numbers the sources of pushed data; 0 is Unknown.
 */
namespace SyvaZo.Services.PushData
{
    public enum PushSources
    {
        Unknown = 0,
        UserProgram = 1
    }
}
