/*
 * Plain data holders mapped from JSON: Duet describes one performer account (identity, badges and
 * optional coordinates), and OrigTrackCity holds a city and country pair; RecordingList nests
 * both. The PropertyChanged weaving attribute raises change notifications from the auto-property
 * setters so that bound views refresh.
 */
using Newtonsoft.Json;
using PropertyChanged;
using System.ComponentModel;

namespace EvraLor.Models
{
    [AddINotifyPropertyChangedInterface]
    public class Duet : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [JsonProperty("account_id")]
        public long AccountId { get; set; }

        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("pic_url")]
        public string PicUrl { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("is_vip")]
        public bool IsVip { get; set; }

        [JsonProperty("is_verified")]
        public bool IsVerified { get; set; }

        /// <summary>
        /// Nullable, so a missing or null "lat" leaves the property null, and Ignore omits the key
        /// when a null value is serialized.
        /// </summary>
        [JsonProperty("lat", NullValueHandling = NullValueHandling.Ignore)]
        public double? Lat { get; set; }

        [JsonProperty("lon", NullValueHandling = NullValueHandling.Ignore)]
        public double? Lon { get; set; }
    }

    [AddINotifyPropertyChangedInterface]
    public class OrigTrackCity : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }
    }
}
