/*
 * Binds the settings screen to a SetupViewModel and writes each preference switch to Settings the
 * moment it flips. The save button passes the trimmed user name, the chosen language and
 * download-folder codes and the user-name entry to SetupViewModel.SaveSettings. The register
 * button has DataStore clear the stored settings and then shows the login page.
 */
using System;
using EvraLor.Helpers;
using EvraLor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SetupPage : ContentPage
    {
        SetupViewModel viewModel;

        public SetupPage()
        {
            InitializeComponent();
            viewModel = new SetupViewModel();
            BindingContext = viewModel;
        }

        /// <summary>
        /// Each toggle writes straight to Settings, as the download options popup does.
        /// </summary>
        private void ShowPreviewPage_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SettingsShowPreviewPage = e.Value;
        }

        private void ShowLyricsInPreviewPage_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.SettingsShowLyricsInPreviewPage = e.Value;
        }

        private void ConvertSongToMp3_Toggled(object sender, ToggledEventArgs e)
        {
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

        private void btnSaveSetup_Clicked(object sender, EventArgs e)
        {
            // A never-typed entry can have a null Text, so it is read as an empty string before
            // trimming.
            string smuleID = (txtSmuleID.Text ?? string.Empty).Trim();
            // Each code comes from indexing the view model's list with the picker's SelectedIndex,
            // so each picker must show the same entries, in the same order, as its list.
            string language = viewModel.Languages[PickerLanguages.SelectedIndex].ShortName;
            string downloadLocation = viewModel.DownloadFolder[PickerDownloadFolder.SelectedIndex].ShortName;

            viewModel.SaveSettings(smuleID, language, txtSmuleID, downloadLocation);
        }

        private void btnRegister_OnClicked(object sender, EventArgs e)
        {
            DataStore service = new DataStore();
            // ClearSettings runs before MainPage is swapped, so whatever it clears is gone by the
            // time LoginPage is built.
            service.ClearSettings();

            Application.Current.MainPage = new LoginPage();
        }
    }
}
