using System;

namespace EvraLor.Models
{
    /// <summary>
    /// What DataStore writes into a downloaded file's tags.
    /// </summary>
    public class SongMetaData
    {
        public string songTitle { get; set; }
        public string performers { get; set; }
        public string artist { get; set; }
        public string lyrics { get; set; }
        public DateTime createdDateTime { get; set; }
        public long totalListen { get; set; }
        public byte[] coverData { get; set; }
    }
}
