using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EvraLor.Models
{
    /// <summary>
    /// How the site's recording JSON is read: dates as ISO 8601 in universal time.
    /// </summary>
    internal static class Converter
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            },
        };
    }
}
