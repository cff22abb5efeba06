// Stand-in for Xam.Plugin.DeviceInfo (not served by NuGet here): describes the stand-in phone.
namespace Plugin.DeviceInfo
{
    public enum Idiom { Phone }

    public enum Platform { Android }

    public class CrossDeviceInfo
    {
        public static CrossDeviceInfo Current { get; } = new CrossDeviceInfo();

        public string Id => "stand-in-phone-0001";
        public Idiom Idiom => Idiom.Phone;
        public string Manufacturer => "Stand-in";
        public string Model => "Console Phone";
        public Platform Platform => Platform.Android;
        public string Version => "10 (SDK 29)";
    }
}
