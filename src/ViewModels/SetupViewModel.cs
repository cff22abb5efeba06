/*
 * Backs the settings screen. The constructor copies saved values from Helpers.Settings into
 * bindable properties, builds the language and download-folder lists, turns each saved short name
 * into a list index and applies trial limits. SaveSettings takes the user's input: it shows a
 * loading popup, checks that the ID is non-empty and, if changed, that its profile page exists,
 * applies a new language, stores the ID and download location, sends customer settings for
 * non-trial users and replaces the main page.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Globalization;
using System.Threading;
using System.Collections.ObjectModel;
using Rg.Plugins.Popup.Services;
using EvraLor.Models;
using EvraLor.Resources;
using EvraLor.Views;
using PropertyChanged;
using Plugin.Multilingual;

namespace EvraLor.ViewModels
{
    public class SetupViewModel : INotifyPropertyChanged
    {
        #region properties

        DataStore dataStore = new DataStore();

        public string Title { get; set; }
        public string MainSmuleID { get; set; }
        public string SmuleID { get; set; }
        public string Email { get; set; }
        public string ShareURL { get; set; }
        public ObservableCollection<Models.Language> Languages { get; set; }
        public int LanguageSelectedIndex { get; set; }
        public ObservableCollection<Models.DownloadLocation> DownloadFolder { get; set; }
        public int DownloadFolderSelectedIndex { get; set; }
        public bool SettingsShowPreviewPage { get; set; }
        public bool SettingsShowLyricsInPreviewPage { get; set; }
        public bool SettingsConvertSongToMp3 { get; set; }
        public bool SettingsConvertVideoToMp3 { get; set; }
        public bool SettingsEmbedLyricsInMp3 { get; set; }
        public bool SettingsConvertToMp3 { get; set; }
        public bool IsRegisterVisible { get; set; }
        public string Register { get; set; }
        public string ApplicationVersion { get; set; }
        public string CopyRightYear { get; set; }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public SetupViewModel()
        {
            MainSmuleID = Helpers.Settings.MainSmuleID;
            
            // Seeded from the stored main ID rather than Helpers.Settings.SmuleID.
            SmuleID = Helpers.Settings.MainSmuleID;
            ShareURL = Helpers.Settings.ShareURL;

            // Trial users get the localized register text; all others get an empty string.
            Register = Helpers.Settings.IsTrial ? Resources.AppResources.Register : string.Empty;
            Email = Helpers.Settings.Email;

            // List order fixes the index the loop below finds: en is 0, zh-Hans 1, fr 5.
            Languages = new ObservableCollection<Models.Language>();
            Languages.Add(new Models.Language { DisplayName = "English", ShortName = "en" });
            Languages.Add(new Models.Language { DisplayName = "中文 - Chinese(simplified)", ShortName = "zh-Hans" });
            Languages.Add(new Models.Language { DisplayName = "中文 - Chinese(traditional)", ShortName = "zh-Hant" });
            Languages.Add(new Models.Language { DisplayName = "हिन्दी - Hindī", ShortName = "hi" });
            Languages.Add(new Models.Language { DisplayName = "Español/castellano - Spanish", ShortName = "es" });
            Languages.Add(new Models.Language { DisplayName = "Français - French", ShortName = "fr" });
            Languages.Add(new Models.Language { DisplayName = "Русский язык (Russkij jazyk) - Russian", ShortName = "ru" });
            Languages.Add(new Models.Language { DisplayName = "Português - Portuguese", ShortName = "pt" });
            Languages.Add(new Models.Language { DisplayName = "Deutsch - German", ShortName = "de" });
            Languages.Add(new Models.Language { DisplayName = "Bahasa Indonesia - Indonesian", ShortName = "id" });
            Languages.Add(new Models.Language { DisplayName = "Bahasa Melayu - Malay", ShortName = "ms" });
            Languages.Add(new Models.Language { DisplayName = "日本語 (nihongo) - Japanese", ShortName = "ja" });
            Languages.Add(new Models.Language { DisplayName = "한국어 [韓國語] (han-guk-eo) - Korean", ShortName = "ko" });
            Languages.Add(new Models.Language { DisplayName = "ภาษาไทย (paasaa-tai) - Thai", ShortName = "th" });
            Languages.Add(new Models.Language { DisplayName = "தமிழ் - Tamiḻ", ShortName = "ta" });

            int index = 0;
            
            // Saved "fr" stops the loop at 5. An empty saved value leaves 0, English. A name not
            // in the list runs to the end and leaves 15, the list count.
            if (!string.IsNullOrEmpty(Helpers.Settings.Language))
            {
                foreach (Models.Language item in Languages)
                {
                    if (item.ShortName == Helpers.Settings.Language)
                    {
                        break;
                    }

                    index++;
                }
            }

            LanguageSelectedIndex = index;
            
            // Only Android at SDK 29 or above gets the second MusicMovies entry. Older Android and
            // other platforms offer just Download at index 0.
            if (App.gDevicePlatform == Xamarin.Essentials.DevicePlatform.Android)
            {
                if (App.gSdkVersion >= 29)
                {
                    DownloadFolder = new ObservableCollection<Models.DownloadLocation>();
                    DownloadFolder.Add(new Models.DownloadLocation { DisplayName = "Internal Storage - Download", ShortName = "Download" });
                    DownloadFolder.Add(new Models.DownloadLocation { DisplayName = "Internal Storage - Music/Movies ", ShortName = "MusicMovies" });

                }
                else
                {
                    DownloadFolder = new ObservableCollection<Models.DownloadLocation>();
                    DownloadFolder.Add(new Models.DownloadLocation { DisplayName = "Internal Storage - Download", ShortName = "Download" });
                }
            }
            else
            {
                DownloadFolder = new ObservableCollection<Models.DownloadLocation>();
                DownloadFolder.Add(new Models.DownloadLocation { DisplayName = "Internal Storage - Download", ShortName = "Download" });
            }


            // The same search reuses index. Saved "MusicMovies" gives 1 on the two-entry list. On
            // a one-entry list, any saved name but "Download" also leaves 1, one past the end.
            index = 0;
            
            if (!string.IsNullOrEmpty(Helpers.Settings.DownloadLocation))
            {
                foreach (Models.DownloadLocation item in DownloadFolder)
                {
                    if (item.ShortName == Helpers.Settings.DownloadLocation)
                    {
                        break;
                    }

                    index++;
                }
            }

            DownloadFolderSelectedIndex = index;
            
            SettingsConvertToMp3 = !Helpers.Settings.IsTrialOver;
            IsRegisterVisible = Helpers.Settings.IsTrialOver;

            // The stored conversion flags are cleared before the reads below, so the properties
            // load false. Placed after them, the old values would show.
            if (Helpers.Settings.IsTrialOver)
            {
                Helpers.Settings.SettingsConvertSongToMp3 = false;
                Helpers.Settings.SettingsConvertVideoToMp3 = false;
                Helpers.Settings.SettingsEmbedLyricsInMp3 = false;
            }

            SettingsShowPreviewPage = Helpers.Settings.SettingsShowPreviewPage;
            SettingsShowLyricsInPreviewPage = Helpers.Settings.SettingsShowLyricsInPreviewPage;
            SettingsConvertSongToMp3 = Helpers.Settings.SettingsConvertSongToMp3;
            SettingsConvertVideoToMp3 = Helpers.Settings.SettingsConvertVideoToMp3;
            SettingsEmbedLyricsInMp3 = Helpers.Settings.SettingsEmbedLyricsInMp3;

            ApplicationVersion = "Version " + App.ApplicationVersion;
            // The end year comes from the clock, so the range follows the current date.
            CopyRightYear = "(c) 2018-" + DateTime.Now.Year.ToString() + " ";
        }

        /// <summary>
        /// The method is async void, so callers can't await it or catch its exceptions. entry gets
        /// focus when the ID fails a check. The toggle flags aren't parameters: the customer update
        /// reads them from Helpers.Settings as they stand at call time.
        /// </summary>
        public async void SaveSettings(string SmuleID, string Language, Entry entry, string downloadLocation)
        {
            string ReturnValue;

            await PopupNavigation.Instance.PushAsync(new Views.LoadingPopupPage());

            bool isValid = true;
            // Captured before anything is written, so the comparisons below see the pre-save
            // values.
            string oldMainSmuleID = Helpers.Settings.MainSmuleID;
            string oldLanguage = Helpers.Settings.Language;
            
            // Check for Smule ID
            if (isValid)
            {
                if (string.IsNullOrEmpty(SmuleID))
                {
                    // isValid skips every later step, leaving only the popup close at the end.
                    isValid = false;

                    await Application.Current.MainPage.DisplayAlert(Resources.AppResources.InvalidUsername, Resources.AppResources.PleaseEnterValidSmuleUsername, Resources.AppResources.OK);

                    entry.Focus();
                }
            }

            // Check for Smule ID existed
            if (isValid)
            {
                // Only a changed ID is checked online; keeping the current one makes no request.
                if (SmuleID != Helpers.Settings.MainSmuleID)
                {
                    string urlAddress = string.Format("https://www.smule.com/{0}", SmuleID);

                    string result = await Task.Run(() => Smule.Helper.GetWebAsync(urlAddress));

                    // An empty response, or HTML containing "page-error", counts as no such user.
                    if (string.IsNullOrEmpty(result) || result.Contains("page-error"))
                    {
                        isValid = false;

                        await Application.Current.MainPage.DisplayAlert(Resources.AppResources.Error, Resources.AppResources.PleaseEnterValidSmuleUsername, Resources.AppResources.OK);

                        entry.Focus();
                    }
                }
            }

            if (isValid)
            {
                try
                {
                    // Runs only on a change. Any failure inside, such as a name CultureInfo
                    // rejects, is swallowed and the save goes on.
                    if (oldLanguage != Language)
                    {
                        try
                        {
                            // Stored before the culture is built, so the name stays saved even if
                            // construction throws.
                            Helpers.Settings.Language = Language;
                            
                            var culture = new CultureInfo(Language);

                            // Set on the resource class, the multilingual plugin and the current
                            // thread, so the rebuilt page uses the new culture for text and
                            // formatting.
                            Resources.AppResources.Culture = culture;

                            CrossMultilingual.Current.CurrentCultureInfo = culture;
                            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                            System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                        }
                        catch (Exception)
                        {

                        }
                    }

                    if (SmuleID != oldMainSmuleID)
                    {
                        // Both stored IDs take the value from the returned profile, not the typed
                        // text.
                        var profileItem = await Task.Run(() => dataStore.GetProfileItemAsync(SmuleID));
                        
                        Helpers.Settings.MainSmuleID = profileItem.SmuleID;
                        Helpers.Settings.SmuleID = profileItem.SmuleID;
                    }
                    
                    // Written on every valid save, changed or not.
                    Helpers.Settings.DownloadLocation = downloadLocation;

                    if (!Helpers.Settings.IsTrial)
                    {
                        // Each flag is sent as "1" or "0". ReturnValue is filled but not read
                        // afterwards.
                        await Task.Run<bool>(() => dataStore.UpdateCustomer(Helpers.Settings.MainSmuleID,
                                                                            Helpers.Settings.Email,
                                                                            Helpers.Settings.Language,
                                                                            Helpers.Settings.SettingsShowPreviewPage ? "1" : "0",
                                                                            Helpers.Settings.SettingsShowLyricsInPreviewPage ? "1" : "0",
                                                                            Helpers.Settings.SettingsConvertSongToMp3 ? "1" : "0",
                                                                            Helpers.Settings.SettingsConvertVideoToMp3 ? "1" : "0",
                                                                            Helpers.Settings.SettingsEmbedLyricsInMp3 ? "1" : "0",
                                                                            out ReturnValue));
                    }

                    // Replacing the page rebuilds the UI with the new culture and ID. It runs only
                    // if every step above succeeded.
                    Application.Current.MainPage = new MainPage();
                }
                catch
                {
                    // A failure after validation shows this generic alert and keeps the current
                    // page.
                    await Application.Current.MainPage.DisplayAlert(Resources.AppResources.Error, Resources.AppResources.ErrorOccurs, Resources.AppResources.OK);
                }
            }

            // Reached by both valid and invalid saves, closing the popup pushed at the start.
            await PopupNavigation.Instance.PopAsync(true);
        }
    }
}
