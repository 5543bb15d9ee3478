/*
 * Each constant's value equals its own name. Nine of them match a PropertySelector constant
 * character for character: PPM, LPH2, HPH2, H2TGT, the three battery keys, InternalTemp and
 * IsIgnited. So the unchanged key that GetPropertyName returns for a non-phx21 unit can be used
 * directly as one of these. PumpPower has no counterpart here, and keys such as PPMAverage, the
 * pressures and the temperatures appear only here.
 */
namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// The reading keys a phx42 reports; each field's name is its key.
    /// </summary>
    public static class Phx42PropNames
    {
        public const string PPM = "PPM";
        public const string PPMAverage = "PPMAverage";
        public const string LPH2 = "LPH2";
        public const string HPH2 = "HPH2";
        public const string H2TGT = "H2TGT";
        public const string BatteryCharge = "BatteryCharge";
        public const string BatteryStatus = "BatteryStatus";
        public const string BatteryVoltage = "BatteryVoltage";
        public const string InternalTemp = "InternalTemp";
        public const string ExternalTemp = "ExternalTemp";
        public const string CaseTemp = "CaseTemp";
        public const string SamplePressure = "SamplePressure";
        public const string CombustionPressure = "CombustionPressure";
        public const string SamplePPL = "SamplePPL";
        public const string CombustionPPL = "CombustionPPL";
        public const string Vacuum = "Vacuum";
        public const string NeedleValve = "NeedleValve";
        public const string PicoAmps = "PicoAmps";
        public const string Current = "Current";
        public const string Solenoid = "Solenoid";
        public const string IsIgnited = "IsIgnited";
        /// <summary>
        /// Like every value DataPolledEventArgs carries, this one is a string, so its format rests
        /// on the producer.
        /// </summary>
        public const string Timestamp = "Timestamp";
    }
}
