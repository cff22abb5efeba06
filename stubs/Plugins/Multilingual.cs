// Stand-in for Plugin.Multilingual (not served by NuGet here): the phone's culture and the app's
// current one.
using System.Globalization;

namespace Plugin.Multilingual
{
    public class CrossMultilingual
    {
        public static CrossMultilingual Current { get; } = new CrossMultilingual();

        public CultureInfo DeviceCultureInfo { get; } = CultureInfo.CurrentUICulture;
        public CultureInfo CurrentCultureInfo { get; set; } = CultureInfo.CurrentUICulture;
    }
}
