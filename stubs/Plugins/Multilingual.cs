// Stand-in for Plugin.Multilingual (not served by NuGet here): the phone's culture and the app's
// current one.
using System.Globalization;

namespace Plugin.Multilingual
{
    public interface IMultilingual
    {
        CultureInfo DeviceCultureInfo { get; }
        CultureInfo CurrentCultureInfo { get; set; }
    }

    public static class CrossMultilingual
    {
        public static IMultilingual Current { get; } = new Multilingual();

        class Multilingual : IMultilingual
        {
            public CultureInfo DeviceCultureInfo { get; } = CultureInfo.CurrentUICulture;
            public CultureInfo CurrentCultureInfo { get; set; } = CultureInfo.CurrentUICulture;
        }
    }
}
