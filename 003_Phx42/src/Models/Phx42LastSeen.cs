using System;
using SQLite;

namespace Phx42.Models
{
    /// <summary>
    /// Tracks the last time that a Phx42 was seen
    /// </summary>
    public class Phx42LastSeen
    {
        /// <summary>
        /// The primary key - the Phx42 Serial ID
        /// </summary>
        [PrimaryKey]
        public string SerialId { get; set; }

        /// <summary>
        /// Latitude 
        /// </summary>
        public decimal Latitude { get; set; }

        /// <summary>
        /// Longitude
        /// </summary>
        public decimal Longitude { get; set; }

        /// <summary>
        /// Timestamp
        /// </summary>
        public DateTime LastSeen { get; set; }
    }
}
