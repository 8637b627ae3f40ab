/*
 * Holds a long and an optional short text; Get falls back to the long text, and then to an empty
 * string.
 */
namespace SyvaZo.Services.ParamInfo
{
    public class ParameterDescription
    {
        public string Desc { get; set; }

        public string ShortDesc { get; set; }

        public string Get(bool isShort = false) => (isShort && (ShortDesc != null)) ? ShortDesc : (Desc ?? "");

        internal static ParameterDescription BadObj => new ParameterDescription() { Desc = LocaleProvider.Instance.Unresolved };
    }
}
