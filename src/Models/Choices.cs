using System;

namespace EvraLor.Models
{
    /// <summary>
    /// A language the pickers list; ShortName is its culture name.
    /// </summary>
    public class Language
    {
        public string DisplayName { get; set; }
        public string ShortName { get; set; }
    }

    /// <summary>
    /// A folder downloads can be saved in; ShortName is stored in Settings.DownloadLocation.
    /// </summary>
    public class DownloadLocation
    {
        public string DisplayName { get; set; }
        public string ShortName { get; set; }
    }

    public class MasterPageItem
    {
        public Type TargetType { get; set; }
    }
}
