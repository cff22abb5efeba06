using EvraLor.Helpers;
using EvraLor.Models;
using EvraLor.Resources;
using EvraLor.Views;
using Plugin.DeviceInfo;
using Plugin.Multilingual;
using PropertyChanged;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using Xamarin.Forms;

namespace EvraLor.ViewModels
{
    public class LoginPageViewModel : INotifyPropertyChanged
    {
        private bool isLoggedIn;
        private ObservableCollection<Language> languages;
        private int languageSelectedIndex;
        private string language;
        private string smuleID;
        private string applicationVersion;
        private string copyRightYear;

        public bool IsLoggedIn { get => isLoggedIn; set => isLoggedIn = value; }
        public ObservableCollection<Language> Languages { get => languages; set => languages = value; }
        public int LanguageSelectedIndex { get => languageSelectedIndex; set => languageSelectedIndex = value; }
        public string Language { get => language; set => language = value; }
        public string SmuleID { get => smuleID; set => smuleID = value; }
        public string ApplicationVersion { get => applicationVersion; set => applicationVersion = value; }
        public string CopyRightYear { get => copyRightYear; set => copyRightYear = value; }

        public event PropertyChangedEventHandler PropertyChanged;

        public LoginPageViewModel()
        {
            IsLoggedIn = false;
            ApplicationVersion = "Version " + App.ApplicationVersion;
            CopyRightYear = "(c) 2018-" + DateTime.Now.Year.ToString() + " ";
        }

        /// <summary>
        /// Being async void, callers cannot await this or catch its exceptions. email must be
        /// non-null because it is trimmed.
        /// </summary>
        public async void SignIn(string language, string email)
        {
            await PopupNavigation.Instance.PushAsync(new LoadingPopupPage(), true);

            DataStore dataStore = new DataStore();

            // strUserName stays empty and is passed as-is to Register.
            string strlanguage = language;
            string strUserName = string.Empty;
            string strEmail = email.Trim();
            string result = string.Empty;

            // Login fills result as an out value, and that string chooses which branch runs below.
            if (dataStore.Login(strEmail, "PASSED", out result))
            {
                try
                {
                    // The culture is applied to resources, the multilingual plugin and the current
                    // thread. An unknown language name throws, and the empty catch lets sign-in go
                    // on in the current culture.
                    var cultureNew = new CultureInfo(strlanguage);
                    AppResources.Culture = cultureNew;
                    CrossMultilingual.Current.CurrentCultureInfo = cultureNew;
                    Thread.CurrentThread.CurrentCulture = cultureNew;
                    Thread.CurrentThread.CurrentUICulture = cultureNew;
                }
                catch (Exception) { }

                // MainPage is replaced while the loading popup is still shown; it is popped at the
                // end.
                Application.Current.MainPage = new MainPage();
            }
            else if (result == "INVALID_EMAIL")
            {
                string strId = string.Empty;
                string strIdiom = string.Empty;
                string strManufacturer = string.Empty;
                string strModel = string.Empty;
                string strPlatform = string.Empty;
                string strVersion = string.Empty;

                // If reading any device property fails, the remaining values stay empty strings
                // and registration still goes ahead.
                try
                {
                    strId = CrossDeviceInfo.Current.Id;
                    strIdiom = CrossDeviceInfo.Current.Idiom.ToString();
                    strManufacturer = CrossDeviceInfo.Current.Manufacturer;
                    strModel = CrossDeviceInfo.Current.Model;
                    strPlatform = CrossDeviceInfo.Current.Platform.ToString();
                    strVersion = CrossDeviceInfo.Current.Version;
                }
                catch { }

                if (dataStore.Register(strUserName,
                    strEmail,
                    "PASSED",
                    strId, strIdiom, strManufacturer, strModel, strPlatform, strVersion,
                    out result))
                {
                    // The language is saved to Settings only on this registration path, not after
                    // a plain login.
                    Settings.Language = strlanguage;

                    try
                    {
                        var cultureNew = new CultureInfo(strlanguage);
                        AppResources.Culture = cultureNew;
                        CrossMultilingual.Current.CurrentCultureInfo = cultureNew;
                        Thread.CurrentThread.CurrentCulture = cultureNew;
                        Thread.CurrentThread.CurrentUICulture = cultureNew;
                    }
                    catch (Exception) { }

                    Application.Current.MainPage = new MainPage();
                }
                else
                {
                    // Any registration failure shows the same generic error, whatever result
                    // Register returned.
                    await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.ErrorOccurs, AppResources.OK);
                }
            }
            else if (result == "INVALID_PASSWORD")
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.InvalidPassword, AppResources.OK);
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.InvalidEmailOrPassword, AppResources.OK);
            }

            // Closes the loading popup pushed at the start. Every branch above that completes
            // normally reaches this point.
            await PopupNavigation.Instance.PopAsync(true);
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }
    }
}
