/*
 * Shows a recording's details, bound to an ItemDetailViewModel, and lets the user download the
 * song, load its lyrics into a web view, or switch the stored Smule ID to one of the listed
 * performers. Handlers read the view model's Item on the UI thread, pass the slow work to
 * DataStore or the Smule helper through Task.Run, and update controls when the await returns.
 * Handlers that read viewModel depend on the constructor that takes one; the parameterless
 * constructor leaves it unset.
 */
using EvraLor.Helpers;
using EvraLor.Resources;
using EvraLor.ViewModels;
using FFImageLoading.Forms;
using Rg.Plugins.Popup.Services;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XFDownloadManager;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemDetailAudioPage : ContentPage
    {
        ItemDetailViewModel viewModel;
        IDownloader downloader = DependencyService.Get<IDownloader>();
        DataStore dataStore = new DataStore();
        static HttpClient httpClient = new HttpClient();

        int _isEnsembles;

        public ItemDetailAudioPage(ItemDetailViewModel viewModel, int isEnsembles = 0)
        {
            InitializeComponent();

            _isEnsembles = isEnsembles;

            BindingContext = this.viewModel = viewModel;
        }

        public ItemDetailAudioPage()
        {
            InitializeComponent();
        }

        private void btnClose_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private async void btnDownload_Clicked(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;

            // The click only acts while the label shows the download icon; any other icon text
            // ignores the tap.
            if (lbl.Text == FontAwesome.FontAwesomeIcons.Download)
            {
                // The label is disabled before the await so repeated taps cannot start a second
                // download while this one runs.
                lbl.IsEnabled = false;

                // The recording values are read here, on the UI thread, before they are passed
                // into the background task.
                var recordingData = viewModel.Item;
                var performanceKey = recordingData.PerformanceKey;
                var webUrl = recordingData.WebUrl;
                var songUrl = viewModel.SongURL;

                string errorMessage = await Task.Run(() => dataStore.Download_Clicked(lbl, performanceKey, webUrl, songUrl));

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    // This particular message is treated as a signal: after the alert, the
                    // recording's web URL is opened in the browser instead of only reporting an
                    // error.
                    if (errorMessage == AppResources.PlaySongFromSmule)
                    {
                        await DisplayAlert(AppResources.Error, AppResources.PlaySongFromSmule, AppResources.OK);
                        await dataStore.OpenBrowserWebUrl(webUrl);
                    }
                    else
                        await DisplayAlert(AppResources.Error, errorMessage, AppResources.OK);
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // When the page appears again, the top popup is closed with animation if any are still
            // open; the call is not awaited.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                PopupNavigation.Instance.PopAsync(true);
            }
        }

        async void SwitchSmuleID(string SmuleID)
        {
            if (!string.IsNullOrEmpty(SmuleID))
            {
                string urlAddress = string.Format("https://www.smule.com/{0}", SmuleID);
                string urlResult = await Task.Run(() => Smule.Helper.GetWebAsync(urlAddress));
                // The ID is accepted only if the profile page returns content without
                // "page-error". It is then saved and MainPage is rebuilt so the app reloads under
                // it. Otherwise nothing is shown.
                if (!string.IsNullOrEmpty(urlResult) && !urlResult.Contains("page-error"))
                {
                    Settings.SmuleID = SmuleID;
                    try
                    {
                        Application.Current.MainPage = new MainPage();
                    }
                    catch { }
                }
            }
            else
                await DisplayAlert(AppResources.ErrorOccurs, AppResources.InvalidUsername, AppResources.OK);
        }

        private void PerformedBy1_Clicked(object sender, EventArgs e)
        {
            string SmuleID = lblPerformedBy1.Text.Trim();
            SwitchSmuleID(SmuleID);
        }

        private void PerformedBy2_Clicked(object sender, EventArgs e)
        {
            string SmuleID = lblPerformedBy2.Text.Trim();
            SwitchSmuleID(SmuleID);
        }

        private async void btnLyrics_Clicked(object sender, EventArgs e)
        {
            // The lyrics label also acts as a busy flag: while it reads Loading, further taps are
            // ignored until it is cleared at the end.
            if (txtShowLyrics.Text != AppResources.Loading)
            {
                txtShowLyrics.Text = AppResources.Loading;

                var recordingData = viewModel.Item;

                string contentLyrics = await Task.Run(() => dataStore.GetSongLyrics(
                    recordingData.WebUrl, recordingData.PerformanceKey, recordingData.ArrKey, recordingData.EnsembleType, recordingData.Seed, recordingData.SongInfoUrl == null ? string.Empty : recordingData.SongInfoUrl.ToString(), false));

                int heightRequest = 1500;
                // The division is integer division. With 95 <br> tags: 95/30=3, 3*375+750=1875,
                // which replaces 1500. With 59 tags the result is 1125, so 1500 stays. With 180
                // tags the result is 3000, which is not below 3000, so 1500 also stays.
                int lyricsHeightRequest = (int)Math.Round((System.Text.RegularExpressions.Regex.Matches(contentLyrics, "<br>").Count / 30) * 375.00d + 750.00d);
                if (lyricsHeightRequest > heightRequest && lyricsHeightRequest < 3000)
                    heightRequest = lyricsHeightRequest;

                var source = new HtmlWebViewSource();
                string _style = @"<html><body>
                            <style>html,body {
                              margin:0;
                              padding:10;
                              font-size: 14px;
                            }</style>";
                string _endBodytag = "</body></html>";

                // The lyrics HTML is placed between the style header and the closing body and html
                // tags.
                source.Html = string.Format("{0}{1}{2}", _style, contentLyrics, _endBodytag);
                
                webView.HeightRequest = heightRequest;
                webView.Source = source;

                txtShowLyrics.Text = string.Empty;
            }
        }
    }
}
