/*
 * Runs the sign-up form. It fills a SetupViewModel with fifteen languages, preselects the stored
 * one and relabels the page when another is picked. On submit it checks the email, the password
 * and the user name in turn, confirms the user name by fetching its public profile page, and asks
 * DataStore.PreRegister to begin registration by email. Each failure shows one alert and stops
 * there. Only when every step passes are the four values stored in Settings.RegisterData and the
 * code-entry popup opened.
 */
using System;
using Xamarin.Forms;

namespace EvraLor.Views {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class RegisterPage : global::Xamarin.Forms.ContentPage {
        
        /// <summary>
        /// The view model is both the BindingContext and the source of Languages, which the
        /// picker's SelectedIndex is used to index.
        /// </summary>
        private global::EvraLor.ViewModels.SetupViewModel viewModel;

        public System.Collections.ObjectModel.ObservableCollection<EvraLor.Models.Language> Languages { get; }

        public RegisterPage() {
            this.InitializeComponent();
            
            viewModel = new EvraLor.ViewModels.SetupViewModel();

            // The order of this list fixes the picker indexes that the search below and both
            // handlers rely on. English comes first, so index 0 is the fallback.
            viewModel.Languages = new System.Collections.ObjectModel.ObservableCollection<EvraLor.Models.Language>
            {
                new EvraLor.Models.Language
                {
                    DisplayName = "English",
                    ShortName = "en"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "中文 - Chinese(simplified)",
                    ShortName = "zh-Hans"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "中文 - Chinese(traditional)",
                    ShortName = "zh-Hant"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "हिन्दी - Hindī",
                    ShortName = "hi"
                },                
                new EvraLor.Models.Language
                {
                    DisplayName = "Español/castellano - Spanish",
                    ShortName = "es"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "Français - French",
                    ShortName = "fr"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "Русский язык (Russkij jazyk) - Russian",
                    ShortName = "ru"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "Português - Portuguese",
                    ShortName = "pt"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "Deutsch - German",
                    ShortName = "de"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "Bahasa Indonesia - Indonesian",
                    ShortName = "id"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "Bahasa Melayu - Malay",
                    ShortName = "ms"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "日本語 (nihongo) - Japanese",
                    ShortName = "ja"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "한국어 [韓國語] (han-guk-eo) - Korean",
                    ShortName = "ko"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "ภาษาไทย (paasaa-tai) - Thai",
                    ShortName = "th"
                },
                new EvraLor.Models.Language
                {
                    DisplayName = "தமிழ் - Tamiḻ",
                    ShortName = "ta"
                }
            };

            // Counts entries until the stored code matches. For "fr" the loop passes five entries
            // and stops at 5. A code that is not in the list runs to the end and leaves 15, one
            // past the last index.
            int _selectedIndex = 0;
            // With no stored language the index stays at 0, which is English.
            if (!string.IsNullOrEmpty(EvraLor.Helpers.Settings.Language))
            {
                foreach (EvraLor.Models.Language lang in viewModel.Languages)
                {
                    if (lang.ShortName == EvraLor.Helpers.Settings.Language)
                        break;

                    _selectedIndex += 1;
                }                
            }

            viewModel.LanguageSelectedIndex = _selectedIndex;
            BindingContext = viewModel;
        }

        private void PickerLanguages_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The lookup happens before the try, so an index outside Languages throws from the
            // handler instead of being caught below.
            EvraLor.Models.Language lang = viewModel.Languages[PickerLanguages.SelectedIndex];
            try
            {
                // The culture is set in four places, so that the multilingual plugin, the
                // AppResources lookups below and formatting on this thread all use the new
                // language.
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(lang.ShortName);
                Plugin.Multilingual.CrossMultilingual.Current.CurrentCultureInfo = ci;
                EvraLor.Resources.AppResources.Culture = ci; // set the RESX for resource localization
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                System.Threading.Thread.CurrentThread.CurrentUICulture = ci;

                // Update localization
                lblTitle.Text = EvraLor.Resources.AppResources.Register;
                // Controls already on screen keep their old text until it is set again, so each
                // localized text is refreshed by hand.
                txtSmuleID.Placeholder = EvraLor.Resources.AppResources.SmuleUsername;
                txtEmail.Placeholder = EvraLor.Resources.AppResources.EmailAddress;
                lblAccount.Text = EvraLor.Resources.AppResources.Account;
                txtPassword.Placeholder = EvraLor.Resources.AppResources.Password;
                btnSaveSetup.Text = EvraLor.Resources.AppResources.Register;                
                lblLogin.Text = EvraLor.Resources.AppResources.AlreadyRegisteredLoginHere;
            }
            catch (Exception ex)
            {
                // empty
            }
        }

        private void btnLogin_Clicked(object sender, EventArgs e)
        {
            // Replacing MainPage swaps out the whole page, so going back does not return to this
            // form.
            Application.Current.MainPage = new LoginPage();
        }

        private async void btnSaveSetup_Clicked(object sender, EventArgs e)
        {
            // The button is disabled and the loading popup shown first, which keeps a second tap
            // from starting another check. Both are undone together further down.
            btnSaveSetup.IsEnabled = false;
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new EvraLor.Views.LoadingPopupPage(), true);

            var SmuleID = txtSmuleID.Text.Trim();
            var EmailAddress = txtEmail.Text.Trim();
            var Password = txtPassword.Text.Trim();
            var isValid = true;
            // The checks stop at the first failure, in this order: email present, email format,
            // password present, password length, then user name. So each tap shows at most one of
            // these alerts.
            if (String.IsNullOrEmpty(EmailAddress))
            {
                isValid = false;
                await DisplayAlert(EvraLor.Resources.AppResources.RequiredField, EvraLor.Resources.AppResources.EmailAddress, EvraLor.Resources.AppResources.OK);
                txtEmail.Focus();
            }
            else if (!String.IsNullOrEmpty(EmailAddress))
            {
                try
                {
                    // The MailAddress object is made only as a format check. It throws
                    // FormatException for text it cannot parse, such as a string with no @.
                    var emailAddress = new System.Net.Mail.MailAddress(EmailAddress);
                }
                catch (FormatException ex)
                {
                    isValid = false;
                    await DisplayAlert(EvraLor.Resources.AppResources.Error, EvraLor.Resources.AppResources.InvalidEmailAddress, EvraLor.Resources.AppResources.OK);
                    txtEmail.Focus();
                }
            }
            if (isValid)
            {
                if (String.IsNullOrEmpty(Password))
                {
                    isValid = false;
                    await DisplayAlert(EvraLor.Resources.AppResources.RequiredField, EvraLor.Resources.AppResources.Password, EvraLor.Resources.AppResources.OK);
                    txtPassword.Focus();
                }
                else if (!String.IsNullOrEmpty(Password) && Password.Length <= 5)
                {
                    isValid = false;
                    await DisplayAlert(EvraLor.Resources.AppResources.Error, String.Format(EvraLor.Resources.AppResources.PasswordMinLength, "6"), EvraLor.Resources.AppResources.OK);
                    txtPassword.Focus();
                }
                else if (String.IsNullOrEmpty(SmuleID))
                {
                    isValid = false;
                    await DisplayAlert(EvraLor.Resources.AppResources.RequiredField, EvraLor.Resources.AppResources.PleaseEnterValidSmuleUsername, EvraLor.Resources.AppResources.OK);
                    txtSmuleID.Focus();
                }
            }
            if (isValid)
            {
                // An empty reply, or a page that contains the page-error marker, counts as an
                // unknown user name.
                var smuleUrl = $"https://www.smule.com/{SmuleID}";
                // The fetch runs on a pool thread and .Result waits for it, so this handler does
                // not go on until the reply is in. A failed fetch surfaces here as an
                // AggregateException.
                var response = System.Threading.Tasks.Task.Run<String>(() =>
                {
                    return Smule.Helper.GetWebAsync(smuleUrl);
                }).Result;

                if (String.IsNullOrEmpty(response) || response.Contains("page-error"))
                {
                    isValid = false;
                    await DisplayAlert(EvraLor.Resources.AppResources.Error, EvraLor.Resources.AppResources.PleaseEnterValidSmuleUsername, EvraLor.Resources.AppResources.OK);
                }
                else
                {
                    var dataStore = new DataStore();
                    var resultRegister = String.Empty;
                    // PreRegister reports success through its return value and, on failure, a code
                    // in resultRegister. The two known codes get their own messages, and any other
                    // code gets the generic error.
                    if (dataStore.PreRegister(EmailAddress, out resultRegister))
                    {
                        isValid = true;
                    }
                    else
                    {
                        if (resultRegister == "ERROR_SENDING_EMAIL")
                        {
                            isValid = false;
                            await DisplayAlert(EvraLor.Resources.AppResources.Error, EvraLor.Resources.AppResources.InvalidEmailAddress, EvraLor.Resources.AppResources.OK);
                        }
                        else if (resultRegister == "EMAIL_ALREADY_REGISTERED")
                        {
                            isValid = false;
                            await DisplayAlert(EvraLor.Resources.AppResources.Error, EvraLor.Resources.AppResources.EmailAlreadyRegistered, EvraLor.Resources.AppResources.OK);
                        }
                        else
                        {
                            isValid = false;
                            await DisplayAlert(EvraLor.Resources.AppResources.Error, EvraLor.Resources.AppResources.ErrorOccurs, EvraLor.Resources.AppResources.OK);
                        }
                    }
                }
            }
            // The button and the loading popup are restored whether the checks passed or not,
            // before any popup for the next step is opened.
            btnSaveSetup.IsEnabled = true;            
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
            if (isValid)
            {
                // Joins the user name, email, password and language code with '|', so user name jo
                // with French gives "jo|<email>|<password>|fr". Nothing is escaped, so a value
                // that contains '|' adds a field when the string is split.
                EvraLor.Helpers.Settings.RegisterData = $"{SmuleID}|{EmailAddress}|{Password}|{viewModel.Languages[PickerLanguages.SelectedIndex].ShortName}";
                // The registration-code popup opens over this page, which stays underneath it.
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new EvraLor.Views.RegistrationCodeView(), true);
            }
        }
    }
}
