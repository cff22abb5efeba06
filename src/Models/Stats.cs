/*
 * Carries performer, listen, love and comment counts from JSON, each numeric total paired with a
 * string field kept as received; PropertyChanged.Fody makes setters raise PropertyChanged.
 */
using Newtonsoft.Json;
using PropertyChanged;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvraLor.Models
{
    [AddINotifyPropertyChangedInterface]
    public class Stats : INotifyPropertyChanged
    {
        /// <summary>
        /// The weaver raises this event; no shown code raises it directly.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A missing key leaves this total at zero, since long cannot hold null.
        /// </summary>
        [JsonProperty("total_performers")]
        public long TotalPerformers { get; set; }

        [JsonProperty("truncated_other_performers")]
        public string TruncatedOtherPerformers { get; set; }

        [JsonProperty("total_listens")]
        public long TotalListens { get; set; }

        [JsonProperty("truncated_listens")]
        public string TruncatedListens { get; set; }

        [JsonProperty("total_loves")]
        public long TotalLoves { get; set; }

        [JsonProperty("truncated_loves")]
        public string TruncatedLoves { get; set; }

        [JsonProperty("total_comments")]
        public long TotalComments { get; set; }

        [JsonProperty("truncated_comments")]
        public string TruncatedComments { get; set; }
    }
}
