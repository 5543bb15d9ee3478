/*
 * Plain data carriers for values read from or sent to a unit: calibration points, shutdown
 * thresholds, auto-ignition settings, battery state, pump closed-loop control, DDC114 and FID
 * filtering settings, and drift flags. None holds logic; every property is a public get-set
 * auto-property, so callers fill and read them freely. Phx21, Phx21Status and TvaMessage have no
 * members.
 */
namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// One calibration point stored on a unit.
    /// </summary>
    public class PpmCalibrationInfo
    {
        public int Index { get; set; }
        public bool IsValid { get; set; }
        public float Ppm { get; set; }
        public int FidCurrent { get; set; }
        public float H2Pressure { get; set; }
        public bool IsFactoryCal { get; set; }
        /// <summary>
        /// Kept as a string, not a DateTime, so its format is whatever the producer wrote.
        /// </summary>
        public string Timestamp { get; set; }
    }

    public class ShutdownThresholds
    {
        public decimal P2InL { get; set; }
        public decimal P2InH { get; set; }
        public decimal P2InHMin { get; set; }
        public decimal P2InHMax { get; set; }
    }

    public class AutoIgnitionParameters
    {
        public double SampleSetpoint { get; set; }
        public double CombustionSetpoint { get; set; }
        public double LPH2Setpoint { get; set; }
        public double PressureStableTimeout { get; set; }
        public double SampleStablePressureTol { get; set; }
        public double CombustionStablePressureTol { get; set; }
        public double LPH2StableTol { get; set; }
        public double GlowPlugPowerLevel { get; set; }
        public double CombustionOffTime { get; set; }
        public double GlowPlugDuration { get; set; }
        public double IgnitionTimeout { get; set; }
        public double MinTempRise { get; set; }
        public double CombustionSlope { get; set; }
    }

    public class BatteryInfo
    {
        /// <summary>
        /// Charge is a double and Status is free text, with no fixed set of values.
        /// </summary>
        public double Charge { get; set; }
        public string Status { get; set; }
    }

    public class ClosedLoopControlParams
    {
        /// <summary>
        /// Only Target is nullable, so it can be absent while the gains and offset always hold a
        /// value.
        /// </summary>
        public double? Target { get; set; }
        public int P { get; set; }
        public int I { get; set; }
        public int D { get; set; }
        public double ZO { get; set; }
        public int FF { get; set; }
    }

    public class DDC114Params
    {
        public int Range { get; set; }
        /// <summary>
        /// Nullable while Range is not, so an unset integration time stays distinct from zero.
        /// </summary>
        public int? Integusec { get; set; }
        public bool Subtraction { get; set; }
        public bool TestPin { get; set; }
    }

    public class FIDFilteringParams
    {
        public double IIR { get; set; }
        public int Average { get; set; }
    }

    public class DriftInfo
    {
        public bool AdjZ { get; set; }
        public bool AdjA { get; set; }
    }

    public class Phx21
    {
    }

    public class Phx21Status
    {
    }

    public class TvaMessage
    {
    }
}
