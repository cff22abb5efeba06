/*
 * Exercises playback, downloading, tagging, the preview page, the options popup and the store
 * prompts. It checks both the screen text and the files that land in the phone's storage. Player,
 * browser and store actions are read back from the recorded output. Downloaded files are opened
 * with TagLib so their tags can be checked. Steps within a test depend on each other: an alert
 * left open must be answered before the next command, and a changed option carries into the
 * following download.
 */
using Plugin.LatestVersion;
using Xunit;

namespace EvraLor.Tests;

public class PlayAndDownloadTests : PhoneTest
{
    /// <summary>
    /// Takes the last output line that begins with "[player]" and trims it, which also drops a
    /// trailing carriage return. Last throws InvalidOperationException if no such line exists.
    /// </summary>
    string LastPlayerLine() => Output.Split('\n').Last(l => l.StartsWith("[player]")).Trim();

    /// <summary>
    /// Opens a file under the storage root so its tags can be read. TagLib.File is disposable, so
    /// callers wrap it in using to release the file.
    /// </summary>
    static TagLib.File Tagged(string folder, string name) => TagLib.File.Create(Path.Combine(Storage, folder, name));

    [Fact]
    public void TappingCoversPlaysPausesResumesSwitchesOrSendsToTheSite()
    {
        SignedIn();
        // Tapping the same row toggles between playing and paused. Tapping another row switches
        // the player to that recording's audio.
        Do("play 1");
        Assert.Equal("[player] playing https://media.smule.com/610052.m4a", LastPlayerLine());
        Do("play 1");
        Assert.Equal("[player] paused https://media.smule.com/610052.m4a", LastPlayerLine());
        Do("play 1");
        Assert.Equal("[player] playing https://media.smule.com/610052.m4a", LastPlayerLine());
        Do("play 2");
        Assert.Equal("[player] playing https://media.smule.com/610063.m4a", LastPlayerLine());

        // A private recording is not played in the app; once the prompt is answered, its page
        // opens in the browser.
        Assert.Contains("Play it on the site.", Do("tab Search", "search private", "play 1"));
        Do("answer OK");
        Assert.Contains("[browser] https://www.smule.com/recording/private-session/610081", Output);
    }

    [Fact]
    public void DownloadConvertsTagsSavesAndMarksTheRow()
    {
        SignedIn();
        Assert.EndsWith("✔", Row(Do("download 1"), 1));
        // The notification is found as the last output line that names the saved file.
        Assert.Contains("[notification", Output.Split('\n').Last(l => l.Contains("Silver Tide_610052.mp3")));
        using (var mp3 = Tagged("Download", "Silver Tide_610052.mp3"))
        {
            // The MP3 carries the title, an album made of title and performers, the performers,
            // the album artist, the year, the play count 640 as its comment, and a PNG cover.
            Assert.Equal(TagLib.MediaTypes.Audio, mp3.Properties.MediaTypes);
            Assert.Equal("Silver Tide", mp3.Tag.Title);
            Assert.Equal("Silver Tide - luna_harmony + melody_rose", mp3.Tag.Album);
            Assert.Equal(new[] { "luna_harmony + melody_rose" }, mp3.Tag.Performers);
            Assert.Equal(new[] { "Marlow Bay" }, mp3.Tag.AlbumArtists);
            Assert.Equal(2026u, mp3.Tag.Year);
            Assert.Equal("640", mp3.Tag.Comment);
            Assert.Equal("image/png", mp3.Tag.Pictures.Single().MimeType);
        }
        // After a refresh, the row's download count shows 1.
        Assert.Contains("⬇  1", Row(Do("refresh"), 1));

        // Downloading the same row again asks first, and answering No skips the download.
        Assert.Contains("Download it again?", Do("download 1"));
        Do("answer No");

        Do("download 8");
        // The colon in "Silver Tide: Live" becomes an underscore in the file name, while the title
        // tag keeps the colon.
        using (var video = Tagged("Download", "Silver Tide_ Live_610002.mp4"))
            Assert.Equal("Silver Tide: Live", video.Tag.Title);

        // A broadcast download fails: an alert says so and the row ends with ✖.
        var failed = Do("tab Search", "search broadcast", "download 1");
        Assert.Contains("The download failed.", failed);
        Assert.EndsWith("✖", Row(failed, 1));

        // A cover that is no picture leaves the file as it came, untagged.
        var cover = Path.Combine(DataDir, "web", "media", "gray.jpg");
        var picture = File.ReadAllBytes(cover);
        File.WriteAllBytes(cover, new byte[] { 1, 2, 3 });
        // The first step dismisses the earlier failure alert. The finally block writes the
        // original cover back even if a step throws, so later steps and tests see the real image.
        try { Do("answer OK", "search https://link.smule.com/Qz7Lm2", "download 1"); }
        finally { File.WriteAllBytes(cover, picture); }
        using (var untagged = Tagged("Download", "Paper Lanterns_610042.mp4"))
            Assert.Null(untagged.Tag.Title);

        // A phone that is not Android gets the file in its download folder too.
        App.gDevicePlatform = Xamarin.Essentials.DevicePlatform.Unknown;
        Do("search https://link.smule.com/aB3xY9", "download 1");
        Assert.True(File.Exists(Path.Combine(Storage, "Download", "Northbound Train_610003.mp3")));
    }

    [Fact]
    public void PreviewPageShowsPerformersLyricsAndSwitchesAccount()
    {
        // Stored settings turn on the preview page and MP3 conversion, so opening a row shows the
        // preview and starts playing at once.
        Start(new { Email = "singer@mail.example", MainSmuleID = "melody_rose", SmuleID = "melody_rose", SettingsShowPreviewPage = true, SettingsConvertSongToMp3 = true });
        var preview = Do("open 1");
        Assert.Contains("=== Silver Tide ===", preview);
        Assert.Contains("(player: https://media.smule.com/610052.m4a)", preview);
        Assert.Contains("(picture https://media.smule.com/pics/purple.jpg)  luna_harmony  +  (picture https://media.smule.com/pics/pink.jpg)  melody_rose", preview);
        Assert.Equal("[player] playing https://media.smule.com/610052.m4a", LastPlayerLine());

        Assert.Contains("Silver tide is rolling in", Do("tap Show lyrics"));
        Do("download");
        Assert.True(File.Exists(Path.Combine(Storage, "Download", "Silver Tide_610052.mp3")));
        // Tapping the first performer opens that performer's channel.
        Assert.Contains("=== luna_harmony ===", Do("tap lblPerformedBy1"));

        // Back on the main channel, a video recording's preview gets a video stream address rather
        // than an .m4a.
        Assert.Contains("(player: https://media.smule.com/610004_360_video.ts)", Do("tab Favorites", "tab Channel", "menu", "tap lblMainSmuleID", "open 6"));
    }

    [Fact]
    public void OptionsPopupChangesTheNextDownload()
    {
        SignedIn();
        // The popup's lyrics switch applies to the next download, whose lyrics tag then holds the
        // song text.
        Do("tap Settings", "toggle Embed lyrics in MP3", "tap Close");
        Do("download 7");
        using (var mp3 = Tagged("Download", "Northbound Train_610003.mp3"))
            Assert.StartsWith("Northbound train at half past nine", mp3.Tag.Lyrics);

        // With conversion switched off, the next download keeps its .m4a form.
        Do("tap Settings", "toggle Convert songs to MP3", "tap Close");
        Do("download 9");
        Assert.True(File.Exists(Path.Combine(Storage, "Download", "Paper Lanterns_610001.m4a")));
    }

    [Fact]
    public void StoreUpdateAndRatingReachTheApp()
    {
        // A store version above the app's own puts the update offer on the first signed-in page.
        CrossLatestVersion.Current.StoreVersion = "2.0.0";
        Assert.Contains("A new version of the app is available.", SignedIn(downloads: 20));
        Do("answer Yes");
        Assert.Contains("[store] app page opened (latest 2.0.0)", Output);

        // With 20 downloads already counted, the next download brings the rating request. Tapping
        // Rate us opens the review page and stores IsRated.
        Assert.Contains("Please take a moment to rate this application.", Do("download 1"));
        Do("tap Rate us");
        Assert.Contains("[store] review page opened for com.garvevex.EvraLor", Output);
        Assert.True((bool)StoredSettings()["IsRated"]);
    }
}
