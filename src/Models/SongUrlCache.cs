namespace EvraLor
{
    /// <summary>
    /// A recording's resolved media address, kept across sleeps in Settings.SongUrlList.
    /// </summary>
    public class SongUrlCache
    {
        public string PerformanceKey { get; set; }
        public string SongUrl { get; set; }
    }
}
