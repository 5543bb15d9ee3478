using System;
using SQLite;

namespace Phx42.Models
{
    /// <summary>
    /// Calibration Info for each Calibration point
    /// </summary>
    public class CalibrationInfo
    {
        /// <summary>
        /// Primary Key (auto-increment)
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Phx42 Serial number
        /// </summary>
        public string Phx42Serial { get; set; }

        /// <summary>
        /// Index
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Parts per million
        /// </summary>
        public float Ppm { get; set; }

        /// <summary>
        /// H2 Pressure (Kpa)
        /// </summary>
        public float H2Pressure { get; set; }

        /// <summary>
        /// Fid Current
        /// </summary>
        public int FidCurrent { get; set; }

        /// <summary>
        /// IsValid
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Timestamp
        /// </summary>
        public string Timestamp { get; set; }

        /// <summary>
        /// Factory Cal
        /// </summary>
        public bool IsFactoryCal { get; set; }

    }
}
