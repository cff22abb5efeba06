/*
 * Defines plain request bodies made only of string auto-properties. Tracking describes one
 * recording and the user it concerns. Customer carries account, preference, message and device
 * details. ConvertData pairs a source URL with a target file name, and DownloadedData holds a
 * single performance key.
 */
namespace EvraLor.Models
{
    /// <summary>
    /// The bodies DataStore posts to the back-end functions, as JSON.
    /// </summary>
    public class Tracking
    {
        public string SmuleID { get; set; }
        public string EmailAddress { get; set; }
        /// <summary>
        /// PerformanceKey is the same key that DownloadedData carries alone, so both bodies can
        /// refer to one recording.
        /// </summary>
        public string PerformanceKey { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string OwnerHandle { get; set; }
        public string DuetHandle { get; set; }
        public string ArrKey { get; set; }
        public string SongInfoUrl { get; set; }
        public string SongId { get; set; }
        public string CoverUrl { get; set; }
        public string ApplicationVersion { get; set; }
    }

    public class Customer
    {
        public string SmuleID { get; set; }
        public string EmailAddress { get; set; }
        public string Password { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// These preference fields are strings, not bools, so a caller must turn the boolean
        /// Settings values into text before filling them.
        /// </summary>
        public string ShowPreviewPage { get; set; }
        public string ShowLyricsInPreviewPage { get; set; }
        public string ConvertSongToMp3 { get; set; }
        public string ConvertVideoToMp3 { get; set; }
        public string EmbedLyricsInMp3 { get; set; }
        public string ApplicationVersion { get; set; }
        public string Subject { get; set; }
        public string EmailText { get; set; }
        public string RegistrationCode { get; set; }
        public string DeviceID { get; set; }
        public string DeviceIdiom { get; set; }
        public string DeviceManufacturer { get; set; }
        public string DeviceModel { get; set; }
        public string DevicePlatform { get; set; }
        public string DeviceVersion { get; set; }
    }

    public class ConvertData
    {
        public string URL { get; set; }
        public string FileName { get; set; }
    }

    public class DownloadedData
    {
        public string PerformanceKey { get; set; }
    }
}
