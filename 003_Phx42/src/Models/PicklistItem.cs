using System;
using SQLite;


namespace Phx42.Models
{
    /// <summary>
    /// A picklist category item
    /// </summary>
    public class PicklistItem
    {
        /// <summary>
        /// Primary Key (auto-increment)
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        /// <summary>
        /// The picklist category
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// The picklist value
        /// </summary>
        public string Value { get; set; }
    }
}
