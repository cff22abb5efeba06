/*
 * Maps typed static properties onto keys of Application.Current.Properties through three readers
 * and one writer. Get fetches the raw object, GetString, GetBool and the CountDownload getter
 * convert it, and Set replaces the entry and starts a save. Both paths reach the dictionary
 * through Application.Current on every call, so the application object must exist before any
 * property is read or written.
 */
using Xamarin.Forms;

namespace EvraLor.Helpers
{
    /// <summary>
    /// The app's stored settings. Each value lives in Application.Current.Properties and is saved
    /// when it is set, so it survives a restart. An unset string reads as "", an unset bool as false.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Each key is the property's own name through nameof, so renaming a property changes its
        /// key and leaves values saved under the old name unread.
        /// </summary>
        public static string Language { get => GetString(nameof(Language)); set => Set(nameof(Language), value); }
        public static string Email { get => GetString(nameof(Email)); set => Set(nameof(Email), value); }
        public static string Password { get => GetString(nameof(Password)); set => Set(nameof(Password), value); }
        public static string MainSmuleID { get => GetString(nameof(MainSmuleID)); set => Set(nameof(MainSmuleID), value); }
        public static string SmuleID { get => GetString(nameof(SmuleID)); set => Set(nameof(SmuleID), value); }
        public static string ProfilePhotoUrl { get => GetString(nameof(ProfilePhotoUrl)); set => Set(nameof(ProfilePhotoUrl), value); }
        public static string ShareURL { get => GetString(nameof(ShareURL)); set => Set(nameof(ShareURL), value); }
        public static string SearchString { get => GetString(nameof(SearchString)); set => Set(nameof(SearchString), value); }
        public static string RegisterData { get => GetString(nameof(RegisterData)); set => Set(nameof(RegisterData), value); }
        public static string ResetPasswordData { get => GetString(nameof(ResetPasswordData)); set => Set(nameof(ResetPasswordData), value); }
        public static string DownloadedItem { get => GetString(nameof(DownloadedItem)); set => Set(nameof(DownloadedItem), value); }
        public static string SongUrlList { get => GetString(nameof(SongUrlList)); set => Set(nameof(SongUrlList), value); }
        public static string DownloadLocation { get => GetString(nameof(DownloadLocation)); set => Set(nameof(DownloadLocation), value); }

        public static bool IsItemsOnResume { get => GetBool(nameof(IsItemsOnResume)); set => Set(nameof(IsItemsOnResume), value); }
        public static bool IsFavoriteOnResume { get => GetBool(nameof(IsFavoriteOnResume)); set => Set(nameof(IsFavoriteOnResume), value); }
        public static bool IsSearchOnResume { get => GetBool(nameof(IsSearchOnResume)); set => Set(nameof(IsSearchOnResume), value); }
        public static bool IsEnsemblesOnResume { get => GetBool(nameof(IsEnsemblesOnResume)); set => Set(nameof(IsEnsemblesOnResume), value); }
        public static bool SettingsShowPreviewPage { get => GetBool(nameof(SettingsShowPreviewPage)); set => Set(nameof(SettingsShowPreviewPage), value); }
        public static bool SettingsShowLyricsInPreviewPage { get => GetBool(nameof(SettingsShowLyricsInPreviewPage)); set => Set(nameof(SettingsShowLyricsInPreviewPage), value); }
        public static bool SettingsConvertSongToMp3 { get => GetBool(nameof(SettingsConvertSongToMp3)); set => Set(nameof(SettingsConvertSongToMp3), value); }
        public static bool SettingsConvertVideoToMp3 { get => GetBool(nameof(SettingsConvertVideoToMp3)); set => Set(nameof(SettingsConvertVideoToMp3), value); }
        public static bool SettingsEmbedLyricsInMp3 { get => GetBool(nameof(SettingsEmbedLyricsInMp3)); set => Set(nameof(SettingsEmbedLyricsInMp3), value); }
        public static bool IsRated { get => GetBool(nameof(IsRated)); set => Set(nameof(IsRated), value); }
        public static bool IsTrial { get => GetBool(nameof(IsTrial)); set => Set(nameof(IsTrial), value); }
        public static bool IsTrialOver { get => GetBool(nameof(IsTrialOver)); set => Set(nameof(IsTrialOver), value); }

        public static int CountDownload
        {
            // An absent key gives 0. A stored value goes through Convert.ToInt32, so a stored long
            // 3 or the string "3" both read as 3, while a non-numeric string throws
            // FormatException.
            get => Get(nameof(CountDownload)) is object value ? System.Convert.ToInt32(value) : 0;
            set => Set(nameof(CountDownload), value);
        }

        static object Get(string key)
        {
            var properties = Application.Current.Properties;
            // Get and Set both lock the dictionary instance, so their reads and writes of it never
            // overlap with each other.
            lock (properties)
            {
                return properties.TryGetValue(key, out var value) ? value : null;
            }
        }

        static string GetString(string key) => Get(key)?.ToString() ?? string.Empty;

        /// <summary>
        /// An absent key short-circuits to false before Convert.ToBoolean runs. A stored true, or
        /// the string "True", reads as true.
        /// </summary>
        static bool GetBool(string key) => Get(key) is object value && System.Convert.ToBoolean(value);

        static void Set(string key, object value)
        {
            var properties = Application.Current.Properties;
            lock (properties)
            {
                // The indexer adds the key or overwrites it, so setting a value twice keeps only
                // the last one.
                properties[key] = value;
            }
            // The save task is not awaited, so Set returns before the values reach storage, and a
            // failure of that save is not seen here.
            Application.Current.SavePropertiesAsync();
        }
    }
}
