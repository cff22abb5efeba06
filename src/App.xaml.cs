/*
 * Sets up shared state for a Xamarin.Forms app: the constructor builds font resources and label
 * and button styles, applies a UI culture and picks the first page. OnStart restores two static
 * caches from Settings: gDownloadedItem from a comma-joined string and gSongUrlList from JSON.
 * OnSleep writes them back in the same formats, so those two methods must change together.
 * OnResume sets four resume flags in Settings.
 */
using EvraLor.Helpers;
using EvraLor.Resources;
using EvraLor.Services;
using EvraLor.Views;
using FFImageLoading.Forms;
using Newtonsoft.Json;
using Plugin.LocalNotification;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvraLor
{
    public partial class App : Application
    {
        public static int ScreenHeight { get; set; }
        public static int ScreenWidth { get; set; }
        public static string ApplicationVersion { get; set; }
        /// <summary>
        /// Shared static list, saved as one comma-joined string, so an entry holding a comma comes
        /// back as separate entries after a restart.
        /// </summary>
        public static List<string> gDownloadedItem { get; set; } = new List<string>();
        /// <summary>
        /// Shared static list, kept across restarts as JSON in Settings.SongUrlList.
        /// </summary>
        public static List<SongUrlCache> gSongUrlList = new List<SongUrlCache>();
        public static string gCurrentWebUrl = string.Empty;
        public static DevicePlatform gDevicePlatform = DevicePlatform.Unknown;
        public static int gSdkVersion = 0;
        [Obsolete]
        public App()
        {
            InitializeComponent();

            // Replaces the dictionary as a whole, so any resources that InitializeComponent loaded
            // from XAML are dropped here.
            Application.Current.Resources = new ResourceDictionary();
            var fontAwesomeSolid = string.Empty;

            // iOS takes the bare family name. Android takes "file#family". Any other platform
            // takes a path under Assets.
            if (Xamarin.Forms.Device.RuntimePlatform == "iOS")
            {
                fontAwesomeSolid = "Font Awesome 5 Free";
            }
            else if (Xamarin.Forms.Device.RuntimePlatform == "Android")
            {
                fontAwesomeSolid = "FontAwesome.ttf#Font Awesome 5 Free";
            }
            else
            {
                fontAwesomeSolid = "Assets/FontAwesome.ttf#Font Awesome 5 Free";
            }

            // The two styles below read this key back from the dictionary, so it must be stored
            // before they are built.
            Application.Current.Resources["FontawesomeSolid"] = fontAwesomeSolid;

            var fontAwesomeLabel = new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = Xamarin.Forms.Color.LightGray},
                    new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = Label.FontSizeProperty, Value = 9 },
                    new Setter { Property = Label.FontFamilyProperty, Value = Application.Current.Resources["FontawesomeSolid"] },
                }
            };
            // Add throws on a duplicate key; the dictionary was just created, so the key is new.
            Application.Current.Resources.Add("FontAwesomeLabel", fontAwesomeLabel);

            var fontAwesomeButton = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.TextColorProperty, Value = Xamarin.Forms.Color.Gray},
                    new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = Button.FontSizeProperty, Value = 9 },
                    new Setter { Property = Button.FontFamilyProperty, Value = Application.Current.Resources["FontawesomeSolid"] },
                }
            };
            Application.Current.Resources.Add("FontAwesomeButton", fontAwesomeButton);

            // An empty saved language means no choice was stored, so the device culture is used.
            // Both branches apply the culture to the plugin, AppResources and the current thread
            // alike.
            if (string.IsNullOrEmpty(Settings.Language))
            {
                //Get Device language
                CultureInfo ci = Plugin.Multilingual.CrossMultilingual.Current.DeviceCultureInfo;
                Plugin.Multilingual.CrossMultilingual.Current.CurrentCultureInfo = ci;
                AppResources.Culture = ci;
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;

            }
            else
            {
                //Get App Saved language
                CultureInfo ci = new CultureInfo(Settings.Language);
                Plugin.Multilingual.CrossMultilingual.Current.CurrentCultureInfo = ci;
                AppResources.Culture = ci;
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }

            NotificationCenter.Current.NotificationTapped += LoadPageFromNotification;

            // With no saved Email, the app opens on the login page instead of the main page.
            if (string.IsNullOrEmpty(Settings.Email))
            {
                MainPage = new LoginPage();
            }
            else
            {
                MainPage = new MainPage();
            }
        }

        private void LoadPageFromNotification(NotificationTappedEventArgs e)
        {
            e.ToString();
        }

        protected override void OnStart()
        {
            // if file list is present bring it back 
            if(!string.IsNullOrEmpty(Settings.DownloadedItem))
            {
                // An empty setting takes the else branch, so the list never holds a lone empty
                // entry.
                gDownloadedItem = Settings.DownloadedItem.Split(',').ToList();
            }
            // otherwise create new file list for future added 
            else
            {
                gDownloadedItem = new List<string>();
            }
            if (!string.IsNullOrEmpty(Settings.SongUrlList))
            {
                // carry back songlist 
                gSongUrlList = JsonConvert.DeserializeObject<List<SongUrlCache>>(Settings.SongUrlList);
            }
            else
            {
                gSongUrlList = new List<SongUrlCache>();
            }
        }

        protected override void OnSleep()
        {
            // if file list isn't empty save it in the setting
            if (gDownloadedItem.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach(string item in gDownloadedItem)
                {
                    sb.Append(item).Append(",");
                }
                // Example: ["a","b"] builds "a,b,", and dropping the last character stores "a,b".
                Settings.DownloadedItem = sb.Remove(sb.Length - 1, 1).ToString();
            }
            else
            {
                Settings.DownloadedItem = string.Empty;
            }
            // An empty list is stored as an empty string, which OnStart reads as "no list" and
            // replaces with a new one.
            if(gSongUrlList.Count>0)
            {
                Settings.SongUrlList = JsonConvert.SerializeObject(gSongUrlList, Newtonsoft.Json.Formatting.Indented);
            }
            else
            {
                Settings.SongUrlList = string.Empty;
            }
            
        }

        protected override void OnResume()
        {
            // Sets all four flags on every resume; nothing in this class clears them.
            Settings.IsItemsOnResume = true;
            Settings.IsFavoriteOnResume = true;
            Settings.IsSearchOnResume = true;
            Settings.IsEnsemblesOnResume = true;
        }
    }
}
