/*
 * Shows a favorites list where each row can open details, play audio in place, or be downloaded.
 * Tapping a row opens a member list for group items; when the preview setting is on, it instead
 * checks the item's URL and opens a video or audio detail page, or falls back to the browser. The
 * play buttons drive one shared media player, using App.gCurrentWebUrl to tell whether the tapped
 * item is the one already loaded. The download button keeps its state in its own icon text and
 * runs the download off the UI thread.
 */
using EvraLor.Helpers;
using EvraLor.Models;
using EvraLor.ViewModels;
using EvraLor.Views;
using MediaManager;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using EvraLor.Resources;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FavoritePage : ContentPage
    {
        /// <summary>
        /// Row currently highlighted by selectCell, kept so its highlight can be cleared when
        /// another row is tapped; null until the first tap.
        /// </summary>
        ViewCell lastCell;
        /// <summary>
        /// Used for URL checks, stream lookup, downloads and the browser fallback.
        /// </summary>
        DataStore dataStore = new DataStore();

        public FavoritePage()
        {
            InitializeComponent();
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            var item = args.SelectedItem as RecordingList;
            if (item == null)
                return;

            // Items with children are groups and open a list of their members keyed by Key; if
            // neither branch applies, nothing opens but the selection is still cleared.
            if (item.ChildCount > 0)
            {
                var ensemblesPage = new EnsemblesPage(new EnsemblesViewModel(item.Key));
                await Navigation.PushAsync(ensemblesPage);
            }
            else if (Settings.SettingsShowPreviewPage)
            {
                // The loading popup is popped in each branch before navigating or opening the
                // browser, so it is not left on the popup stack.
                await PopupNavigation.Instance.PushAsync(new LoadingPopupPage(), true);
                if (dataStore.IsValidSongURL(item.PerformanceKey, item.WebUrl))
                {
                    if (item.Type == "video")
                    {
                        var detailPage = new ItemDetailVideoPage(new ItemDetailViewModel(item), 0);

                        await PopupNavigation.Instance.PopAsync(true);
                        await Navigation.PushAsync(detailPage);
                    }
                    else
                    {
                        var detailPage = new ItemDetailAudioPage(new ItemDetailViewModel(item), 0);

                        await PopupNavigation.Instance.PopAsync(true);
                        await Navigation.PushAsync(detailPage);
                    }
                }
                else
                {
                    await DisplayAlert(string.Empty, AppResources.PlaySongFromSmule, AppResources.OK);

                    await PopupNavigation.Instance.PopAsync(true);
                    await dataStore.OpenBrowserWebUrl(item.WebUrl.ToString());
                }
            }

            // Clearing the selection lets the same row be tapped again; the resulting event with a
            // null item is stopped by the early return.
            FavoritesListView.SelectedItem = null;
        }

        void selectCell(StackLayout stackLayout)
        {
            if (lastCell != null)
                lastCell.View.BackgroundColor = Color.Transparent;

            // Relies on the tapped StackLayout sitting exactly two levels below its ViewCell in
            // the item template; other nesting makes this cast throw.
            var BWP = (ViewCell)stackLayout.Parent.Parent;
            if (BWP.View != null)
            {
                BWP.View.BackgroundColor = Color.FromHex("DDDDDD");
                lastCell = BWP;
            }
        }

        async void btnPlay_Clicked(object sender, EventArgs e)
        {
            var s = (StackLayout)sender;
            selectCell(s);
            // The row's item is read from the CommandParameter of the layout's first gesture
            // recognizer, so the template must bind it there.
            var item = (RecordingList)((TapGestureRecognizer)s.GestureRecognizers[0]).CommandParameter;
            string performanceKey = item.PerformanceKey;
            string webUrl = item.WebUrl;

            // Same URL as the current one toggles pause or resume, a different URL starts a new
            // song: playing A, tap A pauses; tap B calls PlaySong for B.
            if (CrossMediaManager.Current.State == MediaManager.Player.MediaPlayerState.Playing)
            {
                if (App.gCurrentWebUrl == webUrl)
                    await CrossMediaManager.Current.Pause();
                else
                    PlaySong(performanceKey, webUrl);
            }
            else if (CrossMediaManager.Current.State == MediaManager.Player.MediaPlayerState.Paused)
            {
                if (App.gCurrentWebUrl == webUrl)
                    await CrossMediaManager.Current.Play();
                else
                    PlaySong(performanceKey, webUrl);
            }
            else if (CrossMediaManager.Current.State == MediaManager.Player.MediaPlayerState.Stopped || App.gCurrentWebUrl != webUrl)
            {
                if (App.gCurrentWebUrl == webUrl)
                    await CrossMediaManager.Current.Play();
                else
                    PlaySong(performanceKey, webUrl);
            }
        }

        /// <summary>
        /// App.gCurrentWebUrl changes only once a playable URL is found, so a failed lookup keeps
        /// the previous item as current.
        /// </summary>
        async void PlaySong(string performanceKey, string webUrl)
        {
            await PopupNavigation.Instance.PushAsync(new LoadingPopupPage(), true);

            string MP3Url = dataStore.GetValidSongURL(performanceKey, webUrl);
            if (!string.IsNullOrEmpty(MP3Url))
            {
                App.gCurrentWebUrl = webUrl;
                await CrossMediaManager.Current.Play(MP3Url);

                await PopupNavigation.Instance.PopAsync(true);
            }
            else
            {
                await DisplayAlert(string.Empty, AppResources.PlaySongFromSmule, AppResources.OK);

                await PopupNavigation.Instance.PopAsync(true);
                await dataStore.OpenBrowserWebUrl(webUrl);
            }
        }

        async void btnDownload_Clicked(object sender, EventArgs e)
        {
            var s = (StackLayout)sender;
            // The label's icon text is the download state: CheckCircle means already downloaded,
            // Download means not yet.
            var label = (Label)s.Children[0];
            var item = (RecordingList)((TapGestureRecognizer)s.GestureRecognizers[0]).CommandParameter;
            string performanceKey = item.PerformanceKey;
            string webUrl = item.WebUrl;
            bool isValid = false;

            if (label.Text == FontAwesome.FontAwesomeIcons.CheckCircle)
            {
                if (await DisplayAlert(AppResources.Confirmation, AppResources.DoYouWantToReDownloadThis, AppResources.Yes, AppResources.No))
                {
                    isValid = true;
                    label.TextColor = Color.Accent;
                }
            }

            // Runs only for an undownloaded item or a confirmed re-download; any other icon text
            // falls through with no action.
            if (isValid || label.Text == FontAwesome.FontAwesomeIcons.Download)
            {
                if (Settings.IsTrialOver && Settings.CountDownload == 10)
                {
                    await DisplayAlert(string.Empty, AppResources.TrialPeriodIsOver, AppResources.OK);
                }

                // Disabling the label and swapping its icon blocks repeated taps during the
                // download.
                label.IsEnabled = false;

                Device.BeginInvokeOnMainThread(() =>
                {
                    label.Text = "\uF244";
                });

                // An empty response means success; any other string is shown as an error, and the
                // browser-fallback message also opens the item's web page.
                var response = await Task.Run(() => dataStore.Download_Clicked(label, performanceKey, webUrl, ""));

                if (!string.IsNullOrEmpty(response))
                {
                    if (response == AppResources.PlaySongFromSmule)
                    {
                        await DisplayAlert(AppResources.Error, AppResources.PlaySongFromSmule, AppResources.OK);
                        await dataStore.OpenBrowserWebUrl(webUrl);
                    }
                    else
                    {
                        await DisplayAlert(AppResources.Error, response, AppResources.OK);
                    }
                }
                else
                {
                    // After a successful download, the rating popup appears once the download
                    // count exceeds 20 and the user has not rated yet.
                    if (Settings.CountDownload > 20 && !Settings.IsRated)
                    {
                        await PopupNavigation.Instance.PushAsync(new RateUsView(), true);
                    }
                }
            }
        }

        void btnSetup_Clicked(object sender, EventArgs e)
        {
            // The popup push is not awaited, so the handler returns before it is shown.
            PopupNavigation.Instance.PushAsync(new DownloadSetupPage(), true);
        }

        void btnRegister_OnClicked(object sender, System.EventArgs e)
        {
            // Only in trial mode: stored settings are cleared and the login page replaces the
            // whole root page, discarding the navigation stack.
            if (EvraLor.Helpers.Settings.IsTrial)
            {
                dataStore.ClearSettings();
                Application.Current.MainPage = new EvraLor.Views.LoginPage();
            }
        }
    }
}
