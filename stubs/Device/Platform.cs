// Stand-in for the phone's side of Xamarin.Forms (what Xamarin.Android and a platform head give):
// the platform services with a main thread, the device's screen, the system resources, the store of
// Application.Properties (a settings file) and the app's IDownloader over the phone's storage.
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Plugin.LocalNotification;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XFDownloadManager;

namespace Device;

/// <summary>The phone's main (UI) thread: a queue run by one thread, with its own SynchronizationContext.</summary>
public class MainThread : SynchronizationContext
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;
    int busy;

    /// <summary>Set in all work that begins on the main thread, as it flows on to tasks and awaits.</summary>
    public static readonly AsyncLocal<bool> Origin = new();

    public MainThread()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "main" };
        thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == thread;

    /// <summary>When the main thread last ran something.</summary>
    public DateTime LastActive { get; private set; } = DateTime.UtcNow;

    public bool Idle => queue.Count == 0 && Volatile.Read(ref busy) == 0;

    /// <summary>Runs after every work item, as a renderer follows the app's changes.</summary>
    public Action AfterEach { get; set; }

    public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

    public override void Send(SendOrPostCallback d, object state)
    {
        if (IsCurrent)
            d(state);
        else
            Invoke(() => d(state));
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs the action on the main thread and waits for it.</summary>
    public void Invoke(Action action)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            try { action(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    void Run()
    {
        SetSynchronizationContext(this);
        Origin.Value = true;
        foreach (var action in queue.GetConsumingEnumerable())
        {
            Interlocked.Exchange(ref busy, 1);
            try { action(); }
            catch (Exception ex) { Console.WriteLine("[app crashed] " + ex); }
            try { AfterEach?.Invoke(); }
            catch (Exception ex) { Console.WriteLine("[screen] " + ex.Message); }
            LastActive = DateTime.UtcNow;
            Interlocked.Exchange(ref busy, 0);
        }
    }
}

class PlatformServices : IPlatformServices
{
    readonly MainThread main;

    public PlatformServices(MainThread main) => this.main = main;

    public bool IsInvokeRequired => !main.IsCurrent;
    public string RuntimePlatform => Xamarin.Forms.Device.Android;
    /// <summary>
    /// The theme is always Light in this stub, unlike Xamarin.Android, which reports the phone's
    /// system theme setting.
    /// </summary>
    public OSAppTheme RequestedTheme => OSAppTheme.Light;

    public void BeginInvokeOnMainThread(Action action) => main.Post(_ => action(), null);

    public Ticker CreateTicker() => new PhoneTicker(main);

    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

    public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    public string GetMD5Hash(string input) => GetHash(input);

    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Small => 12,
        NamedSize.Medium => 16,
        NamedSize.Large => 20,
        NamedSize.Title => 24,
        NamedSize.Header => 96,
        _ => 14,
    };

    /// <summary>
    /// Every name gives Color.Default here, unlike Xamarin.Android, which looks the name up among
    /// the platform's colors.
    /// </summary>
    public Color GetNamedColor(string name) => Color.Default;

    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

    public IIsolatedStorageFile GetUserStoreForApplication() => new CacheFolder();

    /// <summary>
    /// The address is only printed in this stub, unlike Xamarin.Android, which hands it to the
    /// system to open.
    /// </summary>
    public void OpenUriAction(Uri uri) => Console.WriteLine("[browser] " + uri);

    public void StartTimer(TimeSpan interval, Func<bool> callback)
    {
        Timer timer = null;
        timer = new Timer(_ => main.Post(__ =>
        {
            if (!callback())
                timer.Dispose();
        }, null), null, interval, interval);
    }

    public void QuitApplication()
    {
    }

    /// <summary>
    /// Every view measures 100 by 20 here, whatever the view or the constraints, unlike
    /// Xamarin.Android, which measures the native control.
    /// </summary>
    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new(new Size(100, 20));

    class PhoneTicker : Ticker
    {
        readonly MainThread main;
        Timer timer;

        public PhoneTicker(MainThread main) => this.main = main;

        protected override void EnableTimer() =>
            timer = new Timer(_ => main.Post(__ => SendSignals(), null), null, 16, 16);

        protected override void DisableTimer() => timer?.Dispose();
    }
}

/// <summary>The app's own storage, where Xamarin.Forms caches downloaded images.</summary>
class CacheFolder : IIsolatedStorageFile
{
    static string Full(string path) => Path.Combine(PhoneDownloader.Storage, "cache", path);

    public Task CreateDirectoryAsync(string path)
    {
        Directory.CreateDirectory(Full(path));
        return Task.CompletedTask;
    }

    public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

    public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

    public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult((DateTimeOffset)File.GetLastWriteTimeUtc(Full(path)));

    public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(Full(path), mode, access));

    public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
}

class PhoneScreen : DeviceInfo
{
    /// <summary>
    /// The screen sizes and scale are fixed in this stub, unlike Xamarin.Android, which reads them
    /// from the device.
    /// </summary>
    public override Size PixelScreenSize => new(1080, 2280);
    public override Size ScaledScreenSize => new(360, 760);
    public override double ScalingFactor => 3;
}

class SystemResources : ISystemResourcesProvider
{
    /// <summary>
    /// The dictionary is empty here, unlike Xamarin.Android, which fills it with the system styles
    /// that Device.Styles names.
    /// </summary>
    public IResourceDictionary GetSystemResources() => new ResourceDictionary();
}

/// <summary>Keeps Application.Properties in a JSON file, so the settings survive a restart.</summary>
public class SettingsFile : IDeserializer
{
    readonly string file;

    public SettingsFile(string file) => this.file = file;

    public IDictionary<string, object> Read()
    {
        var properties = new Dictionary<string, object>();
        if (File.Exists(file))
        {
            foreach (var property in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
            {
                properties[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => property.Value.GetInt64(),
                    JsonValueKind.Null => null,
                    _ => property.Value.GetString(),
                };
            }
        }
        return properties;
    }

    public void Write(IDictionary<string, object> properties)
    {
        lock (properties)
        {
            File.WriteAllText(file, JsonSerializer.Serialize(properties, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public Task<IDictionary<string, object>> DeserializePropertiesAsync() => Task.FromResult(Read());

    public Task SerializePropertiesAsync(IDictionary<string, object> properties)
    {
        lock (this) Write(properties);
        return Task.CompletedTask;
    }
}

/// <summary>The platform head's IDownloader, over the folders of the phone's storage.</summary>
public class PhoneDownloader : IDownloader
{
    public static string Storage { get; set; }

    static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Storage, name)).FullName;

    public bool IsFileExists(string fileName) => File.Exists(GetOutputPath(fileName));

    public string GetOutputPath(string fileName) => Path.Combine(Folder("Download"), fileName);

    public void InsertIntoMediaStore(string fileName, Stream inputstream, string title, string artist, string downloadLocation)
    {
        var folder = downloadLocation != "MusicMovies" ? "Download" : Path.GetExtension(fileName) == ".mp4" ? "Movies" : "Music";
        using (var file = File.Create(Path.Combine(Folder(folder), fileName)))
            inputstream.CopyTo(file);
        Console.WriteLine($"[storage] {folder}/{fileName} ({title} - {artist})");
    }

    public Task<string> NotifyDownloadCompleted(string fileName, string msgDownloadCompleted)
    {
        NotificationCenter.Current.Show(new NotificationRequest { Title = msgDownloadCompleted, Description = fileName, ReturningData = fileName });
        return Task.FromResult(fileName);
    }
}
