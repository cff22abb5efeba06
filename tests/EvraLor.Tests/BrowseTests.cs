/*
 * Drives the app through scripted taps, typing, picks and scrolls, and checks the screen text each
 * step returns. It covers saving settings, the side menu, the channel list, favorites, search,
 * ensembles, and what survives sleep and a fresh start. Each test either starts with chosen stored
 * settings or signs in through the shared sign-in call. Later assertions read what was saved on
 * the phone or sent to the customer record. An alert stays open until it is answered, so each
 * error check is followed by "answer OK" before the next entry.
 */
using Xunit;

namespace EvraLor.Tests;

public class BrowseTests : PhoneTest
{
    [Fact]
    public void SettingsAreCheckedSavedAndSentToTheBackEnd()
    {
        // A customer the back end holds, signed in with no Smule ID yet.
        File.WriteAllText(Path.Combine(DataDir, "web", "customers.json"), """{"singer@mail.example": {"EmailAddress": "singer@mail.example", "Password": "hashed"}}""");
        Start(new { Email = "singer@mail.example" });
        // An empty Smule ID and a name the back end does not know are both refused with the same
        // message.
        Assert.Contains("Please enter a valid Smule username.", Do("tap Save"));
        Assert.Contains("Please enter a valid Smule username.", Do("answer OK", "type txtSmuleID nobody_here", "tap Save"));

        // Spanish is picked before saving, so the main page that follows shows Spanish tab titles.
        Do("answer OK", "type txtSmuleID melody_rose", "pick PickerLanguages Español", "pick PickerDownloadFolder Music", "toggle Show the preview page");
        var main = Do("tap Save");
        Assert.Contains("tabs: *Canal* | Favoritos | Buscar", main);
        Assert.Contains("=== melody_rose ===", main);
        // The saved settings reach the customer record, and the password hash already held there
        // is kept unchanged.
        var sent = Customer("singer@mail.example");
        Assert.Equal("es", (string)sent["Language"]);
        Assert.Equal("1", (string)sent["ShowPreviewPage"]);
        Assert.Equal("hashed", (string)sent["Password"]);
        Assert.Equal("MusicMovies", (string)StoredSettings()["DownloadLocation"]);
    }

    [Fact]
    public void SideMenuShowsTheProfileAndItsEntriesAndOpensTheSiteInTheBrowser()
    {
        Start(new { Email = "singer@mail.example", MainSmuleID = "melody_rose", SmuleID = "echo_vale" });
        var menu = Do("menu");
        Assert.Contains("(picture https://media.smule.com/pics/pink.jpg)", menu);
        Assert.Contains("1.2K  followers  180  following", menu);
        // A two-line bio keeps its line break, compared using the platform newline.
        Assert.Contains("Singing every day since 2015." + Environment.NewLine + "Duets and group songs welcome!", menu);

        Assert.Contains("Version 1.0.0", Do("tap About"));
        // The site link adds no page of its own, so the browser call is read from the recorded
        // output.
        Do("tap karaoke-saver.example");
        Assert.Contains("[browser] https://www.karaoke-saver.example/", Output);
        Assert.Contains("Download only recordings you have the right to keep", Do("menu", "tap Terms of Service"));
        Assert.Contains("=== Settings ===", Do("menu", "tap Settings"));
        // Home returns to the account being browsed, while the main-ID label goes to the signed-in
        // owner's channel.
        Assert.Contains("=== echo_vale ===", Do("menu", "tap Home"));
        Assert.Contains("=== melody_rose ===", Do("menu", "tap lblMainSmuleID"));
        Assert.Contains("=== Sign in ===", Do("menu", "tap Logout"));
    }

    [Fact]
    public void ChannelListsPagesAndRefreshes()
    {
        var channel = SignedIn();
        Assert.Contains("ItemsListView: 25 rows", channel);
        Assert.Contains("1. Silver Tide  luna_harmony + melody_rose  ▶  640  ♥  88  ⬇  0", channel);
        // The first "end" loads a second page, growing 25 rows to 34. The second finds nothing
        // more, so the count stays at 34.
        Assert.Contains("ItemsListView: 34 rows", Do("end"));
        Assert.Contains("ItemsListView: 34 rows", Do("end"));
        // Refresh drops the extra page and reloads only the first 25 rows.
        Assert.Contains("ItemsListView: 25 rows", Do("refresh"));
        // Aged formats the time since CreatedAt, so a recording made 3 hours ago reads "3h".
        Assert.Equal("3h", new Models.RecordingList { CreatedAt = DateTimeOffset.Now.AddHours(-3) }.Aged);
    }

    [Fact]
    public void FavoritesTabListsTheAccountsFavorites()
    {
        SignedIn();
        var favorites = Do("tab Favorites");
        Assert.Contains("FavoritesListView: 3 rows", favorites);
        Assert.Contains("Midnight Ferris Wheel  echo_vale", favorites);
    }

    [Fact]
    public void SearchFindsWordsAddressesShortLinksAndSharedLinks()
    {
        SignedIn();
        var words = Do("tab Search", "search paper");
        Assert.Contains("SearchListView: 7 rows", words);
        Assert.Contains("1. Paper Lanterns  melody_rose  ▶  1520", words);
        // A full recording address and a short link each resolve to a single recording rather than
        // a word search. This short link leads to a recording by a different performer.
        Assert.Contains("1. Northbound Train  melody_rose + echo_vale", Do("search https://www.smule.com/recording/northbound-train/610003"));
        Assert.Contains("1. Paper Lanterns  nightowl_jay  ▶  75", Do("search https://link.smule.com/Qz7Lm2"));
        // Searching the same word again gives the same 7 rows, so results are replaced rather than
        // appended.
        Assert.Contains("SearchListView: 7 rows", Do("search paper"));

        // Starting with a shared link opens search on that recording, and the stored link is
        // emptied afterwards.
        var shared = Start(new { Email = "singer@mail.example", MainSmuleID = "melody_rose", SmuleID = "melody_rose" }, "https://link.smule.com/aB3xY9");
        Assert.Contains("1. Northbound Train  melody_rose + echo_vale", shared);
        Assert.Equal("", (string)StoredSettings()["ShareURL"]);
    }

    [Fact]
    public void SeedOpensItsEnsemblesWhichPage()
    {
        SignedIn();
        // Opening row 5 lists its 3 ensembles, and "end" leaves the count unchanged because there
        // is no further page.
        var joins = Do("open 5");
        Assert.Contains("EnsemblesListView: 3 rows", joins);
        Assert.Contains("Autumn Letters  echo_vale + melody_rose", joins);
        Assert.Contains("EnsemblesListView: 3 rows", Do("end"));
    }

    [Fact]
    public void SleepAndStartAgainKeepDownloadsAndSongAddresses()
    {
        SignedIn();
        Assert.EndsWith("✔", Row(Do("download 1"), 1));
        Do("sleep");
        // Sleep writes the song addresses to stored settings, including the one just downloaded.
        Assert.Contains("610052", (string)StoredSettings()["SongUrlList"]);

        // A fresh start rebuilds the row with a download count of 1 and keeps the ✔ mark.
        var row = Row(Start(), 1);
        Assert.Contains("⬇  1", row);
        Assert.EndsWith("✔", row);
        Do("resume");
        // Resume sets this flag, and moving to the main channel through the menu clears it again.
        Assert.True((bool)StoredSettings()["IsItemsOnResume"]);
        Do("menu", "tap lblMainSmuleID");
        Assert.False((bool)StoredSettings()["IsItemsOnResume"]);
    }
}
