/*
 * Code-behind for a page listing recordings, where a user can open a preview page, play or pause a
 * recording in the shared media player, or download it. The play and download handlers get the
 * row's RecordingList item from the CommandParameter of the tapped StackLayout's first gesture
 * recognizer. App.gCurrentWebUrl holds the web URL the player last started, so a tap can tell
 * whether to pause or resume the current song or start a new one. When a URL cannot be used in the
 * app, the page shows an alert and opens the web URL in a browser. One DataStore does the URL
 * checks, downloads and browser opening.
 */
using EvraLor.Controls;
using EvraLor.Helpers;
using EvraLor.Resources;
using EvraLor.ViewModels;
using MediaManager;
using MediaManager.Player;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EnsemblesPage : ContentPage
    {
        public EnsemblesPage(EnsemblesViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // When the preview setting is off, nothing in this handler runs, including the
            // deselect at the end.
            if (Settings.SettingsShowPreviewPage)
            {
                var item = args.SelectedItem as Models.RecordingList;
                if (item == null)
                    return;

                // The loading popup is popped on both branches below, before navigating or before
                // opening the browser.
                await PopupNavigation.Instance.PushAsync(new LoadingPopupPage());

                if (dataStore.IsValidSongURL(item.PerformanceKey, item.WebUrl))
                {
                    // Only the exact type "video" gets the video page; any other value, including
                    // null, gets the audio page.
                    if (item.Type == "video")
                    {
                        var itemDetailVideoPage = new ItemDetailVideoPage(new ItemDetailViewModel(item));
                        await PopupNavigation.Instance.PopAsync(true);
                        await Navigation.PushAsync(itemDetailVideoPage);
                    }
                    else
                    {
                        var itemDetailAudioPage = new ItemDetailAudioPage(new ItemDetailViewModel(item));
                        await PopupNavigation.Instance.PopAsync(true);
                        await Navigation.PushAsync(itemDetailAudioPage);
                    }
                }
                else
                {
                    // The popup is popped only after the alert is dismissed, and the browser opens
                    // after that.
                    await DisplayAlert(string.Empty, AppResources.PlaySongFromSmule, AppResources.OK);
                    await PopupNavigation.Instance.PopAsync(true);
                    await dataStore.OpenBrowserWebUrl(item.WebUrl.ToString());
                }

                // Manually deselect item.
                EnsemblesListView.SelectedItem = null;
            }
        }

        /// <summary>
        /// Remembers the highlighted row so that highlighting a new row clears the old one, leaving
        /// one row highlighted at a time.
        /// </summary>
        Xamarin.Forms.ViewCell lastCell;
        void selectCell(StackLayout stackLayout)
        {
            if (lastCell != null) lastCell.View.BackgroundColor = Color.Transparent;

            // The template must place the StackLayout two levels below the ViewCell; if it does
            // not, this cast throws.
            ViewCell cell = (ViewCell)stackLayout.Parent.Parent;

            // A cell without a View is not recorded, so lastCell keeps the previous cell, whose
            // highlight was already cleared.
            if (cell.View != null)
            {
                cell.View.BackgroundColor = Color.FromHex("DDDDDD");
                lastCell = cell;
            }
        }

        async void btnPlay_Clicked(object sender, EventArgs e)
        {
            StackLayout stackLayout = (StackLayout)sender;
            selectCell(stackLayout);

            // The tap recognizer must be first in GestureRecognizers for this cast to hold.
            Models.RecordingList item = (Models.RecordingList)((TapGestureRecognizer)stackLayout.GestureRecognizers[0]).CommandParameter;
            var performanceKey = item.PerformanceKey;
            var webUrl = item.WebUrl;

            // Playing the same URL pauses it, Paused with the same URL resumes, and Stopped with
            // the same URL calls Play(). In any of these states a different URL starts it with
            // PlaySong. For example, if A is playing and B is tapped, B starts. In any other
            // state, tapping the same URL does nothing.
            if (CrossMediaManager.Current.State == MediaPlayerState.Playing)
            {
                if (App.gCurrentWebUrl == webUrl)
                    await CrossMediaManager.Current.Pause();
                else
                    PlaySong(performanceKey, webUrl);
            }
            else if (CrossMediaManager.Current.State == MediaPlayerState.Paused)
            {
                if (App.gCurrentWebUrl == webUrl)
                    await CrossMediaManager.Current.Play();
                else
                    PlaySong(performanceKey, webUrl);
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
        /// Because this is async void, callers do not wait for it, so btnPlay_Clicked returns
        /// before playback starts.
        /// </summary>
        async void PlaySong(string performanceKey, string webUrl)
        {
            await PopupNavigation.Instance.PushAsync(new LoadingPopupPage());

            var songUri = dataStore.GetValidSongURL(performanceKey, webUrl);
            if (!string.IsNullOrEmpty(songUri))
            {
                // The current URL is updated only after a usable song URI is found, so a failed
                // lookup keeps the previous value.
                App.gCurrentWebUrl = webUrl;
                await CrossMediaManager.Current.Play(songUri);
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
            StackLayout stackLayout = (StackLayout)sender;
            Label label = (Label)stackLayout.Children[0];

            Models.RecordingList item = (Models.RecordingList)((TapGestureRecognizer)stackLayout.GestureRecognizers[0]).CommandParameter;
            var performanceKey = item.PerformanceKey;
            var webUrl = item.WebUrl;
            var isValid = false;

            // A CheckCircle icon marks an item that is already downloaded, so a new download needs
            // the user to confirm.
            if (label.Text == FontAwesome.FontAwesomeIcons.CheckCircle)
                if (await DisplayAlert(AppResources.Confirmation, AppResources.DoYouWantToReDownloadThis, AppResources.Yes, AppResources.No))
                {
                    isValid = true;
                    label.TextColor = Color.Accent;
                }

            // Any icon other than Download, such as the one shown while a download runs, is
            // ignored unless a re-download was confirmed.
            if (isValid || label.Text == FontAwesome.FontAwesomeIcons.Download)
            {
                // The alert appears only when the count is exactly 10, and the download still goes
                // ahead after it.
                if (Settings.IsTrialOver && Settings.CountDownload == 10)
                    await DisplayAlert(string.Empty, AppResources.TrialPeriodIsOver, AppResources.OK);

                label.IsEnabled = false;
                // The label is disabled and its glyph is swapped before the download starts.
                Device.BeginInvokeOnMainThread(() => { label.Text = "\uF244"; });
                // The download runs on a pool thread. A null or empty result means success; any
                // other result is a message to show.
                var result = await Task.Run(() => dataStore.Download_Clicked(label, performanceKey, webUrl));

                if (!string.IsNullOrEmpty(result))
                {
                    if (result == AppResources.PlaySongFromSmule)
                        {
                        await DisplayAlert(AppResources.Error, AppResources.PlaySongFromSmule, AppResources.OK);
                        await dataStore.OpenBrowserWebUrl(webUrl);                    
                    }
                    else await DisplayAlert(AppResources.Error, result, AppResources.OK);
                }
                else if (Settings.CountDownload > 20 && !Settings.IsRated)
                    await PopupNavigation.Instance.PushAsync(new RateUsView());
            }
        }

        void btnClose_Clicked(object sender, EventArgs e)
        {
            // The pop is not awaited.
            Navigation.PopAsync();
        }

        /// <summary>
        /// Each page instance creates its own DataStore when the page is constructed.
        /// </summary>
        DataStore dataStore = new DataStore();
    }
}
