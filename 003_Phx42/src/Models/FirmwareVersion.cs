using System;

namespace Phx42.Models
{
    /// <summary>
    /// Firmware Version information retrieved from the RemoteController API
    /// </summary>
    public class FirmwareVersion
    {
        /// <summary>
        /// Primary Key
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Version Number
        /// </summary>
        public string VersionNumber { get; set; }

        /// <summary>
        /// Release Date
        /// </summary>
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// is the upgrade mandatory?
        /// </summary>
        public bool Mandatory { get; set; }

        /// <summary>
        /// Check Sum on the file
        /// </summary>
        public string CheckSum { get; set; }

        /// <summary>
        /// Is this version later than version
        /// </summary>
        public bool IsLaterThan(string version)
        {
            // Segments are compared numerically, so "1.10" is later than "1.9". A segment that
            // isn't an integer makes int.Parse throw.
            var parts = VersionNumber.Split('.');
            var compareParts = version.Split('.');
            for (int ii=0;ii<parts.Length;ii++)
            {
                // A version with more segments than the other wins once all shared segments are
                // equal, e.g. "2.1.1" is later than "2.1".
                if (compareParts.Length <= ii ||
                    int.Parse(parts[ii]) > int.Parse(compareParts[ii]))
                {
                    return true;
                }
                if (int.Parse(parts[ii]) < int.Parse(compareParts[ii]))
                {
                    return false;
                }
            }
            // Equal versions, or a shorter version that matches the start of a longer one (e.g.
            // "2.1" against "2.1.1"), are not later.
            return false;
        }
    }
}
