/*
 * Drives a search screen that takes typed text or a pasted share link, lists matching recordings,
 * and lets each row open a detail page, play or pause, or start a download. A link that begins
 * with either share prefix is resolved to one recording through DataStore.GetRecording, and that
 * single-item list replaces the list's items. Any other text swaps in a fresh SearchViewModel and
 * rebinds the list to its SearchItems. Play state is coordinated through the shared
 * App.gCurrentWebUrl and the CrossMediaManager player, and most slow steps are bracketed by a
 * LoadingPopupPage push and pop.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using EvraLor.ViewModels;
using EvraLor.Models;
using EvraLor.Helpers;
using System.Threading.Tasks;
using MediaManager;
using Rg.Plugins.Popup.Services;
using Plugin.StoreReview;
using System.Net;

namespace EvraLor.Views
{
    public partial class SearchPage : ContentPage
    {
        /// <summary>
        /// The one row currently highlighted by selectCell, so the next tap can clear it; null
        /// until a play button is first tapped.
        /// </summary>
        ViewCell lastCell;
        SearchViewModel viewModel;
        DataStore dataStore = new DataStore();
        #region Constructor

        /// <summary>
        /// A share link left in Settings.ShareURL is searched for as soon as the page opens, but
        /// only if its trimmed form starts with one of the two known prefixes.
        /// </summary>
        public SearchPage()
        {
            InitializeComponent();
            Settings.SearchString = string.Empty;
            BindingContext = viewModel = new SearchViewModel();
            if (!string.IsNullOrEmpty(Settings.ShareURL))
            {
                if (Settings.ShareURL.Trim().StartsWith("https://www.smule.com/")
                    || Settings.ShareURL.Trim().StartsWith("https://link.smule.com/"))
                {
                    sbSearch.Text = Settings.ShareURL.Trim();
                    SearchBarButtonPressed(sbSearch.Text);
                }
                // ShareURL is cleared whether or not it matched, so the same link is never
                // searched again by a later instance of this page.
                Settings.ShareURL = string.Empty;
            }
        }

        #endregion Constructor

        #region handle events
        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            var item = args.SelectedItem as RecordingList;
            if (item == null)
                return;
            // A row with children opens its ensemble list keyed by item.Key. A childless row does
            // nothing unless the preview-page setting is on.
            if (item.ChildCount > 0)
            {
                var ensemblePage = new EnsemblesPage(new EnsemblesViewModel(item.Key));
                await Navigation.PushAsync(ensemblePage);
            }
            else if (Settings.SettingsShowPreviewPage)
            {
                await PopupNavigation.Instance.PushAsync(new LoadingPopupPage());
                if (dataStore.IsValidSongURL(item.PerformanceKey, item.WebUrl))
                {
                    if (item.Type == "video")
                    {
                        var itemDetailPage = new ItemDetailVideoPage(new ItemDetailViewModel(item), 0);
                        // The loading popup is popped before the detail page is pushed, so the
                        // popup is never left above the new page.
                        await PopupNavigation.Instance.PopAsync(true);
                        await Navigation.PushAsync(itemDetailPage);
                    }
                    else
                    {
                        var itemDetailPage = new ItemDetailAudioPage(new ItemDetailViewModel(item), 0);
                        await PopupNavigation.Instance.PopAsync(true);
                        
                        await Navigation.PushAsync(itemDetailPage);
                    }
                }
                else
                {
                    await DisplayAlert(string.Empty, EvraLor.Resources.AppResources.PlaySongFromSmule, EvraLor.Resources.AppResources.OK);
                    await PopupNavigation.Instance.PopAsync(true);
                    await dataStore.OpenBrowserWebUrl(item.WebUrl.ToString());
                }
            }
            // Clearing the selection lets the same row raise this event again when tapped a second
            // time.
            SearchListView.SelectedItem = null;
        }
        
        void OnSearchBarButtonPressed(object sender, EventArgs args)
        {
            // Only the trimmed copy goes into Settings.SearchString. The untrimmed text is what
            // gets checked against the link prefixes.
            Settings.SearchString = (sbSearch.Text ?? string.Empty).Trim();
            SearchBarButtonPressed(sbSearch.Text);
        }
        async void SearchBarButtonPressed(string searchText)
        {
            await PopupNavigation.Instance.PushAsync(new LoadingPopupPage());
            // The search bar stays disabled until every branch below has finished, and the loading
            // popup pushed above is popped on every path.
            sbSearch.IsEnabled = false;
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                if (searchText.StartsWith("https://link.smule.com/"))
                {
                    try
                    {
                        // Auto-redirect is off so the response is the first hop itself, and its
                        // Location header holds the address the short link points to.
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(searchText);
                        req.MaximumAutomaticRedirections = 1;
                        req.AllowAutoRedirect = false;
                        using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                        {
                            string location = response.Headers["Location"].ToString();

                            // Everything after the first "?" is dropped. For example "a/b?x=1"
                            // becomes "a/b", which is what GetRecording receives.
                            string[] parameters = location.Split(new[] { "?" }, StringSplitOptions.None);

                            if (parameters.Length > 0)
                            {
                                var recording = await dataStore.GetRecording(parameters[0]);
                                List<RecordingList> recordingList = new List<RecordingList>();
                                recordingList.Add(recording);
                                SearchListView.ItemsSource = recordingList;
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Any failure while resolving the short link, including a missing Location
                        // header, ends here with one generic error alert.
                        ex.ToString();
                        await DisplayAlert(EvraLor.Resources.AppResources.Error, EvraLor.Resources.AppResources.FailedToGetRecordingDetails, EvraLor.Resources.AppResources.OK);
                    }
                }
                else
                if (searchText.StartsWith("https://www.smule.com/"))
                {
                    // Unlike the short-link path, the full address is passed as typed, query
                    // string included.
                    var recording = await dataStore.GetRecording(searchText);
                    List<RecordingList> recordingList = new List<RecordingList>();
                    recordingList.Add(recording);
                    SearchListView.ItemsSource = recordingList;

                }
                else
                {
                    BindingContext = viewModel = new SearchViewModel();
                    // A link's result set ItemsSource itself, which undid the XAML's binding.
                    SearchListView.SetBinding(ListView.ItemsSourceProperty, nameof(SearchViewModel.SearchItems));
                }
            }
            sbSearch.IsEnabled = true;
            await PopupNavigation.Instance.PopAsync(true);
        }

        /// <summary>
        /// Relies on the row template nesting the tapped StackLayout exactly two levels below its
        /// ViewCell; any other layout makes the cast throw.
        /// </summary>
        void selectCell(StackLayout stackLayout)
        {
            if (lastCell != null)
            {
                lastCell.View.BackgroundColor = Color.Transparent;
            }
            var viewCell = (ViewCell)stackLayout.Parent.Parent;

            if (viewCell.View != null)
            {
                viewCell.View.BackgroundColor = Color.FromHex("DDDDDD");
                lastCell = viewCell;
            }
        }

        async void btnPlay_Clicked(object sender, EventArgs e)
        {
            StackLayout stackLayout = (StackLayout)sender;
            selectCell(stackLayout);

            // The row's RecordingList travels as the CommandParameter of the first gesture
            // recognizer on the tapped layout.
            TapGestureRecognizer tapGestureRecognizer = (TapGestureRecognizer)stackLayout.GestureRecognizers[0];
            RecordingList recordingList = (RecordingList)tapGestureRecognizer.CommandParameter;
            string performanceKey = recordingList.PerformanceKey;
            string webUrl = recordingList.WebUrl;

            // For the same recording as App.gCurrentWebUrl, Playing pauses and Paused or Stopped
            // resumes. A different recording always goes through PlaySong. In any other player
            // state with the same recording, a tap does nothing.
            if (CrossMediaManager.Current.State == MediaManager.Player.MediaPlayerState.Playing)
            {
                {
                    if (App.gCurrentWebUrl == webUrl)
                    {
                        await CrossMediaManager.Current.Pause();
                        
                    }
                    else
                    {
                        PlaySong(performanceKey, webUrl);
                    }
                }
            }
            else if (CrossMediaManager.Current.State == MediaManager.Player.MediaPlayerState.Paused)
            {
                if (App.gCurrentWebUrl == webUrl)
                {
                    await CrossMediaManager.Current.Play();
                }
                else
                {
                    PlaySong(performanceKey, webUrl);
                }
            }
            else if (CrossMediaManager.Current.State == MediaManager.Player.MediaPlayerState.Stopped || App.gCurrentWebUrl != webUrl)
            {
                if (App.gCurrentWebUrl == webUrl)
                {
                    await CrossMediaManager.Current.Play();
                }
                else
                {
                    PlaySong(performanceKey, webUrl);
                }
            }
        }
        async void PlaySong(string performanceKey, string webUrl)
        {
            await PopupNavigation.Instance.PushAsync(new LoadingPopupPage());
            // An empty or null result means no playable address could be found, so the user is
            // sent to the web page instead.
            string songURL = dataStore.GetValidSongURL(performanceKey, webUrl);
            if (!string.IsNullOrEmpty(songURL))
            {
                // App.gCurrentWebUrl is set before playback starts, so later taps on this row
                // resume or pause rather than reload.
                App.gCurrentWebUrl = webUrl;
                await CrossMediaManager.Current.Play(songURL);
                await PopupNavigation.Instance.PopAsync(true);
            }
            else
            {
                await DisplayAlert(string.Empty, EvraLor.Resources.AppResources.PlaySongFromSmule, EvraLor.Resources.AppResources.OK);
                await PopupNavigation.Instance.PopAsync(true);
                await dataStore.OpenBrowserWebUrl(webUrl);
            }
        }
        async void btnDownload_Clicked(object sender, EventArgs e)
        {
            StackLayout stackLayout = (StackLayout)sender;
            // The first child label's icon text doubles as the row's download state: CheckCircle
            // means already downloaded, Download means not yet.
            Label label = (Label)stackLayout.Children[0];
            TapGestureRecognizer tapGestureRecognizer = (TapGestureRecognizer)stackLayout.GestureRecognizers[0];
            RecordingList recordingList = (RecordingList)tapGestureRecognizer.CommandParameter;

            string performanceKey = recordingList.PerformanceKey;
            string webUrl = recordingList.WebUrl;

            bool isValid = false;
            {
                if (label.Text == FontAwesome.FontAwesomeIcons.CheckCircle)
                {
                    // A re-download needs confirmation. If it is declined, isValid stays false and
                    // the CheckCircle text skips the block below.
                    if (await DisplayAlert(EvraLor.Resources.AppResources.Confirmation, EvraLor.Resources.AppResources.DoYouWantToReDownloadThis, EvraLor.Resources.AppResources.Yes, EvraLor.Resources.AppResources.No))
                    {
                        isValid = true;
                        label.TextColor = Color.Accent;
                    }
                }
                if (isValid || label.Text == FontAwesome.FontAwesomeIcons.Download)
                {
                    if (Settings.IsTrialOver == true && Settings.CountDownload == 10)
                    {
                        await DisplayAlert(string.Empty, EvraLor.Resources.AppResources.TrialPeriodIsOver, EvraLor.Resources.AppResources.OK);
                    }
                    label.IsEnabled = false;

                    // The icon change is queued on the main thread, and the label is disabled so
                    // the row can't start a second download while this one runs.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        label.Text = "\uf244";
                    });
                    // Download_Clicked runs on a worker thread and receives the label itself. An
                    // empty string means success. Any other string is a message to show.
                    string result = await Task.Run<string>(() => {
                        return dataStore.Download_Clicked(label, performanceKey, webUrl, "");
                    });
                    if (!string.IsNullOrEmpty(result))
                    {
                        // This one message is matched by its resource text and also opens the
                        // recording's web page after the alert.
                        if (result == EvraLor.Resources.AppResources.PlaySongFromSmule)
                        {
                            await DisplayAlert(EvraLor.Resources.AppResources.Error, EvraLor.Resources.AppResources.PlaySongFromSmule, EvraLor.Resources.AppResources.OK);
                            await dataStore.OpenBrowserWebUrl(webUrl);
                        }
                        else
                        {
                            await DisplayAlert(EvraLor.Resources.AppResources.Error, result, EvraLor.Resources.AppResources.OK);
                        }
                    }
                    else
                    {
                        // After a successful download, the rating popup appears only once more
                        // than 20 downloads are counted and no rating is recorded.
                        if (Settings.CountDownload > 20 && !Settings.IsRated)
                        {
                            await PopupNavigation.Instance.PushAsync(new RateUsView(), true);
                        }
                    }
                }
            }
        }
        #endregion handle events
        void btnSetup_Clicked(object sender, EventArgs e)
        {
            // The push is not awaited, so this handler returns before the setup popup is shown.
            PopupNavigation.Instance.PushAsync(new DownloadSetupPage(), true);
        }
        void btnRegister_OnClicked(object sender, EventArgs e)
        {
            // Only a trial user is signed out. Settings are cleared first, then the whole page
            // stack is replaced by a new LoginPage.
            if (Settings.IsTrial)
            {
                dataStore.ClearSettings();
                Application.Current.MainPage = new LoginPage();
            }
        }
    }
}
