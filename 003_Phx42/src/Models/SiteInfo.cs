namespace Phx42.Models
{
    /// <summary>
    /// Site info retrieved from the RemoteController API
    /// </summary>
    public class SiteInfo
    {
        /// <summary>
        /// Primary Key
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// SiteId
        /// </summary>
        public string SiteId { get; set; }

    }
}
