// Stand-in for Xamarin.FFImageLoading.Transformations (not served by NuGet here): the settings the
// XAML gives; they act only when a renderer draws, and none draws here.
using FFImageLoading.Forms;

namespace FFImageLoading.Transformations
{
    public class CircleTransformation : ITransformation
    {
    }

    public class BlurredTransformation : ITransformation
    {
        public double Radius { get; set; }
    }

    public class TintTransformation : ITransformation
    {
        public string HexColor { get; set; }
        public bool EnableSolidColor { get; set; }
    }
}
