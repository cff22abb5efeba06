/*
 * Turns a base image name from XAML into the path each platform expects, e.g. "logo" becomes
 * "logo" on Android, "logo.png" on iOS and "Images/logo.png" on UWP. The non-generic ProvideValue
 * hands off to the typed one.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Services.MarkupExtensions
{
    [ContentProperty(nameof(SourceImage))]
    public class PlatformImageExtension : IMarkupExtension<string>
    {
        public string SourceImage { get; set; }

        public string ProvideValue(IServiceProvider serviceProvider)
        {
            // With no name set, null is returned and no platform is checked.
            if (SourceImage == null)
            {
                return null;
            }

            string image;

            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    image = SourceImage;
                    break;
                case Device.iOS:
                    image = SourceImage + ".png";
                    break;
                case Device.UWP:
                    image = "Images/" + SourceImage + ".png";
                    break;
                default:
                    // Any platform other than these three throws rather than yielding a name.
                    throw new ArgumentOutOfRangeException();
            }

            return image;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return ProvideValue(serviceProvider);
        }
    }
}
