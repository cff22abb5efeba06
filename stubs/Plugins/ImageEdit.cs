// Stand-in for Plugin.ImageEdit (not served by NuGet here): decodes and encodes with
// SixLabors.ImageSharp. Bad or missing data throws, as the real decoder does.
using System.IO;
using System.Threading.Tasks;
using Plugin.ImageEdit.Abstractions;
using SixLabors.ImageSharp;

namespace Plugin.ImageEdit.Abstractions
{
    public interface IEditableImage
    {
        byte[] ToPng();
    }

    public interface IImageEdit
    {
        Task<IEditableImage> CreateImageAsync(byte[] imageArray);
    }
}

namespace Plugin.ImageEdit
{
    public static class CrossImageEdit
    {
        public static IImageEdit Current { get; } = new ImageEdit();

        class ImageEdit : IImageEdit
        {
            public Task<IEditableImage> CreateImageAsync(byte[] imageArray) =>
                Task.Run(() => (IEditableImage)new EditableImage(Image.Load(imageArray)));
        }

        class EditableImage : IEditableImage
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
}
