/*
 * Shows one recording's details and handles the page's taps. Downloading and lyrics fetching run
 * on a worker thread through the shared DataStore, and the results come back to update the page or
 * show an alert. Tapping a performer name checks that the name has a public profile page. If it
 * does, the name is saved as the current user and the whole main page is rebuilt. Both the
 * download and lyrics handlers read from the view model passed to the first constructor.
 */
using EvraLor.Helpers;
using EvraLor.Models;
using FontAwesome;
using Rg.Plugins.Popup.Services;
using Smule;
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XFDownloadManager;
using EvraLor.ViewModels;
using EvraLor.Resources;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemDetailVideoPage : ContentPage
    {
        IDownloader downloader = DependencyService.Get<IDownloader>();
        DataStore dataStore = new DataStore();

        ItemDetailViewModel viewModel;

        private static HttpClient httpClient = new HttpClient();
        int _isEnsembles;

        public ItemDetailVideoPage(ItemDetailViewModel viewModel, int isEnsembles = 0)
        {
            InitializeComponent();

            _isEnsembles = isEnsembles;
            BindingContext = this.viewModel = viewModel;
        }

        public ItemDetailVideoPage()
        {
            InitializeComponent();
        }

        void btnClose_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private async void btnDownload_Clicked(object sender, EventArgs e)
        {
            Label btnDownload = (Label)sender;
            // The label's icon text doubles as its state, so a tap only does anything while the
            // download icon is shown. Disabling the label blocks repeated taps while the download
            // runs.
            if (btnDownload.Text == FontAwesomeIcons.Download)
            {
                btnDownload.IsEnabled = false;

                RecordingList recordingData = viewModel.Item;
                string PerformanceKey = recordingData.PerformanceKey;
                string WebUrl = recordingData.WebUrl;
                string SongURL = viewModel.SongURL;

                // Download_Clicked runs off the UI thread and returns an error message. Null or
                // empty means success, so nothing is shown.
                string errorMessage = await Task.Run(() => dataStore.Download_Clicked(btnDownload, PerformanceKey, WebUrl, SongURL));

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    // This error is recognised by comparing it with the resource text. The user
                    // sees the alert and then the recording's web page opens in the browser.
                    if (errorMessage == AppResources.PlaySongFromSmule)
                    {
                        await DisplayAlert(AppResources.Error, AppResources.PlaySongFromSmule, AppResources.OK);
                        await dataStore.OpenBrowserWebUrl(WebUrl);
                        
                    }
                    else
                        await DisplayAlert(AppResources.Error, errorMessage, AppResources.OK);
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Each time the page appears, it closes only the topmost popup, if there is one.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.PopAsync(true);
        }

        async void SwitchSmuleID(string SmuleID)
        {
            if (!string.IsNullOrEmpty(SmuleID))
            {
                string urlAddress = string.Format("https://www.smule.com/{0}", SmuleID);
                string SmulePage = await Task.Run(() => Helper.GetWebAsync(urlAddress));

                // The name is accepted only when the fetched page is non-empty and has no
                // "page-error" marker. A failed lookup shows nothing. Any exception from
                // rebuilding the main page is swallowed.
                if (!string.IsNullOrEmpty(SmulePage) && !SmulePage.Contains("page-error"))
                {
                    Settings.SmuleID = SmuleID;
                    try
                    {
                        Application.Current.MainPage = new MainPage();
                    }
                    catch
                    {

                    }
                }
            }
            else
            {
                await DisplayAlert(AppResources.ErrorOccurs, AppResources.InvalidUsername, AppResources.OK);
            }
        }

        private void PerformedBy1_Clicked(object sender, EventArgs e)
        {
            var SmuleID = lblPerformedBy1.Text.Trim();
            SwitchSmuleID(SmuleID);
        }

        private void PerformedBy2_Clicked(object sender, EventArgs e)
        {
            var SmuleID = lblPerformedBy2.Text.Trim();
            SwitchSmuleID(SmuleID);
        }

        private async void btnLyrics_Clicked(object sender, EventArgs e)
        {
            // The "Loading" text also works as a busy flag, so a second tap during a fetch is
            // ignored.
            if (txtShowLyrics.Text != AppResources.Loading)
            {
                txtShowLyrics.Text = AppResources.Loading;

                RecordingList item = viewModel.Item;
                string lyrics = await Task.Run(() => dataStore.GetSongLyrics(item.WebUrl, item.PerformanceKey, item.ArrKey, item.EnsembleType, item.Seed, item.SongInfoUrl == null ? string.Empty : item.SongInfoUrl.ToString(), false));

                int heightRequest = 1500;
                // The count is divided as an integer before the result becomes a double. For
                // example, 100 breaks gives 3, so 750+1125=1875, which replaces the 1500 default.
                // With 75 breaks the result is 1500, so the default stays. Any result of 3000 or
                // more also falls back to 1500.
                double noOfReturns = Regex.Matches(lyrics, "<br>").Count / 30;
                double lyricsHeightRequest = System.Math.Round((750 + (375 * noOfReturns)));

                if (lyricsHeightRequest > heightRequest && lyricsHeightRequest < 3000)
                {
                    heightRequest = (int)lyricsHeightRequest;
                }

                var htmlSource = new HtmlWebViewSource();

                var _style = @"<html><body>
                            <style>html,body {
                              margin:0;
                              padding:10;
                              font-size: 14px;
                            }</style>";

                var _endBodytag = @"</body></html>";

                // The lyrics are inserted as raw HTML between the style header and the closing
                // tags.
                htmlSource.Html = $"{_style}{lyrics}{_endBodytag}";
                webView.HeightRequest = heightRequest;
                webView.Source = htmlSource;

                // Clearing the text re-enables the lyrics button for the next tap.
                txtShowLyrics.Text = string.Empty;
            }
        }
    }
}
