/*
 * Code-behind for a list of recordings where a tap on a row opens a child list or a preview page,
 * and per-row buttons play, pause or download a song. One shared media player is driven through
 * CrossMediaManager, and App.gCurrentWebUrl records which song it was last given, so play taps can
 * tell the current row from others. Song URLs are resolved through a per-page DataStore. When a
 * URL can't be used, the user gets an alert and the song's web page is opened in the browser
 * instead. A loading popup covers each URL lookup.
 */
using System;
using System.Threading.Tasks;
using EvraLor.Controls;
using EvraLor.Helpers;
using EvraLor.Models;
using MediaManager;
using MediaManager.Player;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemsPage : ContentPage
    {
        /// <summary>
        /// Serves URL checks, downloads, browser opening and settings reset for this page.
        /// </summary>
        DataStore dataStore = new DataStore();
        /// <summary>
        /// The row currently highlighted, kept so the next selection can clear it and only one row
        /// stays grey.
        /// </summary>
        ViewCell lastCell;

        public ItemsPage()
        {
            InitializeComponent();
        }

        private async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            var item = args.SelectedItem as RecordingList;
            if (item == null)
                return;
            // Recordings with children open a nested ensembles list; leaf recordings open a
            // preview page only when the setting allows, otherwise only the selection is cleared.
            if (item.ChildCount > 0)
            {
                EnsemblesPage ensemblesPage = new EnsemblesPage(new ViewModels.EnsemblesViewModel(item.Key));
                await Navigation.PushAsync(ensemblesPage);
            }
            else
            {
                if (Helpers.Settings.SettingsShowPreviewPage)
                {
                    await PopupNavigation.Instance.PushAsync(new LoadingPopupPage(), true);

                    if (dataStore.IsValidSongURL(item.PerformanceKey, item.WebUrl))
                    {
                        if (item.Type == "video")
                        {
                            ItemDetailVideoPage itemDetailVideoPage = new ItemDetailVideoPage(new ViewModels.ItemDetailViewModel(item), 0);

                            // The loading popup is popped before the push, so it does not stay
                            // above the pushed detail page.
                            await PopupNavigation.Instance.PopAsync(true);
                            await Navigation.PushAsync(itemDetailVideoPage);
                        }
                        else
                        {
                            ItemDetailAudioPage itemDetailAudioPage = new ItemDetailAudioPage(new ViewModels.ItemDetailViewModel(item), 0);

                            await PopupNavigation.Instance.PopAsync(true);
                            await Navigation.PushAsync(itemDetailAudioPage);
                        }
                    }
                    else
                    {
                        // The alert is awaited before the popup is removed and the browser opened,
                        // so the user sees the message first.
                        await DisplayAlert(string.Empty, EvraLor.Resources.AppResources.PlaySongFromSmule, EvraLor.Resources.AppResources.OK);

                        await PopupNavigation.Instance.PopAsync(true);

                        await dataStore.OpenBrowserWebUrl(item.WebUrl.ToString());
                    }
                }
            }

            // Clearing the selection lets the same row be tapped again; the resulting event
            // carries a null item and returns early.
            ItemsListView.SelectedItem = null;
        }

        private void selectCell(StackLayout stackLayout)
        {
            if (lastCell != null)
            {
                lastCell.View.BackgroundColor = Color.Transparent;
            }
            // Assumes the tapped StackLayout sits exactly two levels below its ViewCell; any other
            // layout makes this cast throw.
            ViewCell viewCell = (ViewCell)stackLayout.Parent.Parent;
            // If the cell has no view, the old highlight is already cleared and lastCell keeps
            // pointing at it.
            if (viewCell.View != null)
            {
                viewCell.View.BackgroundColor = Color.FromHex("DDDDDD");
                lastCell = viewCell;
            }
        }

        async void btnPlay_Clicked(object sender, EventArgs e)
        {
            var s = (StackLayout)sender;
            selectCell(s);

            // The row's RecordingList comes from the CommandParameter of the first gesture
            // recognizer on the tapped layout.
            var recording = (RecordingList)((TapGestureRecognizer)s.GestureRecognizers[0]).CommandParameter;
            var performanceKey = recording.PerformanceKey;
            var webUrl = recording.WebUrl;

            // Tapping the row that is already current toggles between pause and resume; tapping
            // any other row starts that row's song, in whatever state the player is.
            if (CrossMediaManager.Current.State == MediaPlayerState.Playing)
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
            else if (CrossMediaManager.Current.State == MediaPlayerState.Paused)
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
            else if (CrossMediaManager.Current.State == MediaPlayerState.Stopped || App.gCurrentWebUrl != webUrl)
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

        /// <summary>
        /// Callers don't await this async void method, so the tap handler returns before playback
        /// starts.
        /// </summary>
        async void PlaySong(string performanceKey, string webUrl)
        {
            await PopupNavigation.Instance.PushAsync(new LoadingPopupPage(), true);

            string newURL = dataStore.GetValidSongURL(performanceKey, webUrl);

            if (!string.IsNullOrEmpty(newURL))
            {
                // The current URL is recorded only when a playable URL is found, so a failed
                // lookup leaves the previous song as current.
                App.gCurrentWebUrl = webUrl;

                await CrossMediaManager.Current.Play(newURL);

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
            bool isValid = false;
            var s = (StackLayout)sender;
            // The first child label's icon glyph holds the row's download state, and the branches
            // below compare against it.
            var label = (Label)s.Children[0];
            var recording = (RecordingList)((TapGestureRecognizer)s.GestureRecognizers[0]).CommandParameter;
            var performanceKey = recording.PerformanceKey;
            var webUrl = recording.WebUrl;

            // The CheckCircle glyph marks an earlier download; a re-download happens only after
            // the user confirms.
            if (label.Text == FontAwesome.FontAwesomeIcons.CheckCircle)
            {
                bool answer = await DisplayAlert(EvraLor.Resources.AppResources.Confirmation, EvraLor.Resources.AppResources.DoYouWantToReDownloadThis, EvraLor.Resources.AppResources.Yes, EvraLor.Resources.AppResources.No);

                if (answer)
                {
                    isValid = true;
                    label.TextColor = Color.Accent;
                }
            }

            // Continues for a confirmed re-download or for a row still showing the Download glyph;
            // any other glyph leaves the tap without effect.
            if (isValid || label.Text == FontAwesome.FontAwesomeIcons.Download)
            {
                if (Helpers.Settings.IsTrialOver && Helpers.Settings.CountDownload == 10)
                {
                    await DisplayAlert(string.Empty, EvraLor.Resources.AppResources.TrialPeriodIsOver, EvraLor.Resources.AppResources.OK);
                }

                label.IsEnabled = false;
                // Swaps the label's glyph on the main thread before the download starts.
                Device.BeginInvokeOnMainThread(() =>
                {
                    label.Text = "\uf244";
                });

                // The download runs on a worker thread with the label passed along; an empty or
                // null message means success.
                var message = await Task.Run(() => dataStore.Download_Clicked(label, performanceKey, webUrl, ""));

                if (!string.IsNullOrEmpty(message))
                {
                    // The "cannot play here" message is handled like a failed URL lookup, and the
                    // song's web page is opened.
                    if (message == EvraLor.Resources.AppResources.PlaySongFromSmule)
                    {
                        await DisplayAlert(EvraLor.Resources.AppResources.Error, EvraLor.Resources.AppResources.PlaySongFromSmule, EvraLor.Resources.AppResources.OK);

                        await dataStore.OpenBrowserWebUrl(webUrl);
                    }
                    else
                    {
                        await DisplayAlert(EvraLor.Resources.AppResources.Error, message, EvraLor.Resources.AppResources.OK);
                    }
                }
                else
                {
                    //rate us
                    if (Helpers.Settings.CountDownload > 20 && !Helpers.Settings.IsRated)
                    {
                        await PopupNavigation.Instance.PushAsync(new RateUsView(), true);
                    }
                }
            }
        }

        void btnSetup_Clicked(object sender, System.EventArgs e)
        {
            // The push is not awaited; the handler returns at once.
            PopupNavigation.Instance.PushAsync(new DownloadSetupPage(), true);
        }

        void btnRegister_OnClicked(object sender, System.EventArgs e)
        {
            // Only trial users are sent to log in; their settings are cleared and the app's whole
            // page stack is replaced by LoginPage.
            if (Helpers.Settings.IsTrial)
            {
                dataStore.ClearSettings();

                Application.Current.MainPage = new LoginPage();
            }
        }
    }
}
