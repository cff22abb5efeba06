// Stand-in for Xam.Plugin.DeviceInfo (not served by NuGet here): describes the stand-in phone.
namespace Plugin.DeviceInfo
{
    public enum Idiom { Unknown, Phone, Tablet }

    public enum Platform { Unknown, Android, iOS }

    public interface IDeviceInfo
    {
        string Id { get; }
        Idiom Idiom { get; }
        string Manufacturer { get; }
        string Model { get; }
        Platform Platform { get; }
        string Version { get; }
    }

    public static class CrossDeviceInfo
    {
        public static IDeviceInfo Current { get; } = new PhoneInfo();

        class PhoneInfo : IDeviceInfo
        {
            public string Id => "stand-in-phone-0001";
            public Idiom Idiom => Idiom.Phone;
            public string Manufacturer => "Stand-in";
            public string Model => "Console Phone";
            public Platform Platform => Platform.Android;
            public string Version => "10 (SDK 29)";
        }
    }
}
