/*
 * A popup page that finishes a password reset. It reads the email and language saved in
 * Settings.ResetPasswordData, checks the new password, and compares the entered code with
 * DataStore.GetHashEmail for that email. If they match and DataStore.ResetPassword succeeds, the
 * popup closes, the saved language is applied, the settings are rewritten for the account, and the
 * app restarts at MainPage. Otherwise an alert is shown and the popup stays open.
 */
using System;
using EvraLor.Helpers;
using EvraLor.Resources;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Multilingual;
using System.Globalization;
using System.Threading;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResetPasswordView
    {
        public ResetPasswordView()
        {
            InitializeComponent();

            txtResetPasswordCode.Focus();
        }

        #region EVENTS

        /// <summary>
        /// The verify button is enabled only while the code has non-whitespace text, so a code of "
        /// " disables it again.
        /// </summary>
        private void txtResetPasswordCode_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtResetPasswordCode.Text.Trim()))
            {
                btnVerifyResetPassword.IsEnabled = true;
            }
            else if (string.IsNullOrEmpty(txtResetPasswordCode.Text.Trim()))
            {
                btnVerifyResetPassword.IsEnabled = false;
            }
        }
        
        private async void btnVerifyResetPassword_OnClicked(object sender, EventArgs e)
        {
            bool isValid = true;
            // The saved data holds the email first and the language code second, separated by '|'.
            var resetPasswordData = Settings.ResetPasswordData.Split('|');
            var dataStore = new DataStore();

            string EmailAddress = resetPasswordData[0];
            string Password = txtNewPassword.Text.Trim();
            // The hash is computed before validation. Only the hash goes to ResetPassword, while
            // the trimmed plain text is kept for Settings.Password.
            string hashedPassword = dataStore.GetHashString(Password);
            string Language = resetPasswordData[1];
            string ResetPasswordCode = txtResetPasswordCode.Text.Trim();
            
            if (string.IsNullOrEmpty(Password))
            {
                isValid = false;
                await DisplayAlert(AppResources.RequiredField, AppResources.Password, AppResources.OK);
                txtNewPassword.Focus();
            }
            else
            {
                // Lengths of five or less are rejected, so the minimum is six. "abcde" fails and
                // "abcdef" passes, which matches the "6" shown in the message.
                if (!string.IsNullOrEmpty(Password) && Password.Length <= 5)
                {
                    isValid = false;
                    await DisplayAlert(AppResources.Error, string.Format(AppResources.PasswordMinLength, "6"), AppResources.OK);
                    txtNewPassword.Focus();
                }
            }

            if (isValid)
            {
                // The reset code is not fetched from a server. It must equal the hash of the
                // stored email, so a code checks against only that address.
                if (ResetPasswordCode == dataStore.GetHashEmail(EmailAddress))
                {
                    string ReturnValue = string.Empty;

                    // On failure, ReturnValue tells an unregistered email apart from other errors.
                    // On success it holds the account ID saved below.
                    if (dataStore.ResetPassword(EmailAddress, hashedPassword, out ReturnValue))
                    {
                        await PopupNavigation.Instance.PopAsync();

                        string MainSmuleID = ReturnValue;

                        try
                        {
                            // An unknown culture name throws here and is ignored. The reset then
                            // goes on with the current culture.
                            CultureInfo SelectedCulture = new CultureInfo(Language);

                            AppResources.Culture = SelectedCulture;
                            CrossMultilingual.Current.CurrentCultureInfo = SelectedCulture;
                            Thread.CurrentThread.CurrentCulture = SelectedCulture;
                            Thread.CurrentThread.CurrentUICulture = SelectedCulture;
                        }
                        catch (Exception)
                        {

                        }

                        // Existing settings are cleared before the new account values are written.
                        dataStore.ClearSettings();

                        Settings.MainSmuleID = MainSmuleID;
                        Settings.SmuleID = MainSmuleID;

                        Settings.Email = EmailAddress;
                        Settings.Password = Password;
                        Settings.Language = Language;

                        // Rating and trial flags are reset to false for every account except this
                        // one fixed trial address.
                        if (EmailAddress != "trial@downloader.example")
                        {
                            Settings.IsRated = false;
                            Settings.IsTrial = false;
                            Settings.IsTrialOver = false;
                        }

                        // Replacing MainPage restarts navigation, so the app reloads as the
                        // signed-in account.
                        Application.Current.MainPage = new MainPage();
                    }
                    else if (ReturnValue == "EMAIL_NOT_REGISTERED")
                    {
                        await DisplayAlert(AppResources.Error, AppResources.EmailIsNotRegistered, AppResources.OK);
                    }
                    else
                    {
                        await DisplayAlert(AppResources.Error, AppResources.ErrorOccurs, AppResources.OK);
                    }
                }
                else
                {
                    await DisplayAlert(AppResources.Error, AppResources.InvalidResetPasswordCode, AppResources.OK);
                }
            }
        }

        private async void btnCloseResetPassword_OnClicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }

        #endregion
    }
}
