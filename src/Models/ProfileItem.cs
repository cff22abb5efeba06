namespace EvraLor.Models
{
    /// <summary>
    /// An account's profile as its page shows it.
    /// </summary>
    public class ProfileItem
    {
        public string SmuleID { get; set; }
        public string PhotoProfileURL { get; set; }
        public string Followers { get; set; }
        public string Following { get; set; }
        public string Blurb { get; set; }
    }
}
