using System.Text.Json;
using System.Text.Json.Nodes;
using Device;
using Plugin.LatestVersion;
using Rg.Plugins.Popup.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvraLor.Tests;

/// <summary>
/// Drives the app through the phone stand-in as a person would: one phone and one network stand-in
/// for the run, and each test on a phone with no settings or files and a back end with no customers.
/// The data folder's name has a space, as a phone's or a user's folder may.
/// </summary>
public abstract class PhoneTest
{
    protected static readonly string DataDir = Path.Combine(Path.GetTempPath(), "evralor tests");
    protected static readonly Phone Phone = Boot();
    readonly int start;

    static Phone Boot()
    {
        Web.Network.Start(new Uri(Environment.GetEnvironmentVariable("HTTPS_PROXY")).Port,
            Environment.GetEnvironmentVariable("SSL_CERT_FILE"), Path.Combine(DataDir, "web"));
        return new Phone(DataDir);
    }

    protected PhoneTest()
    {
        Phone.Settle();
        foreach (var file in new[] { "settings.json", "web/customers.json", "web/downloads.json", "web/outbox.json" })
            File.Delete(Path.Combine(DataDir, file));
        if (Directory.Exists(Storage))
            Directory.Delete(Storage, true);
        CrossLatestVersion.Current.StoreVersion = null;
        while (PopupNavigation.Instance.PopupStack.Count > 0)
            PopupNavigation.Instance.PopAsync();
        start = Phone.Transcript.Length;
    }

    protected static string Storage => Path.Combine(DataDir, "storage");

    /// <summary>What the console has shown since this test began.</summary>
    protected string Output => Phone.Transcript.Substring(start);

    /// <summary>Starts the app, with these settings already stored on the phone.</summary>
    protected static string Start(object settings = null, string sharedLink = null)
    {
        if (settings != null)
            File.WriteAllText(Path.Combine(DataDir, "settings.json"), JsonSerializer.Serialize(settings));
        Phone.Start(sharedLink);
        return Phone.Screen();
    }

    /// <summary>Starts the app as a registered user who follows melody_rose.</summary>
    protected static string SignedIn(int downloads = 0, bool trial = false) => Start(new
    {
        Email = trial ? "trial@guest.example" : "singer@mail.example",
        MainSmuleID = "melody_rose",
        SmuleID = "melody_rose",
        SettingsConvertSongToMp3 = true,
        CountDownload = downloads,
        IsTrial = trial,
    });

    /// <summary>Runs the commands; each must be carried out (the phone says in brackets at a line's start why not) with no crash.</summary>
    protected static string Do(params string[] commands)
    {
        var screen = "";
        foreach (var command in commands)
        {
            var before = Phone.Transcript.Length;
            screen = Phone.Do(command);
            Assert.DoesNotMatch(@"(?m)^\(|crashed", Phone.Transcript.Substring(before));
        }
        return screen;
    }

    /// <summary>Row n of the list on the screen.</summary>
    protected static string Row(string screen, int n) =>
        screen.Split('\n').First(l => l.TrimStart().StartsWith(n + ". ")).Trim();

    /// <summary>The code in the last mail the back end sent.</summary>
    protected static string MailedCode() =>
        (string)JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, "web", "outbox.json"))).AsArray().Last()["RegistrationCode"];

    protected static JsonNode Customer(string email) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, "web", "customers.json")))[email];

    protected static JsonNode StoredSettings() => JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, "settings.json")));
}
