using System;
using SQLite;


namespace Phx42.Models
{
    /// <summary>
    /// A Inspection Item for each inspection item for a specified job.
    /// </summary>
    public class Inspection
    {
        /// <summary>
        /// Primary Key (auto-increment)
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        /// <summary>
        /// Id of the inspected component
        /// </summary>
        public int ComponentId { get; set; }

        /// <summary>
        /// Background PPM of the instrument
        /// </summary>
        public decimal Background { get; set; }

        /// <summary>
        /// Reading of the instrument
        /// </summary>
        public decimal Ppm { get; set; }

        /// <summary>
        /// NET PPM which is instrument reading - background
        /// </summary>
        public decimal Net { get; set; }

        /// <summary>
        /// Internal temperature of the instrument
        /// </summary>
        public decimal InternalTemp { get; set; }

        /// <summary>
        /// Analyzer
        /// </summary>
        public string Analyzer { get; set; }

        /// <summary>
        /// The technician id
        /// </summary>
        public string TechId { get; set; }

        /// <summary>
        /// In leak path, the points where there is leakage
        /// </summary>
        public string LeakingPart { get; set; }

        /// <summary>
        /// Date and time of the measurement
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Average of this measurement of this component
        /// </summary>
        public decimal AveragePPM { get; set; }
    }
}
