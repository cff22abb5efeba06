// Stand-in for Plugin.ImageEdit (not served by NuGet here): decodes and encodes with
// SixLabors.ImageSharp. Bad or missing data throws, as the real decoder does.
using System.IO;
using System.Threading.Tasks;
using Plugin.ImageEdit.Abstractions;
using SixLabors.ImageSharp;

namespace Plugin.ImageEdit.Abstractions
{
    public class EditableImage
    {
        readonly Image image;

        public EditableImage(Image image) => this.image = image;

        public byte[] ToPng()
        {
            using (var stream = new MemoryStream())
            {
                image.SaveAsPng(stream);
                return stream.ToArray();
            }
        }
    }
}

namespace Plugin.ImageEdit
{
    public class CrossImageEdit
    {
        public static CrossImageEdit Current { get; } = new CrossImageEdit();

        public Task<EditableImage> CreateImageAsync(byte[] imageArray) =>
            Task.Run(() => new EditableImage(Image.Load(imageArray)));
    }
}
