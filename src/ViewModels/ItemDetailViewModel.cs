/*
 * Builds, in its constructor, everything a detail page needs to show one recording. It asks
 * DataStore for a playable URL and, from the URL's ending, chooses either a video layout or an
 * audio layout with cover art, expressed as visibility flags and height requests held as strings.
 * It then looks up profile photos for the owner and, when the recording has a Duet or an Other
 * party, for a second performer. The constructor blocks until those lookups finish, so every
 * property is already filled when it returns. Properties are plain get/set pairs, and this code
 * never calls OnPropertyChanged.
 */
using EvraLor.Helpers;
using EvraLor.Models;
using EvraLor.Resources;
using PropertyChanged;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EvraLor.ViewModels
{
    public class ItemDetailViewModel : INotifyPropertyChanged
    {
        private RecordingList item;
        private string title;
        private string musicSongURL;
        private string videoSongURL;
        private string songURL;
        private string coverURL;
        private string isVisibleMusic;
        private string isVisibleVideo;
        /// <summary>
        /// Height requests are kept as strings, either "0", "50" or the screen width converted with
        /// ToString.
        /// </summary>
        private string mediaHeightRequest;
        private string coverHeightRequest;
        private string videoHeightRequest;
        private string photoProfileURL1;
        private string photoProfileURL2;
        private string performedBy1;
        private string performedBy2;
        private string performedBy;
        private string lyrics;
        private string errorMessage;
        private bool isPhotoProfileURL2Visible;
        private int webViewHeightRequest;

        public RecordingList Item { get => item; set => item = value; }
        public string Title { get => title; set => title = value; }
        public string MusicSongURL { get => musicSongURL; set => musicSongURL = value; }
        public string VideoSongURL { get => videoSongURL; set => videoSongURL = value; }
        public string SongURL { get => songURL; set => songURL = value; }
        public string CoverURL { get => coverURL; set => coverURL = value; }
        public string IsVisibleMusic { get => isVisibleMusic; set => isVisibleMusic = value; }
        public string IsVisibleVideo { get => isVisibleVideo; set => isVisibleVideo = value; }
        public string MediaHeightRequest { get => mediaHeightRequest; set => mediaHeightRequest = value; }
        public string CoverHeightRequest { get => coverHeightRequest; set => coverHeightRequest = value; }
        public string VideoHeightRequest { get => videoHeightRequest; set => videoHeightRequest = value; }
        public string PhotoProfileURL1 { get => photoProfileURL1; set => photoProfileURL1 = value; }
        public string PhotoProfileURL2 { get => photoProfileURL2; set => photoProfileURL2 = value; }
        public string PerformedBy1 { get => performedBy1; set => performedBy1 = value; }
        public string PerformedBy2 { get => performedBy2; set => performedBy2 = value; }
        public string PerformedBy { get => performedBy; set => performedBy = value; }
        public string Lyrics { get => lyrics; set => lyrics = value; }
        public string ErrorMessage { get => errorMessage; set => errorMessage = value; }
        public bool IsPhotoProfileURL2Visible { get => isPhotoProfileURL2Visible; set => isPhotoProfileURL2Visible = value; }
        public int WebViewHeightRequest { get => webViewHeightRequest; set => webViewHeightRequest = value; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every branch reads item and item.Owner.Handle, so callers must pass a recording whose
        /// Owner is set.
        /// </summary>
        public ItemDetailViewModel(RecordingList item = null)
        {
            DataStore dataStore = new DataStore();

            Title = item.Title;
            Item = item;

            // The chosen URL is built from the performance key and web URL, and its ending alone
            // decides the layout below.
            SongURL = dataStore.GetValidSongURL(item.PerformanceKey, item.WebUrl);

            // EndsWith here is case-sensitive, so "clip.mp4" or "stream.ts" gets the video layout,
            // while "clip.MP4" or any audio ending falls to the audio layout.
            if (SongURL.EndsWith(".mp4") ||
                SongURL.EndsWith(".ts"))
            {
                IsVisibleMusic = "False";
                IsVisibleVideo = "True";
                // The video gets a square area: with a screen width of 360, both the media and
                // video heights become "360" and the cover collapses to "0".
                MediaHeightRequest = App.ScreenWidth.ToString();
                CoverHeightRequest = "0";
                VideoHeightRequest = App.ScreenWidth.ToString();
                VideoSongURL = SongURL;
                MusicSongURL = string.Empty;
                CoverURL = string.Empty;
            }
            else
            {
                IsVisibleMusic = "True";
                IsVisibleVideo = "False";
                // The audio layout uses a 50-high player strip and a square cover at screen width.
                // Only this branch reads Item.CoverUrl.
                MediaHeightRequest = "50";
                CoverHeightRequest = App.ScreenWidth.ToString();
                VideoHeightRequest = "0";
                VideoSongURL = string.Empty;
                MusicSongURL = SongURL;
                CoverURL = Item.CoverUrl;
            }

            // Duet is checked before Other, so when both are set only the duet partner is shown as
            // second performer.
            if (item.Duet != null)
            {
                IsPhotoProfileURL2Visible = true;

                // Both profile lookups are started before waiting, so they run at the same time on
                // the thread pool.
                Task<ProfileItem> t1_GetProfileItem = Task.Run<ProfileItem>(() =>
                {
                    string t1_userName = item.Owner.Handle;
                    return dataStore.GetProfileItemAsync(t1_userName);
                });

                Task<ProfileItem> t2_GetProfileItem = Task.Run<ProfileItem>(() =>
                {
                    string t2_userName = item.Duet.Handle;
                    return dataStore.GetProfileItemAsync(t2_userName);
                });

                PerformedBy1 = item.Owner.Handle;
                PerformedBy2 = item.Duet.Handle;

                // Blocks the constructor's thread until both lookups finish. If either fails,
                // GetResult rethrows that exception here and construction fails.
                Task.WhenAll(t1_GetProfileItem, t2_GetProfileItem).GetAwaiter().GetResult();

                PhotoProfileURL1 = t1_GetProfileItem.Result.PhotoProfileURL;
                PhotoProfileURL2 = t2_GetProfileItem.Result.PhotoProfileURL;
                // Handles "x" and "y" give "x + y".
                PerformedBy = $"{item.Owner.Handle} + {item.Duet.Handle}";
            }
            else if (item.Other != null)
            {
                IsPhotoProfileURL2Visible = true;

                Task<ProfileItem> t1_GetProfileItem = Task.Run<ProfileItem>(() =>
                {
                    string t1_userName = item.Owner.Handle;
                    return dataStore.GetProfileItemAsync(t1_userName);
                });

                Task<ProfileItem> t2_GetProfileItem = Task.Run<ProfileItem>(() =>
                {
                    // For the Other case, the second lookup and name use Other.Label rather than a
                    // handle.
                    string t2_userName = item.Other.Label;
                    return dataStore.GetProfileItemAsync(t2_userName);
                });

                PerformedBy1 = item.Owner.Handle;
                PerformedBy2 = item.Other.Label;

                Task.WhenAll(t1_GetProfileItem, t2_GetProfileItem).GetAwaiter().GetResult();

                PhotoProfileURL1 = t1_GetProfileItem.Result.PhotoProfileURL;
                PhotoProfileURL2 = t2_GetProfileItem.Result.PhotoProfileURL;
                PerformedBy = $"{item.Owner.Handle} + {item.Other.Label}";
            }
            else
            {
                // Only one lookup here. Reading Result below blocks until it finishes and wraps
                // any failure in an AggregateException.
                Task<ProfileItem> t1_GetProfileItem = Task.Run<ProfileItem>(() =>
                {
                    string t1_userName = item.Owner.Handle;
                    return dataStore.GetProfileItemAsync(t1_userName);
                });

                PhotoProfileURL1 = t1_GetProfileItem.Result.PhotoProfileURL;
                PerformedBy1 = item.Owner.Handle;
                // Hides the second photo and empties its texts, so no values are left over for the
                // single-performer layout.
                IsPhotoProfileURL2Visible = false;
                PhotoProfileURL2 = string.Empty;
                PerformedBy2 = string.Empty;
                PerformedBy = item.Owner.Handle;
            }
        }

        /// <summary>
        /// Copying the event to a local first means a handler removed on another thread between the
        /// null check and the call cannot cause a null invocation.
        /// </summary>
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
