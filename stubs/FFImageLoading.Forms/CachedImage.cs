// Stand-in for Xamarin.FFImageLoading.Forms (not served by NuGet here). Caching, downsampling and
// transformations act only when a renderer draws, and none draws here: a plain Image.
using System.Collections.Generic;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public interface ITransformation
    {
    }

    public class CachedImage : Image
    {
        public bool DownsampleToViewSize { get; set; }

        public List<ITransformation> Transformations { get; set; } = new List<ITransformation>();
    }
}
