using System;
using SQLite;

namespace Phx42.Models
{
    /// <summary>
    /// Component class for components to be inspect by the instrument
    /// </summary>
    public class Component
    {
        /// <summary>
        /// Primary Key (auto-increment)
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        /// <summary>
        /// TagId - any arbitrary id that the user would like to track
        /// </summary>
        public string TagId { get; set; }

        /// <summary>
        /// Type of component
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Any comments
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Free-text descriptive fields. Nothing in this class checks them against the pick lists.
        /// </summary>
        public string SubType { get; set; }

        public string Size { get; set; }

        public string Location { get; set; }

        public string ResponsibleParty { get; set; }

        public string Area { get; set; }
    }
}
