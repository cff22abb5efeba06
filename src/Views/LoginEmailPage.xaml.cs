/*
 * Runs an email-and-password sign-in screen. It checks both entries, hashes the password and asks
 * DataStore to log in; on success it applies the saved language culture and replaces the app's
 * main page. When the login result is "INVALID_EMAIL", it pre-registers the address and opens a
 * registration-code popup, handing the details over through Settings.RegisterData. A separate
 * handler starts a password reset the same way, using Settings.ResetPasswordData. The save handler
 * shows a loading popup first, and both of its final branches pop it.
 */
using EvraLor.Helpers;
using EvraLor.Models;
using EvraLor.Resources;
using EvraLor.ViewModels;
using Plugin.Multilingual;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Mail;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginEmailPage : ContentPage
    {
        #region Fields

        /// <summary>
        /// Shared by the login, pre-registration and browser calls; the reset handler creates its
        /// own DataStore.
        /// </summary>
        private readonly DataStore dataStore = new DataStore();
        private SetupViewModel viewModel;

        #endregion

        #region Constructors

        public LoginEmailPage()
        {
            InitializeComponent();

            this.viewModel = new SetupViewModel();
            // The page binds to SetupViewModel, so XAML bindings resolve against it rather than
            // the page.
            BindingContext = this.viewModel;
        }

        #endregion

        #region Properties

        public ObservableCollection<Language> Languages { get; }

        #endregion

        #region Event Handlers

        private void btnRegister_Clicked(object sender, EventArgs e)
        {
            // Setting MainPage replaces the whole navigation root, so there is no back stack to
            // return to this page.
            Application.Current.MainPage = new RegisterPage();
        }

        private void btnBackToMainPage_Clicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new LoginPage();
        }

        private async void btnSaveSetup_Clicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PushAsync(new Views.LoadingPopupPage(), true);
            
            // Trimming happens before the empty check, so an entry of only spaces counts as
            // missing.
            string EmailAddress = txtEmail.Text.Trim();
            string Password = txtPassword.Text.Trim();
            string Language = Settings.Language;
            string SmuleID = Settings.SmuleID;
            string result = string.Empty;

            bool isValid = true;

            if (string.IsNullOrEmpty(EmailAddress))
            {
                isValid = false;
                await DisplayAlert(AppResources.RequiredField, AppResources.EmailAddress, AppResources.OK);
                txtEmail.Focus();
            }
            else if (!string.IsNullOrEmpty(EmailAddress))
            {
                try
                {
                    // The MailAddress object is never used; building it serves only as a format
                    // check, and a FormatException marks the address invalid.
                    MailAddress m = new MailAddress(EmailAddress);

                }
                catch (FormatException)
                {
                    isValid = false;
                    await DisplayAlert(AppResources.Error, AppResources.InvalidEmailAddress, AppResources.OK);
                    txtEmail.Focus();
                }
            }

            // Password checks run only after the email passed, so the user sees at most one
            // validation alert per attempt.
            if (isValid)
            {
                if (string.IsNullOrEmpty(Password))
                {
                    isValid = false;
                    await DisplayAlert(AppResources.RequiredField, AppResources.Password, AppResources.OK);
                    txtPassword.Focus();
                }
                else if (!string.IsNullOrEmpty(Password) && Password.Length <= 5)
                {
                    isValid = false;
                    await DisplayAlert(AppResources.Error, string.Format(AppResources.PasswordMinLength, "6"), AppResources.OK);
                    txtPassword.Focus();

                }
            }

            if (isValid)
            {
                // Login receives only the hash; on failure it fills result with a code that the
                // else branch below switches on.
                string HashPassword = dataStore.GetHashString(Password);
                if (dataStore.Login(EmailAddress, HashPassword, out result) == true)
                {
                    try
                    {
                        Settings.Language = Language;
                        try
                        {
                            // An unrecognised culture name makes CultureInfo throw, and the empty
                            // catch lets login continue in the current culture. On success,
                            // resources, the multilingual plugin and the thread all switch so
                            // later pages render in that language.
                            CultureInfo newCulture = new CultureInfo(Language);
                            AppResources.Culture = newCulture;
                            CrossMultilingual.Current.CurrentCultureInfo = newCulture;
                            Thread.CurrentThread.CurrentCulture = newCulture;
                            Thread.CurrentThread.CurrentUICulture = newCulture;
                        }
                        catch (Exception)
                        {
                        }

                        Application.Current.MainPage = new MainPage();
                        
                        // Clearing isValid sends the final block down the plain pop path, so a
                        // successful login never opens the registration-code popup.
                        isValid = false;
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                    }
                }
                else
                {
                    // An unknown address is treated as a new user: if PreRegister succeeds,
                    // isValid stays true and the final block opens the code view.
                    if (result == "INVALID_EMAIL")
                    {
                        if (dataStore.PreRegister(EmailAddress, out result) == true)
                        {
                            isValid = true;
                        }
                        else if (result == "ERROR_SENDING_EMAIL")
                        {
                            isValid = false;
                            await DisplayAlert(AppResources.Error, AppResources.InvalidEmailAddress, AppResources.OK);
                        }
                        else
                        {
                            isValid = false;
                            await DisplayAlert(AppResources.Error, AppResources.ErrorOccurs, AppResources.OK);
                        }
                    }
                    else if (result == "INVALID_PASSWORD")
                    {
                        isValid = false;
                        await DisplayAlert(AppResources.Error, AppResources.InvalidPassword, AppResources.OK);
                    }
                    else
                    {
                        isValid = false;
                        await DisplayAlert(AppResources.Error, AppResources.InvalidEmailOrPassword, AppResources.OK);
                    }

                }
            }

            if (isValid)
            {
                // Four pipe-separated fields in the order SmuleID, email, password, language; the
                // password here is the trimmed text, not its hash, and any reader must split in
                // this order.
                Settings.RegisterData = string.Format("{0}|{1}|{2}|{3}", SmuleID, EmailAddress, Password, Settings.Language);
                // The loading popup is popped first so the registration-code view becomes the top
                // popup.
                await PopupNavigation.Instance.PopAsync(true);
                await PopupNavigation.Instance.PushAsync(new Views.RegistrationCodeView(), true);
            }
            else
            {
                await PopupNavigation.Instance.PopAsync(true);
            }

        }

        /// <summary>
        /// Repeats the save handler's email checks, then asks a fresh DataStore to begin a reset;
        /// no loading popup is shown.
        /// </summary>
        private void btnResetPassword_Clicked(object sender, EventArgs e)
        {
            string EmailAddress = txtEmail.Text.Trim();

            bool isValid = true;

            if (string.IsNullOrEmpty(EmailAddress))
            {
                isValid = false;
                DisplayAlert(AppResources.RequiredField, AppResources.EmailAddress, AppResources.OK);
                txtEmail.Focus();
            }
            else if (!string.IsNullOrEmpty(EmailAddress))
            {
                try
                {
                    MailAddress m = new MailAddress(EmailAddress);

                }
                catch (FormatException)
                {
                    isValid = false;
                    DisplayAlert(AppResources.Error, AppResources.InvalidEmailAddress, AppResources.OK);
                    txtEmail.Focus();
                }
            }

            if (isValid)
            {
                DataStore resetDataStore = new DataStore();
                string result = string.Empty;
                if (resetDataStore.PreResetPassword(EmailAddress, out result) == true)
                {
                    // Two pipe-separated fields, email then language, are left in Settings for the
                    // reset popup to read.
                    Settings.ResetPasswordData = string.Format("{0}|{1}", EmailAddress, Settings.Language);
                    PopupNavigation.Instance.PushAsync(new Views.ResetPasswordView(), true);
                }
                else
                {
                    // Result codes map to alerts: a sending failure reads as an invalid address,
                    // an unregistered email gets its own message, and anything else gets the
                    // generic error.
                    if (result == "ERROR_SENDING_EMAIL")
                    {
                        DisplayAlert(AppResources.Error, AppResources.InvalidEmailAddress, AppResources.OK);
                    }
                    else if (result == "EMAIL_NOT_REGISTERED")
                    {
                        DisplayAlert(AppResources.Error, AppResources.EmailIsNotRegistered, AppResources.OK);
                    }
                    else
                    {
                        DisplayAlert(AppResources.Error, AppResources.ErrorOccurs, AppResources.OK);
                    }
                }
            }


        }

        private async void btnWebsite_Clicked(object sender, EventArgs e)
        {
            // Opening the site goes through DataStore.OpenBrowser, awaited so the handler finishes
            // only after that call completes.
            await dataStore.OpenBrowser(new Uri("https://www.karaoke-app.example"));
        }

        #endregion
    }
}
