using EvraLor.Helpers;
using EvraLor.Models;
using Xunit;

namespace EvraLor.Tests;

/// <summary>The rules the jobs rest on, called as the pages call them.</summary>
public class RuleTests : PhoneTest
{
    [Fact]
    public void SettingsReadEmptyUntilSetAndSurviveARestart()
    {
        Start();
        Assert.Equal("", Settings.MainSmuleID);
        Assert.False(Settings.IsTrial);
        Settings.SmuleID = null;
        Assert.Equal("", Settings.SmuleID);
        Settings.CountDownload++;
        Settings.CountDownload++;
        Phone.Settle();

        Start();
        Assert.Equal(2, Settings.CountDownload);
    }

    [Fact]
    public void FileNamesLoseCharactersFilesCannotHold()
    {
        Assert.Equal("AC_DC_ Live_ _1__610001.mp3", Smule.Helper.MakeValidFileName("AC/DC: Live? *1|_610001.mp3"));
    }

    [Fact]
    public async Task TaggingInMemoryFallsBackOnABadCover()
    {
        SignedIn();
        Do("download 1");
        var store = new DataStore();
        var song = File.ReadAllBytes(Path.Combine(Storage, "Download", "Silver Tide_610052.mp3"));
        var meta = new SongMetaData { songTitle = "Song", performers = "a + b", artist = "Artist", lyrics = "la la", coverData = File.ReadAllBytes(Path.Combine(DataDir, "web", "media", "red.jpg")) };

        var tagged = await store.SetMetaByURLMemory(song, "x.mp3", meta);
        using (var file = TagLib.File.Create(new Smule.Tool.SimpleFileAbstraction(new Smule.Tool.SimpleFile("x.mp3", new MemoryStream(tagged)))))
        {
            Assert.Equal("Song", file.Tag.Title);
            Assert.Equal("la la", file.Tag.Lyrics);
        }

        meta.coverData = new byte[] { 1, 2, 3 };
        Assert.Null(await store.SetMetaByURLMemory(song, "x.mp3", meta));
    }

    [Fact]
    public async Task SiteAnswersAreParsedAsTheListsAndPagesNeedThem()
    {
        Start(new { SmuleID = "melody_rose" });
        var store = new DataStore();
        Assert.Equal(25, (await store.GetItemsAsync(0, 25)).Count);
        Assert.Null(await store.GetItemsAsync(2, 25));
        Assert.EndsWith("/610004_360_video.ts", await store.GetSongUrlAsync("https://www.smule.com/recording/glass-garden/610004"));
        Assert.Equal("", (await store.GetProfileItemAsync("nobody_here")).SmuleID);
        Assert.Equal("Singing every day since 2015." + Environment.NewLine + "Duets and group songs welcome!", (await store.GetProfileItemAsync("melody_rose")).Blurb);
    }
}
