/*
 * Holds a JSON entry's picture link, link, label, VIP flag, id and verified links; Newtonsoft.Json
 * fills it, and PropertyChanged.Fody weaves change notifications into the setters.
 */
using Newtonsoft.Json;
using PropertyChanged;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvraLor.Models
{
    [AddINotifyPropertyChangedInterface]
    public class Other : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [JsonProperty("pic_url")]
        public string PicUrl { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("vip")]
        public bool Vip { get; set; }

        [JsonProperty("id")]
        public long? Id { get; set; }

        /// <summary>
        /// Typed as object, so Newtonsoft.Json keeps whatever shape arrives, such as a JToken.
        /// </summary>
        [JsonProperty("verified_urls")]
        public object VerifiedUrls { get; set; }
    }
}
