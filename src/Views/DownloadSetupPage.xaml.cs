/*
 * A popup page that writes each switch change straight into Settings. Its close button dismisses
 * the popup, and its register button also calls ClearSettings on a new DataStore and makes
 * LoginPage the application's root page.
 */
using System;
using EvraLor.Helpers;
using EvraLor.ViewModels;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DownloadSetupPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        SetupViewModel viewModel;

        public DownloadSetupPage()
        {
            InitializeComponent();
            viewModel = new SetupViewModel();
            // The view model is set as binding context after InitializeComponent.
            BindingContext = viewModel;
        }

        private void ConvertSongToMp3_Toggled(object sender, ToggledEventArgs e)
        {
            // The switch's new value is written at once, with no separate save step.
            Settings.SettingsConvertSongToMp3 = e.Value;
        }

        private void ConvertVideoToMp3_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SettingsConvertVideoToMp3 = e.Value;
        }

        private void EmbedLyricsInMp3_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SettingsEmbedLyricsInMp3 = e.Value;
        }

        [Obsolete]
        async void btnClose_OnClicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync(true);
        }

        [Obsolete]
        async void btnRegister_OnClicked(object sender, EventArgs e)
        {
            // The popup is removed before MainPage is replaced.
            await PopupNavigation.Instance.PopAsync(true);
            DataStore service = new DataStore();
            service.ClearSettings();

            Application.Current.MainPage = new LoginPage();
        }
    }
}
