// Stand-in for the phone and the app's platform head. It starts the app as the head does, drives its
// lifecycle, and does a renderer's part: every page it shows is platform-enabled and gets Appearing and
// Disappearing. It draws nothing: the screen is printed as text, and typed commands stand in for touch.
using System.Collections;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using EvraLor;
using MediaManager;
using MediaManager.Forms;
using Plugin.LatestVersion;
using Plugin.LocalNotification;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XFDownloadManager;

namespace Device;

public class Phone
{
    public const string Version = "1.0.0";
    static readonly Dictionary<char, string> glyphs = new()
    {
        ['\uf019'] = "⬇", ['\uf058'] = "✔", ['\uf057'] = "✖", ['\uf04b'] = "▶", ['\uf004'] = "♥", ['\uf017'] = "⏱",
        ['\uf241'] = "⌛", ['\uf242'] = "⌛", ['\uf243'] = "⌛", ['\uf244'] = "⌛", ['\uf085'] = "⚙",
    };

    readonly MainThread main = new();
    readonly SettingsFile settings;
    readonly HashSet<Page> shown = new();
    readonly List<AlertArguments> alerts = new();
    readonly StringBuilder transcript = new();
    App app;

    public Phone(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        new Work();
        Console.SetOut(TextWriter.Synchronized(new Tee(Console.Out, transcript)));
        settings = new SettingsFile(Path.Combine(dataDir, "settings.json"));
        PhoneDownloader.Storage = Path.Combine(dataDir, "storage");
        Xamarin.Forms.Device.PlatformServices = new PlatformServices(main);
        Xamarin.Forms.Device.Info = new PhoneScreen();
        DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        DependencyService.RegisterSingleton<IDeserializer>(settings);
        DependencyService.Register<IDownloader, PhoneDownloader>();
        MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
        {
            lock (alerts) alerts.Add(alert);
        });
        main.AfterEach = Sync;
    }

    /// <summary>All the console has shown so far.</summary>
    public string Transcript
    {
        get { lock (transcript) return transcript.ToString(); }
    }

    /// <summary>Starts the app as the platform head does; a link is passed as Android's share sheet passes it.</summary>
    public void Start(string sharedLink = null)
    {
        if (!string.IsNullOrEmpty(sharedLink))
        {
            var stored = settings.Read();
            stored["ShareURL"] = sharedLink;
            settings.Write(stored);
        }
        main.Invoke(() =>
        {
            lock (alerts) alerts.Clear();
            shown.Clear();
            App.ScreenWidth = (int)Xamarin.Forms.Device.Info.ScaledScreenSize.Width;
            App.ScreenHeight = (int)Xamarin.Forms.Device.Info.ScaledScreenSize.Height;
            App.ApplicationVersion = Version;
            CrossLatestVersion.Current.InstalledVersion = Version;
            App.gDevicePlatform = DevicePlatform.Android;
            App.gSdkVersion = 29;
            app = new App();
            app.SendStart();
        });
        Settle();
    }

    /// <summary>Waits until the app is quiet: the main thread idle and no request or task of the app's running for a while.</summary>
    public void Settle(double maxSeconds = 120)
    {
        var end = DateTime.UtcNow.AddSeconds(maxSeconds);
        var quietSince = DateTime.UtcNow;
        while (DateTime.UtcNow < end)
        {
            Thread.Sleep(50);
            var now = DateTime.UtcNow;
            if (!main.Idle || Web.Network.InFlight > 0 || Work.Requests > 0 || Work.Tasks > 0 || now - main.LastActive < TimeSpan.FromMilliseconds(400))
                quietSince = now;
            else if (now - quietSince > TimeSpan.FromMilliseconds(400))
                return;
        }
    }

    /// <summary>Runs one typed command, waits for the app to settle and gives the screen; why a command can't be carried out is printed in brackets.</summary>
    public string Do(string command)
    {
        var verb = command.Trim().Split(' ', 2)[0].ToLowerInvariant();
        var argument = command.Trim().Length > verb.Length ? command.Trim().Substring(verb.Length).Trim() : "";
        string said = null;
        if (verb == "wait")
            Thread.Sleep(TimeSpan.FromSeconds(double.TryParse(argument, out var seconds) ? seconds : 1));
        else if (verb is not ("show" or ""))
        {
            try { main.Invoke(() => said = Run(verb, argument)); }
            catch (Exception ex) { said = "the app crashed: " + ex.Message; }
        }
        Settle();
        if (said != null)
            Console.WriteLine("(" + said + ")");
        var screen = Screen();
        Console.WriteLine(screen);
        return screen;
    }

    string Run(string verb, string argument)
    {
        switch (verb)
        {
            case "tap": return Tap(argument);
            case "type":
                var words = argument.Split(' ', 2);
                var field = Find(words[0]).OfType<InputView>().FirstOrDefault();
                if (field == null) return "no field " + words[0];
                field.Text = words.Length > 1 ? words[1] : "";
                return null;
            case "search":
                var bar = Elements(TopPage()).OfType<SearchBar>().FirstOrDefault();
                if (bar == null) return "no search bar here";
                bar.Text = argument;
                bar.OnSearchButtonPressed();
                return null;
            case "pick":
                var choice = argument.Split(' ', 2);
                var picker = Find(choice[0]).OfType<Picker>().FirstOrDefault();
                if (picker == null || choice.Length < 2) return "usage: pick <picker> <choice>";
                var index = picker.Items.ToList().FindIndex(i => Matches(i, choice[1]));
                if (index < 0)
                    index = picker.Items.ToList().FindIndex(i => i.Contains(choice[1], StringComparison.OrdinalIgnoreCase));
                if (index < 0) return "no choice " + choice[1];
                picker.SelectedIndex = index;
                return null;
            case "toggle":
                var toggle = Elements(TopPage()).OfType<Switch>()
                    .FirstOrDefault(s => s.StyleId == argument || (s.Parent is Layout<View> row && row.Children.OfType<Label>().Any(l => Matches(Text(l), argument))));
                if (toggle == null) return "no switch " + argument;
                if (!toggle.IsEnabled) return "that switch is disabled";
                toggle.IsToggled = !toggle.IsToggled;
                return null;
            case "open":
            case "play":
            case "download":
                return Row(verb, argument);
            case "end":
                var list = Elements(TopPage()).OfType<ListView>().FirstOrDefault();
                var items = Items(list);
                if (items.Count == 0) return "no rows";
                // Only the last row gets an appearing event here, while a real ListView raises
                // ItemAppearing for each row as it scrolls into view.
                list.SendCellAppearing(list.TemplatedItems[items.Count - 1]);
                return null;
            case "refresh":
                var pulled = Elements(TopPage()).OfType<ListView>().FirstOrDefault(l => l.IsPullToRefreshEnabled);
                if (pulled == null) return "this list does not refresh";
                pulled.SendRefreshing();
                return null;
            case "answer":
                AlertArguments alert;
                lock (alerts) alert = alerts.LastOrDefault();
                if (alert == null) return "no alert";
                lock (alerts) alerts.Remove(alert);
                alert.SetResult(Matches(alert.Accept, argument));
                return null;
            case "back":
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    PopupNavigation.Instance.PopAsync();
                else if (Application.Current.MainPage is MasterDetailPage { IsPresented: true } menu)
                    menu.IsPresented = false;
                else if (Chain().OfType<NavigationPage>().LastOrDefault(n => n.StackDepth > 1) is NavigationPage navigation)
                    navigation.PopAsync();
                else
                    return "nothing to go back to";
                return null;
            case "menu":
                if (Application.Current.MainPage is not MasterDetailPage side) return "no side menu here";
                side.IsPresented = true;
                return null;
            case "tab":
                var tabs = Chain().OfType<TabbedPage>().FirstOrDefault();
                var tab = tabs?.Children.FirstOrDefault(t => Matches(t.Title, argument));
                if (tab == null) return "no tab " + argument;
                tabs.CurrentPage = tab;
                return null;
            case "notification":
                NotificationCenter.Current.Tap(int.TryParse(argument, out var number) ? number : NotificationCenter.Current.Shown.Count);
                return null;
            case "sleep":
                app.SendSleep();
                return null;
            case "resume":
                app.SendResume();
                return null;
            default:
                return "commands: tap <name or text>, type <field> <text>, search <text>, pick <picker> <choice>, toggle <switch text>, "
                    + "open <row>, play <row>, download <row>, end, refresh, answer <button>, back, menu, tab <title>, notification [n], "
                    + "sleep, resume, wait <seconds>, show, quit";
        }
    }

    string Tap(string target)
    {
        var top = TopPage();
        if (top is not PopupPage)
        {
            var item = Chain().SelectMany(p => p.ToolbarItems).FirstOrDefault(t => Matches(t.Text, target) || t.StyleId == target);
            if (item != null)
            {
                ((IMenuItemController)item).Activate();
                return null;
            }
        }
        var element = Find(target).FirstOrDefault();
        switch (element)
        {
            case null:
                return "nothing to tap called " + target;
            case Button button:
                if (!button.IsEnabled) return "that button is disabled";
                button.SendClicked();
                return null;
            case Span span:
                span.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(span.Parent?.Parent as View);
                return null;
        }
        for (var view = element as View; view != null; view = view.Parent as View)
        {
            var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap != null)
            {
                tap.SendTapped(view);
                return null;
            }
        }
        return target + " does nothing when tapped";
    }

    string Row(string verb, string argument)
    {
        var list = Elements(TopPage()).OfType<ListView>().FirstOrDefault();
        var pageMark = Elements(TopPage()).OfType<Label>().LastOrDefault(l => Text(l) == "⬇" && l.GestureRecognizers.Count > 0);
        if (list == null && verb == "download" && pageMark != null)
        {
            pageMark.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(pageMark);
            return null;
        }
        var items = Items(list);
        if (!int.TryParse(argument, out var number) || number < 1 || number > items.Count) return "no row " + argument;
        var cell = list.TemplatedItems[number - 1];
        if (verb == "open")
        {
            list.NotifyRowTapped(number - 1, cell);
            return null;
        }
        var marks = Elements(((ViewCell)cell).View).OfType<View>().Where(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()).ToList();
        var mark = verb == "play" ? marks.First() : marks.Last();
        mark.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(mark);
        return null;
    }

    /// <summary>The pages on screen, outermost first; the open popups last.</summary>
    List<Page> Chain()
    {
        var pages = new List<Page>();
        void Walk(Page page)
        {
            if (page == null) return;
            pages.Add(page);
            switch (page)
            {
                case MasterDetailPage menu:
                    Walk(menu.Detail);
                    if (menu.IsPresented) Walk(menu.Master);
                    break;
                case NavigationPage navigation:
                    Walk(navigation.CurrentPage);
                    break;
                case TabbedPage tabs:
                    Walk(tabs.CurrentPage);
                    break;
            }
        }
        Walk(Application.Current?.MainPage);
        pages.AddRange(PopupNavigation.Instance.PopupStack);
        return pages;
    }

    Page TopPage() => Chain().LastOrDefault();

    /// <summary>As a renderer does: new pages on screen are platform-enabled and appear; pages gone disappear.</summary>
    void Sync()
    {
        for (var round = 0; round < 5; round++)
        {
            var visible = Chain();
            var gone = shown.Except(visible).ToList();
            var added = visible.Where(p => !shown.Contains(p)).ToList();
            if (gone.Count == 0 && added.Count == 0) return;
            foreach (var page in gone)
            {
                shown.Remove(page);
                page.SendDisappearing();
            }
            foreach (var page in added)
            {
                shown.Add(page);
                page.IsPlatformEnabled = true;
                page.SendAppearing();
                // A real VideoView with AutoPlay starts on its own. Here playback starts only when
                // the page first appears, by passing the source's string to CrossMediaManager.
                foreach (var video in Elements(page).OfType<VideoView>().Where(v => v.AutoPlay && v.Source != null))
                    CrossMediaManager.Current.Play(video.Source.ToString());
            }
        }
    }

    /// <summary>The screen as text: the top page, its toolbar and tabs, the open popup and a pending alert.</summary>
    public string Screen()
    {
        var screen = new StringBuilder();
        main.Invoke(() =>
        {
            var chain = Chain();
            var page = chain.LastOrDefault(p => p is not PopupPage && p is not MultiPage<Page> && p is not NavigationPage && p is not MasterDetailPage);
            if (page == null) return;
            screen.AppendLine($"=== {page.Title} ===");
            var toolbar = chain.Where(p => p is not PopupPage).SelectMany(p => p.ToolbarItems).Where(t => !string.IsNullOrEmpty(t.Text));
            if (toolbar.Any())
                screen.AppendLine("toolbar: " + string.Join("  ", toolbar.Select(t => $"[{t.Text}]")));
            if (chain.OfType<TabbedPage>().FirstOrDefault() is TabbedPage tabs)
                screen.AppendLine("tabs: " + string.Join(" | ", tabs.Children.Select(t => t == tabs.CurrentPage ? $"*{t.Title}*" : t.Title)));
            foreach (var line in Lines(page))
                screen.AppendLine("  " + line);
            if (chain.LastOrDefault() is PopupPage popup)
            {
                screen.AppendLine("--- popup ---");
                foreach (var line in Lines(popup))
                    screen.AppendLine("  " + line);
            }
            AlertArguments alert;
            lock (alerts) alert = alerts.LastOrDefault();
            if (alert != null)
                screen.AppendLine($"--- alert: {alert.Title} ---\n  {alert.Message}\n  " + (alert.Accept == null ? "" : $"[{alert.Accept}]  ") + $"[{alert.Cancel}]");
        });
        return screen.ToString().TrimEnd();
    }

    IEnumerable<string> Lines(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        switch (element)
        {
            case Label label:
                var text = Text(label);
                if (!string.IsNullOrWhiteSpace(text)) yield return text;
                break;
            case Button button:
                yield return $"[{button.Text}]" + (button.IsEnabled ? "" : " (disabled)");
                break;
            case SearchBar bar:
                yield return $"{bar.StyleId}: \"{bar.Text}\" ({bar.Placeholder})";
                break;
            case Entry entry:
                var typed = entry.IsPassword ? new string('•', entry.Text?.Length ?? 0) : entry.Text;
                yield return $"{entry.StyleId}: \"{typed}\" ({entry.Placeholder})";
                break;
            case Picker picker:
                yield return $"{picker.StyleId}: {(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "")} ▾";
                break;
            case Switch toggle:
                yield return (toggle.IsToggled ? "[on]" : "[off]") + (toggle.IsEnabled ? "" : "(disabled)");
                break;
            case ListView list:
                var items = Items(list);
                yield return $"{list.StyleId}: {items.Count} rows" + (list.IsRefreshing ? " (refreshing)" : "");
                for (var i = 0; i < items.Count; i++)
                {
                    var cell = (ViewCell)list.TemplatedItems[i];
                    yield return $"  {i + 1}. " + string.Join("  ", Lines(cell.View));
                }
                break;
            case WebView web when web.Source is HtmlWebViewSource html:
                foreach (var line in Regex.Replace(Regex.Replace(html.Html, "<br>", "\n"), "<style>.*?</style>|<[^>]+>", "", RegexOptions.Singleline).Split('\n'))
                    if (!string.IsNullOrWhiteSpace(line)) yield return line.Trim();
                break;
            case VideoView video:
                yield return $"(player: {video.Source})";
                break;
            case Image image when image.Source is UriImageSource picture && !InRow(image):
                yield return $"(picture {picture.Uri})";
                break;
            case ActivityIndicator:
            case Image:
                break;
            default:
                var children = ((IElementController)element).LogicalChildren.Select(c => Lines(c).ToList()).Where(c => c.Count > 0).ToList();
                if (children.Count == 0)
                    break;
                if (element is StackLayout { Orientation: StackOrientation.Horizontal } || element is Grid && children.All(c => c.Count == 1) && element.Parent is not Page)
                    yield return string.Join("  ", children.SelectMany(c => c));
                else
                    foreach (var line in children.SelectMany(c => c))
                        yield return line;
                break;
        }
    }

    static bool InRow(Element element) => element.Parent != null && (element.Parent is ViewCell || InRow(element.Parent));

    static List<object> Items(ListView list) => list?.ItemsSource?.Cast<object>().ToList() ?? new List<object>();

    static string Text(Element element)
    {
        var text = element switch
        {
            Label { FormattedText: not null } label => string.Concat(label.FormattedText.Spans.Select(s => s.Text)),
            Label label => label.Text,
            Button button => button.Text,
            Span span => span.Text,
            NavigationMenu.NavigationItem item => item.Text,
            _ => null,
        };
        if (text == null) return null;
        var shown = new StringBuilder();
        foreach (var c in text)
            shown.Append(glyphs.TryGetValue(c, out var glyph) ? glyph : c >= '\uf000' && c <= '\uf8ff' ? "" : c.ToString());
        return shown.ToString().Trim();
    }

    static bool Matches(string text, string wanted) => text != null && string.Equals(text.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The visible elements of the top page (or the open popup) named or labelled so; exact names first.</summary>
    List<Element> Find(string target)
    {
        var all = Elements(TopPage()).ToList();
        return all.Where(e => e.StyleId == target)
            .Concat(all.Where(e => Matches(Text(e), target)))
            .Concat(all.Where(e => e is InputView input && Matches(input is Entry entry ? entry.Placeholder : ((SearchBar)input).Placeholder, target)))
            .Concat(all.Where(e => Text(e)?.Contains(target, StringComparison.OrdinalIgnoreCase) == true))
            .ToList();
    }

    static IEnumerable<Element> Elements(Element root)
    {
        if (root == null || root is VisualElement { IsVisible: false } || root is ListView)
        {
            if (root is ListView) yield return root;
            yield break;
        }
        yield return root;
        if (root is Label { FormattedText: not null } label)
            foreach (var span in label.FormattedText.Spans)
                yield return span;
        foreach (var child in ((IElementController)root).LogicalChildren)
            foreach (var element in Elements(child))
                yield return element;
    }

    /// <summary>
    /// Counts the app's HTTP requests from their start (before the proxy and TLS) to their end, and the
    /// tasks that work begun on the main thread starts (tagging, say), from their scheduling to their end.
    /// </summary>
    class Work : System.Diagnostics.Tracing.EventListener
    {
        static int requests;
        static readonly ConcurrentDictionary<int, bool> tasks = new();

        public static int Requests => Volatile.Read(ref requests);

        public static int Tasks => tasks.Count;

        protected override void OnEventSourceCreated(System.Diagnostics.Tracing.EventSource source)
        {
            if (source.Name == "System.Net.Http")
                EnableEvents(source, System.Diagnostics.Tracing.EventLevel.Informational);
            else if (source.Name == "System.Threading.Tasks.TplEventSource")
                // Keywords Tasks (2) and TaskStops (0x40): TaskScheduled and TaskCompleted.
                EnableEvents(source, System.Diagnostics.Tracing.EventLevel.Informational, (System.Diagnostics.Tracing.EventKeywords)0x42);
        }

        protected override void OnEventWritten(System.Diagnostics.Tracing.EventWrittenEventArgs e)
        {
            if (e.EventName == "RequestStart")
                Interlocked.Increment(ref requests);
            else if (e.EventName == "RequestStop")
                Interlocked.Decrement(ref requests);
            // Raised on the thread that schedules the task, so the flowing MainThread.Origin tells whose it is.
            else if (e.EventName == "TaskScheduled" && MainThread.Origin.Value)
                tasks[(int)e.Payload[e.PayloadNames.IndexOf("TaskID")]] = true;
            else if (e.EventName == "TaskCompleted")
                tasks.TryRemove((int)e.Payload[e.PayloadNames.IndexOf("TaskID")], out _);
        }
    }

    class Tee : TextWriter
    {
        readonly TextWriter screen;
        readonly StringBuilder kept;

        public Tee(TextWriter screen, StringBuilder kept)
        {
            this.screen = screen;
            this.kept = kept;
        }

        public override Encoding Encoding => screen.Encoding;

        public override void Write(char value)
        {
            screen.Write(value);
            lock (kept) kept.Append(value);
        }

        public override void Write(string value)
        {
            screen.Write(value);
            lock (kept) kept.Append(value);
        }

        public override void Flush() => screen.Flush();
    }
}
