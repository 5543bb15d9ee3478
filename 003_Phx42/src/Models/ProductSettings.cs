/*
 * One stored record of instrument limits and settings, with an auto-increment Id and the date the
 * values were updated. The class holds no logic: sqlite-net maps each public property to a column
 * of the same name, so renaming a property changes the stored column. Most values come in Min/Max
 * or Low/High pairs, and nothing here keeps the lower bound below the upper one.
 */
using System;
using SQLite;

namespace Phx42.Models
{
    /// <summary>
    /// Global instrument settings
    /// </summary>
    public class ProductSettings
    {
        /// <summary>
        /// Primary Key (auto-increment)
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Date of these settings
        /// </summary>
        public DateTime DateUpdated { get; set; }

        /// <summary>
        /// The pairs are split across the list, for example SamplePplMin here and SamplePplMax
        /// further down, so check both halves when changing either.
        /// </summary>
        public decimal SamplePplMin { get; set; }

        public decimal SamplePressureLow { get; set; }

        public decimal FidInternalMin { get; set; }

        public decimal HeaterCurrentMin { get; set; }

        public decimal SamplePressureHigh { get; set; }

        public decimal AmbientPaMax { get; set; }

        public decimal ChargeMin { get; set; }

        public decimal SamplePplMax { get; set; }

        public decimal Lph2Low { get; set; }

        public decimal FidExternalMin { get; set; }

        public decimal Hph2Min { get; set; }

        public decimal PaPerPpmMin { get; set; }

        public decimal FidInternalMax { get; set; }

        public decimal SolCurrentMin { get; set; }

        public decimal ChargeMax { get; set; }

        public decimal FidExtermalMax { get; set; }

        public decimal Hph2Max { get; set; }

        public decimal Lph2High { get; set; }

        public decimal GlowCurrentMin { get; set; }

        public decimal CombustionPressureLow { get; set; }

        public decimal CombustionPplMax { get; set; }

        public decimal PaPerPpmMax { get; set; }

        public decimal AmbientPaMin { get; set; }

        public decimal CombustionPplMin { get; set; }

        public decimal CombustionPressureHigh { get; set; }

        /// <summary>
        /// These last values stand alone rather than forming Min/Max or Low/High pairs.
        /// </summary>
        public decimal PressureStabilizationTime { get; set; }

        public decimal GlowPowerLevel { get; set; }

        public decimal MinFilterVacOffset { get; set; }

        public decimal NoFilterDelta { get; set; }

        public decimal BatteryVoltShip30 { get; set; }

        public decimal BatteryVoltShip50 { get; set; }
    }
}
