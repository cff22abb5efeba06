/*
 * Maps one recording entry from JSON and adds read-only display properties for list views to bind
 * to. FromJson or FromJsonSingle fill the mapped properties, and the computed ones derive text
 * from them on every read. Partner names come from Owner, Duet, Other and ChildCount, counts from
 * Stats, an age label from CreatedAt, and a download icon and colour from the shared
 * App.gDownloadedItem list. Nothing is cached, so DownloadStatus reflects whatever that list holds
 * when it is read.
 */
using Newtonsoft.Json;
using PropertyChanged;
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace EvraLor.Models
{
    [AddINotifyPropertyChangedInterface]
    public class RecordingList : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("performance_key")]
        public string PerformanceKey { get; set; }

        /// <summary>
        /// Properties typed object take any JSON value, including null, without conversion.
        /// </summary>
        [JsonProperty("join_link")]
        public object JoinLink { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("artist")]
        public string Artist { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("created_at")]
        public DateTimeOffset CreatedAt { get; set; }

        /// <summary>
        /// Nullable, so an absent or null expire_at leaves no expiry instead of a default date.
        /// </summary>
        [JsonProperty("expire_at")]
        public DateTimeOffset? ExpireAt { get; set; }

        [JsonProperty("seed")]
        public bool Seed { get; set; }

        [JsonProperty("closed")]
        public bool Closed { get; set; }

        [JsonProperty("ensemble_type")]
        public string EnsembleType { get; set; }

        [JsonProperty("child_count")]
        public long ChildCount { get; set; }

        [JsonProperty("app_uid")]
        public string AppUid { get; set; }

        [JsonProperty("arr_type")]
        public object ArrType { get; set; }

        [JsonProperty("arr_key")]
        public string ArrKey { get; set; }

        [JsonProperty("song_id")]
        public string SongId { get; set; }

        [JsonProperty("perf_status")]
        public string PerfStatus { get; set; }

        [JsonProperty("artist_twitter")]
        public object ArtistTwitter { get; set; }

        [JsonProperty("orig_track_city")]
        public OrigTrackCity OrigTrackCity { get; set; }

        [JsonProperty("media_url")]
        public string MediaUrl { get; set; }

        [JsonProperty("video_media_url")]
        public string VideoMediaUrl { get; set; }

        [JsonProperty("video_media_mp4_url")]
        public string VideoMediaMp4Url { get; set; }

        [JsonProperty("cover_url")]
        public string CoverUrl { get; set; }

        [JsonProperty("web_url")]
        public string WebUrl { get; set; }

        [JsonProperty("song_info_url")]
        public object SongInfoUrl { get; set; }

        [JsonProperty("stats")]
        public Stats Stats { get; set; }

        [JsonProperty("performed_by")]
        public string PerformedBy { get; set; }

        [JsonProperty("performed_by_url")]
        public string PerformedByUrl { get; set; }

        [JsonProperty("owner")]
        public Duet Owner { get; set; }

        [JsonProperty("other_performers")]
        public Duet[] OtherPerformers { get; set; }

        [JsonProperty("duet")]
        public Duet Duet { get; set; }

        [JsonProperty("other")]
        public Other Other { get; set; }

        [JsonProperty("featured")]
        public bool Featured { get; set; }

        [JsonProperty("rm")]
        public object Rm { get; set; }

        [JsonProperty("private")]
        public bool Private { get; set; }

        public string Text { get; internal set; }
        /// <summary>
        /// Prepends a fixed site root to WebUrl with no separator added, so WebUrl has to begin
        /// with a slash for the address to be well formed.
        /// </summary>
        public string WebPlayerUrl => $"https://www.smule.com{WebUrl}";
        public string DuetPartnerName
        {
            get
            {
                // The first matching case wins: a Duet partner beats Other, which beats a collab
                // count. For example, Duet null, Other null and ChildCount 5 give "5 collabs".
                // Every branch except the count branch reads Owner.Handle, so Owner must be set in
                // those cases.
                if (Duet != null)
                    return $"{Owner.Handle} + {Duet.Handle}";
                else if (Other != null)
                    return $"{Owner.Handle} + {Other.Label}";
                else if (ChildCount > 0)
                    return ChildCount.ToString() + " collabs";
                else
                    return Owner.Handle;
            }
        }
        /// <summary>
        /// Both this and Love dereference Stats directly, so Stats must be non-null when they are
        /// read.
        /// </summary>
        public string Play => Stats.TotalListens.ToString();
        public string Love => Stats.TotalLoves.ToString();
        public string Downloaded { get; set; }
        public string Aged
        {
            get
            {
                try
                {
                    DateTime now = DateTime.Now;
                    DateTime dtFrom = CreatedAt.DateTime;

                    // new DateTime(ticks) turns the elapsed span into a date counted from year 1,
                    // so Year - 1 is the number of whole years elapsed. For example, 400 days
                    // lands in year 2, which gives one year. A future CreatedAt makes the ticks
                    // negative, the constructor throws, and the catch returns "0s".
                    int m_years = new DateTime(DateTime.Now.Subtract(dtFrom).Ticks).Year - 1;
                    DateTime m_afterYears = dtFrom.AddYears(m_years);
                    // Finds the last month step after m_afterYears that does not pass now. A
                    // recording made 2 months and 10 days after its last anniversary gives 2.
                    int m_months = 0; for (int i = 1; i <= 12; i++)
                    {
                        if (m_afterYears.AddMonths(i) == now)
                        {
                            m_months = i; break;
                        }
                        else if (m_afterYears.AddMonths(i) >= now)
                        {
                            m_months = i - 1; break;
                        }
                    }
                    // Whole days, hours and minutes, e.g. 30 hours past the last whole month gives
                    // 1d; adding 1 to the seconds shows a recording made this second as 1s.
                    int m_days = now.Subtract(m_afterYears.AddMonths(m_months)).Days;
                    // Hours, minutes and seconds are span components (0-23 and 0-59), so they only
                    // show once all the larger units are zero.
                    int m_hours = now.Subtract(m_afterYears).Hours;
                    int m_minute = now.Subtract(m_afterYears).Minutes;
                    int m_seconds = now.Subtract(m_afterYears).Seconds + 1;

                    int count = 0;
                    string unit = string.Empty;

                    // Only the largest non-zero unit is shown. For example, 0 years, 0 months, 0
                    // days and 3 hours give "3h".
                    if (m_years > 0)
                    {
                        count = m_years; unit = "y";
                    }
                    else if (m_months > 0)
                    {
                        count = m_months; unit = "mo";
                    }
                    else if (m_days > 0)
                    {
                        count = m_days; unit = "d";
                    }
                    else if (m_hours > 0)
                    {
                        count = m_hours; unit = "h";
                    }
                    else if (m_minute > 0)
                    {
                        count = m_minute; unit = "m";
                    }
                    else if (m_seconds > 0)
                    {
                        count = m_seconds; unit = "s";
                    }
                    return $"{count.ToString()}{unit}";
                }
                catch
                {
                    return "0s";
                }
            }
        }
        public string DownloadStatus
        {
            get
            {
                // An item counts as downloaded when its PerformanceKey appears anywhere in
                // App.gDownloadedItem; duplicate entries in that list change nothing.
                if (App.gDownloadedItem.Where(s => s == PerformanceKey).Count() > 0) return FontAwesome.FontAwesomeIcons.CheckCircle;
                else return FontAwesome.FontAwesomeIcons.Download;
            }
        }
        public string DownloadStatusColor
        {
            get
            {
                // This must compare with the same glyph that DownloadStatus returns, or every item
                // shows "Accent".
                if (DownloadStatus == FontAwesome.FontAwesomeIcons.CheckCircle) return "Green";
                else return "Accent";
            }
        }
        public bool IsVideo
        {
            get
            {
                // The match is exact and case-sensitive, so any other Type, including null, gives
                // false.
                if (Type == "video") return true;
                else return false;
            }
        }

        /// <summary>
        /// Both methods use the shared Converter.Settings. FromJson expects a JSON array, and
        /// FromJsonSingle expects one object.
        /// </summary>
        public static RecordingList[] FromJson(string json) => JsonConvert.DeserializeObject<RecordingList[]>(json, Converter.Settings);
        public static RecordingList FromJsonSingle(string json) => JsonConvert.DeserializeObject<RecordingList>(json, Converter.Settings);

    }
}
