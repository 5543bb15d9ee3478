using System.IO;

namespace Phx42.Models
{
    /// <summary>
    /// Database settings class. Depends on platform
    /// </summary>
    public class DatabaseSettings
    {

        /// <summary>
        /// Path to the database
        /// </summary>
        public string DatabasePath { get; set; }

    }
}
