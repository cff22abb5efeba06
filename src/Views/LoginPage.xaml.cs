/*
 * Runs the sign-in screen. The constructor fills the view model with a fixed list of languages,
 * preselects the one saved in settings and binds the page to it. Changing the picker switches the
 * culture and relabels the buttons; the guest, email and register buttons replace the app's main
 * page. The Google and Facebook buttons build an OAuth2 authenticator, publish it through
 * AuthenticationState and hand it to a presenter. OnAuthCompleted then fetches the user's email,
 * saves the returned account under the app name and signs in through the view model with the
 * picked language, using the account and store fields shared with the button handlers.
 */
using Newtonsoft.Json;
using OAuthNativeFlow;
using Plugin.Multilingual;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xamarin.Auth;
using Xamarin.Auth.Presenters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Holds the account found in the store when a social login starts. The Google completion
        /// path deletes it before saving the new one, and both completion paths overwrite it with
        /// the returned account.
        /// </summary>
        Account account;
        /// <summary>
        /// Created in the constructor. The login and completion handlers query and write it, so
        /// they depend on that having run.
        /// </summary>
        [Obsolete] AccountStore store;
        /// <summary>
        /// Used only by the website button; the guest handler creates its own instance.
        /// </summary>
        DataStore dataStore = new DataStore();
        ViewModels.LoginPageViewModel viewModel;
        public System.Collections.ObjectModel.ObservableCollection<Models.Language> Languages { get; }

        [Obsolete]
        public LoginPage()
        {
            InitializeComponent();

            store = AccountStore.Create();

            viewModel = new ViewModels.LoginPageViewModel();

            // Each ShortName is passed to CultureInfo and stored in settings, so it must be a
            // culture name the platform accepts. The picker's SelectedIndex indexes straight into
            // this list in every handler.
            viewModel.Languages = new System.Collections.ObjectModel.ObservableCollection<Models.Language>
             {
                new Models.Language{DisplayName = "English", ShortName = "en"},

                new Models.Language(){ DisplayName = "中文 - Chinese(simplified)", ShortName = "zh-Hans" },
                new Models.Language(){ DisplayName = "中文 - Chinese(traditional)", ShortName = "zh-Hant" },

                new Models.Language(){ DisplayName = "हिन्दी - Hindī", ShortName = "hi" },
                new Models.Language(){ DisplayName = "Español/castellano - Spanish", ShortName = "es" },
                new Models.Language(){ DisplayName = "Français - French", ShortName = "fr" },

                new Models.Language(){ DisplayName = "Русский язык (Russkij jazyk) - Russian", ShortName = "ru" },
                new Models.Language(){ DisplayName = "Português - Portuguese", ShortName = "pt" },
                new Models.Language(){ DisplayName = "Deutsch - German", ShortName = "de" },

                new Models.Language(){ DisplayName = "Bahasa Indonesia - Indonesian", ShortName = "id" },
                new Models.Language(){ DisplayName = "Bahasa Melayu - Malay", ShortName = "ms" },

                new Models.Language(){ DisplayName = "日本語 (nihongo) - Japanese", ShortName = "ja" },
                new Models.Language(){ DisplayName = "한국어 [韓國語] (han-guk-eo) - Korean", ShortName = "ko" },

                new Models.Language(){ DisplayName = "ภาษาไทย (paasaa-tai) - Thai", ShortName = "th" },
                new Models.Language(){ DisplayName = "தமிழ் - Tamiḻ", ShortName = "ta" }
            };

            // Finds the position of the saved language code. For example, a saved "es" stops the
            // loop at index 4. If no entry matches, the loop ends with the index equal to the
            // count, 15.
            int selectedIndex = 0;
            if (!String.IsNullOrEmpty(EvraLor.Helpers.Settings.Language))
            {
                foreach (var item in viewModel.Languages)
                {
                    if (item.ShortName == EvraLor.Helpers.Settings.Language) break;
                    selectedIndex++;
                }
            }
            // With no saved language the index stays 0, so English is preselected.
            viewModel.LanguageSelectedIndex = selectedIndex;

            BindingContext = viewModel;
        }

        /// <summary>
        /// Applies the chosen culture to the generated resources, the multilingual plugin and the
        /// current thread, then re-reads each button text, because text already on screen does not
        /// change by itself. Nothing is written to settings here.
        /// </summary>
        void PickerLanguages_SelectedIndexChanged(object sender, EventArgs e)
        {
            var selectedLang = viewModel.Languages[PickerLanguages.SelectedIndex];
            try
            {
                // CultureInfo throws for a name it does not know. The catch then leaves the
                // culture and the button texts as they were.
                System.Globalization.CultureInfo info = new System.Globalization.CultureInfo(selectedLang.ShortName);
                EvraLor.Resources.AppResources.Culture = info;
                CrossMultilingual.Current.CurrentCultureInfo = info;

                System.Threading.Thread.CurrentThread.CurrentCulture = info;
                System.Threading.Thread.CurrentThread.CurrentUICulture = info;

                btnSignInAsGuest.Text = EvraLor.Resources.AppResources.Trial;

                btnSignInWithGoogle.Text = EvraLor.Resources.AppResources.SignInWithGoogle;
                btnSignInWithFacebook.Text = EvraLor.Resources.AppResources.SignInWithFacebook;
                btnSignInWithEmailAndPassword.Text = EvraLor.Resources.AppResources.SignInWithEmailAndPassword;
                btnRegister.Text = EvraLor.Resources.AppResources.Register;
            }
            catch (Exception ex)
            {

            }
        }

        void btnRegister_Clicked(object sender, EventArgs e)
        {
            // Replaces the whole main page instead of pushing one, so there is no back navigation
            // to this page.
            Application.Current.MainPage = new RegisterPage();
        }

        void btnLoginGuest_Clicked(object sender, EventArgs e)
        {
            // The code is read here so the culture can be applied before MainPage is constructed,
            // and that page is then created under the chosen culture.
            var selectedLang = viewModel.Languages[PickerLanguages.SelectedIndex].ShortName;

            DataStore dataStore = new DataStore();
            dataStore.LoginGuest();

            try
            {
                System.Globalization.CultureInfo info = new System.Globalization.CultureInfo(selectedLang);

                EvraLor.Resources.AppResources.Culture = info;
                CrossMultilingual.Current.CurrentCultureInfo = info;

                System.Threading.Thread.CurrentThread.CurrentCulture = info;
                System.Threading.Thread.CurrentThread.CurrentUICulture = info;
            }
            catch (Exception ex)
            {

            }

            Application.Current.MainPage = new MainPage();
        }

        void btnLoginEmail_Clicked(object sender, EventArgs e)
        {
            // Persists the choice before leaving; the constructor reads this setting back to
            // preselect the picker next time.
            EvraLor.Helpers.Settings.Language = viewModel.Languages[PickerLanguages.SelectedIndex].ShortName;

            Application.Current.MainPage = new LoginEmailPage();
        }

        [Obsolete]
        void btnLoginGoogle_Clicked(object sender, EventArgs e)
        {
            // Only iOS and Android assign these values.
            string clientId = null;
            string redirectUri = null;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    clientId = OAuthNativeFlow.Constants.GoogleiOSClientId;
                    redirectUri = OAuthNativeFlow.Constants.GoogleiOSRedirectUrl;
                    break;

                case Device.Android:
                    clientId = OAuthNativeFlow.Constants.GoogleAndroidClientId;
                    redirectUri = OAuthNativeFlow.Constants.GoogleAndroidRedirectUrl;
                    break;
            }

            // Remembers any account already stored under the app name, so the Google completion
            // path can delete it before saving the new one.
            account = store.FindAccountsForService(OAuthNativeFlow.Constants.AppName).FirstOrDefault();

            // Uses no client secret, and with native UI the presenter shows the system browser
            // rather than an embedded web view. The access token is exchanged at the token URL
            // after the redirect.
            var authenticator = new OAuth2Authenticator(
                    clientId: clientId,
                    clientSecret: null,
                    scope: OAuthNativeFlow.Constants.GoogleScope,
                    authorizeUrl: new Uri(OAuthNativeFlow.Constants.GoogleAuthorizeUrl),
                    redirectUrl: new Uri(redirectUri),
                    accessTokenUrl: new Uri(OAuthNativeFlow.Constants.GoogleAccessTokenUrl),
                    getUsernameAsync: null,
                    isUsingNativeUI: true);

            // Both handlers are detached in whichever of OnAuthCompleted or OnAuthError runs, so
            // the page stops receiving events from this authenticator.
            authenticator.Completed += OnAuthCompleted;
            authenticator.Error += OnAuthError;

            // Published through AuthenticationState's static slot, so the authenticator stays
            // reachable after this method returns.
            AuthenticationState.Authenticator = authenticator;

            var presenter = new OAuthLoginPresenter();
            presenter.Login(authenticator);
        }

        [Obsolete]
        void btnLoginFacebook_Clicked(object sender, EventArgs e)
        {
            string clientId = null;
            string redirectUri = null;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    clientId = OAuthNativeFlow.Constants.FacebookiOSClientId;
                    redirectUri = OAuthNativeFlow.Constants.FacebookiOSRedirectUrl;
                    break;

                case Device.Android:
                    clientId = OAuthNativeFlow.Constants.FacebookAndroidClientId;
                    redirectUri = OAuthNativeFlow.Constants.FacebookAndroidRedirectUrl;
                    break;
            }

            //Login
            account = store.FindAccountsForService(OAuthNativeFlow.Constants.AppName).FirstOrDefault();

            // This constructor form takes no token URL. The access token comes back directly with
            // the redirect, and OnAuthCompleted reads it from the account's access_token property.
            var authenticator = new OAuth2Authenticator(
                clientId: clientId,
                scope: OAuthNativeFlow.Constants.FacebookScope,
                authorizeUrl: new Uri(OAuthNativeFlow.Constants.FacebookAuthorizeUrl),
                redirectUrl: new Uri(OAuthNativeFlow.Constants.FacebookAccessTokenUrl),
                getUsernameAsync: null);

            authenticator.Completed += OnAuthCompleted;
            authenticator.Error += OnAuthError;

            AuthenticationState.Authenticator = authenticator;

            var presenter = new OAuthLoginPresenter();
            presenter.Login(authenticator);
        }

        [Obsolete]
        async void OnAuthCompleted(object sender, AuthenticatorCompletedEventArgs e)
        {
            // The sender is cast back so the handlers can be detached; its authorize URL is also
            // used below to tell the providers apart.
            var authenticator = sender as OAuth2Authenticator;
            if (authenticator != null)
            {
                authenticator.Completed -= OnAuthCompleted;
                authenticator.Error -= OnAuthError;
            }

            if (e.IsAuthenticated)
            {
                // The provider is recognised by the authorize URL's host. Facebook's host goes
                // through the Graph API, and any other host is handled as Google.
                if (authenticator.AuthorizeUrl.Host == "www.facebook.com")
                {
                    var client = new HttpClient();
                    // Requests only the email field from the Graph API, authenticated by the token
                    // from the redirect; the JSON is mapped onto FacebookEmail.
                    var responseString = await client.GetStringAsync($"https://graph.facebook.com/me?fields=email&access_token=" + e.Account.Properties["access_token"]);

                    var fbEmail = JsonConvert.DeserializeObject<FacebookEmail>(responseString);


                    // Save Account to Store
                    await store.SaveAsync(account = e.Account, OAuthNativeFlow.Constants.AppName);

                    // The picker's current index, not the saved setting, chooses the language
                    // passed to SignIn.
                    var language = viewModel.Languages[PickerLanguages.SelectedIndex].ShortName;
                    viewModel.SignIn(language, fbEmail.Email);
                }
                else
                {
                    OAuthNativeFlow.User user = null;

                    // Sends a GET to the user-info endpoint, signed with the new account's token.
                    // The body is parsed into User, whose Email is passed to SignIn.
                    var request = new OAuth2Request("GET", new Uri(OAuthNativeFlow.Constants.GoogleUserInfoUrl), null, e.Account);
                    var response = await request.GetResponseAsync();
                    if (response != null)
                    {
                        string userJson = await response.GetResponseTextAsync();
                        user = JsonConvert.DeserializeObject<OAuthNativeFlow.User>(userJson);
                    }

                    // Removes the account found when the button was pressed, so the new one
                    // replaces it under the app name.
                    if (account != null)
                    {
                        store.Delete(account, OAuthNativeFlow.Constants.AppName);
                    }

                    // Save Account to Store
                    await store.SaveAsync(account = e.Account, OAuthNativeFlow.Constants.AppName);

                    var language = viewModel.Languages[PickerLanguages.SelectedIndex].ShortName;
                    viewModel.SignIn(language, user.Email);
                }
            }
        }

        [Obsolete]
        void OnAuthError(object sender, AuthenticatorErrorEventArgs e)
        {
            // On error only the handlers are detached; no message is shown and the page stays as
            // it is.
            var authenticator = sender as OAuth2Authenticator;
            if (authenticator != null)
            {
                authenticator.Completed -= OnAuthCompleted;
                authenticator.Error -= OnAuthError;
            }
        }

        /// <summary>
        /// Hands opening the external site to the page's DataStore field.
        /// </summary>
        async void btnWebsite_Clicked(object sender, EventArgs e)
        {
            await dataStore.OpenBrowser(new Uri("https://www.evralor.com"));
        }
    }
}
