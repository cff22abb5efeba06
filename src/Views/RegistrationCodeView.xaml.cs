/*
 * A popup page that confirms a pending registration. The user types a code, and if it matches a
 * hash of the email stored in the pipe-separated Settings.RegisterData, the account is registered
 * with this device's details. The chosen language and default settings are then applied, and the
 * app's main page is replaced. Settings.RegisterData must already hold profile key, email,
 * password and language when Verify is pressed. A wrong code or failed registration leaves the
 * popup open with an alert.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using EvraLor.Helpers;
using EvraLor.Resources;

using Plugin.DeviceInfo;
using Plugin.Multilingual;

using Rg.Plugins.Popup.Services;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationCodeView : Rg.Plugins.Popup.Pages.PopupPage
    {
        public RegistrationCodeView()
        {
            InitializeComponent();

            // Focus is requested right after InitializeComponent so typing goes straight into the
            // code box.
            txtRegistrationCode.Focus();
        }

        private void txtRegistrationCode_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The button is enabled only while the trimmed text is non-empty, so input of only
            // spaces keeps it disabled.
            if (!string.IsNullOrEmpty(txtRegistrationCode.Text.Trim()))
            {
                btnVerifyRegistrationCode.IsEnabled = true;
            }
            else if (string.IsNullOrEmpty(txtRegistrationCode.Text.Trim()))
            {
                btnVerifyRegistrationCode.IsEnabled = false;
            }
        }

        private async void btnVerifyRegistrationCode_OnClicked(object sender, EventArgs e)
        {
            string[] RegisterData = Settings.RegisterData.Split('|');

            DataStore Ds = new DataStore();

            // Result waits for the profile lookup to finish before the ID is read from it.
            var ProfileData = Task.Run(() => Ds.GetProfileItemAsync(RegisterData[0])).Result;
            string SmuleID = ProfileData.SmuleID;
            string EmailAddress = RegisterData[1];
            string Password = RegisterData[2];
            string Language = RegisterData[3];

            // The trimmed input must equal the email hash exactly; string == is ordinal, so letter
            // case matters.
            if (txtRegistrationCode.Text.Trim() == Ds.GetHashEmail(EmailAddress))
            {
                string DeviceID = string.Empty;
                string DeviceIdiom = string.Empty;
                string DeviceManufacturer = string.Empty;
                string DeviceModel = string.Empty;
                string DevicePlatform = string.Empty;
                string DeviceVersion = string.Empty;

                // Device details are best effort: fields read before an exception keep their
                // values, later ones stay empty, and registration continues either way.
                try
                {
                    DeviceID = CrossDeviceInfo.Current.Id;
                    DeviceIdiom = CrossDeviceInfo.Current.Idiom.ToString();
                    DeviceManufacturer = CrossDeviceInfo.Current.Manufacturer;
                    DeviceModel = CrossDeviceInfo.Current.Model;
                    DevicePlatform = CrossDeviceInfo.Current.Platform.ToString();
                    DeviceVersion = CrossDeviceInfo.Current.Version;
                }
                catch
                {
                    // ignored
                }

                string ErrorMessage = string.Empty;

                // The password is sent as the output of GetHashString; ErrorMessage is only
                // inspected when Register returns false.
                if (Ds.Register(SmuleID, EmailAddress, Ds.GetHashString(Password), DeviceID, DeviceIdiom, DeviceManufacturer, DeviceModel, DevicePlatform, DeviceVersion, out ErrorMessage))
                {
                    // The popup is removed first; culture, settings and the root page are changed
                    // afterwards.
                    await PopupNavigation.Instance.PopAsync(true);

                    try
                    {
                        // An unknown culture name throws here, is swallowed, and the current
                        // culture stays in effect.
                        var Ci = new CultureInfo(Language);
                        AppResources.Culture = Ci;
                        CrossMultilingual.Current.CurrentCultureInfo = Ci;
                        Thread.CurrentThread.CurrentCulture = Ci;
                        Thread.CurrentThread.CurrentUICulture = Ci;
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    Settings.MainSmuleID = SmuleID;
                    Settings.SmuleID = SmuleID;
                    Settings.Email = EmailAddress;
                    Settings.Password = Password;
                    Settings.Language = Language;

                    // Preferences and the download counter are reset to fixed starting values for
                    // the newly registered account.
                    Settings.SettingsConvertSongToMp3 = true;
                    Settings.SettingsConvertVideoToMp3 = false;
                    Settings.SettingsEmbedLyricsInMp3 = false;
                    Settings.SettingsShowLyricsInPreviewPage = false;
                    Settings.SettingsShowPreviewPage = false;
                    Settings.CountDownload = 0;
                    Settings.IsRated = false;

                    // Assigning MainPage makes it the new root.
                    Application.Current.MainPage = new MainPage();
                }
                else
                {
                    // Only the "EMAIL_ALREADY_REGISTERED" result gets its own message; any other
                    // failure text shows the generic error.
                    if (ErrorMessage == "EMAIL_ALREADY_REGISTERED")
                    {
                        await DisplayAlert(AppResources.Error, AppResources.EmailAlreadyRegistered, AppResources.OK);
                    }
                    else
                    {
                        await DisplayAlert(AppResources.Error, AppResources.ErrorOccurs, AppResources.OK);
                    }
                }
            }
            else
            {
                await DisplayAlert(AppResources.Error, AppResources.InvalidRegistrationCode, AppResources.OK);
            }
        }

        private async void btnCloseRegistration_OnClicked(object sender, EventArgs e)
        {
            // Closing just pops the popup and leaves Settings.RegisterData untouched.
            await PopupNavigation.Instance.PopAsync(true);
        }
    }
}
