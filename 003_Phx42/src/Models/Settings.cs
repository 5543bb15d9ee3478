using SQLite;

namespace Phx42.Models
{
    /// <summary>
    /// Global instrument settings
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Primary Key
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }

        /// <summary>
        /// PPM alarm
        /// </summary>
        public int PpmAlarm { get; set; }

        /// <summary>
        /// Stored with PpmAlarm in the single-row settings table whose Id is set by the caller.
        /// </summary>
        public decimal ResponseFactor { get; set; }
    }
}
