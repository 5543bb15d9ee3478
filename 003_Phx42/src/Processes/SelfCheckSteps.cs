/*
 * Holds the labels for each self check step as pairs of text: the first item is the AppResources
 * property in whatever culture it resolves to, and the second is the same resource read explicitly
 * for "en-US" through ResourceManager.GetString. Each pair is a static readonly field, so both
 * strings are fixed once, when the class is first initialized; a later culture change does not
 * update them. The second item is a language-fixed copy of the step name for storage next to the
 * displayed text. SelfCheckError pairs a nullable numeric id with its text.
 */
using System.Globalization;
using System.Text;
using Phx42.Resources;

namespace Phx42.Processes
{
    /// <summary>
    /// Handles the static information need to display and store self check progress.
    /// </summary>
    public static class SelfCheckSteps
    {
        /// <summary>
        /// Text and a resource to read in Phx self check steps data.
        /// </summary>

        public static readonly (string, string) BatterySerial = (AppResources.BatterySerial, AppResources.ResourceManager.GetString(nameof(BatterySerial), 
                CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// nameof(Battery) gives the field's own name, "Battery", as the lookup key, so this works
        /// only because the field and the resource share a name; renaming the field changes the
        /// key.
        /// </summary>
        public static readonly (string, string) Battery = (AppResources.Battery, AppResources.ResourceManager.GetString(nameof(Battery), 
                CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// Same pattern as Battery: the key comes from the field name, so the field and resource
        /// names must stay equal.
        /// </summary>
        public static readonly (string, string) Charge = (AppResources.Charge, AppResources.ResourceManager.GetString(nameof(Charge),
                CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The field name differs from the resource name, so the key is taken from
        /// nameof(AppResources.GlowDisk); nameof(GlowPlug) would ask for "GlowPlug", and GetString
        /// returns null for a key it cannot find.
        /// </summary>
        public static readonly (string, string) GlowPlug = (AppResources.GlowDisk, AppResources.ResourceManager.GetString(nameof(AppResources.GlowDisk),
                CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) Heater = (AppResources.Heater, AppResources.ResourceManager.GetString(nameof(Heater),
                CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) Solenoid = (AppResources.Solenoid, AppResources.ResourceManager.GetString(nameof(Solenoid),
            CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The tuple items are unnamed, so callers read Item1 for the displayed text and Item2 for
        /// the en-US text.
        /// </summary>
        public static readonly (string, string) InternalTemp = (AppResources.InternalTemp, AppResources.ResourceManager.GetString
        (nameof(InternalTemp), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) CaseTemp = (AppResources.CaseTemp, AppResources.ResourceManager.GetString
        (nameof(CaseTemp), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) HPH2 = (AppResources.HPH2, AppResources.ResourceManager.GetString
            (nameof(HPH2), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The key is the field name "TurnOnSolAndLPH2", which here equals the resource name.
        /// </summary>
        public static readonly (string, string) TurnOnSolAndLPH2 = (AppResources.TurnOnSolAndLPH2,
            AppResources.ResourceManager.GetString(nameof(TurnOnSolAndLPH2), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) LPH2Psi = (AppResources.LPH2Psi,
            AppResources.ResourceManager.GetString(nameof(LPH2Psi), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) LPH2Stabilization = (AppResources.LPH2Stabilization,
            AppResources.ResourceManager.GetString(nameof(LPH2Stabilization), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The field is TurnOnSamplePumpCLC but the resource is TurningOnSamplePump, so the key
        /// comes from the AppResources member, as for GlowPlug.
        /// </summary>
        public static readonly (string, string) TurnOnSamplePumpCLC = (AppResources.TurningOnSamplePump, AppResources.ResourceManager.GetString
        (nameof(AppResources.TurningOnSamplePump), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) SamplePressure = (AppResources.SamplePressure, AppResources.ResourceManager.GetString
        (nameof(SamplePressure), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The casing differs: the field is SamplePpl and the resource is SamplePPL, so
        /// nameof(SamplePpl) would not match and the AppResources name is used.
        /// </summary>
        public static readonly (string, string) SamplePpl = (AppResources.SamplePPL, AppResources.ResourceManager.GetString
        (nameof(AppResources.SamplePPL), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The key is SamplePumpShutdownBlockProbe, taken from AppResources, not the shorter field
        /// name.
        /// </summary>
        public static readonly (string, string) SamplePumpShutDown = (AppResources.SamplePumpShutdownBlockProbe, AppResources.ResourceManager.GetString
        (nameof(AppResources.SamplePumpShutdownBlockProbe), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) CombustionPumpOn = (AppResources.TurningOnCombustionPump, AppResources.ResourceManager.GetString
        (nameof(AppResources.TurningOnCombustionPump), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) CombustionPpl = (AppResources.CombustionPPL, AppResources.ResourceManager.GetString
        (nameof(AppResources.CombustionPPL), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// This field and CombustionPressure in AppResources share a name, so
        /// nameof(CombustionPressure) resolves to the field and still yields the right key.
        /// </summary>
        public static readonly (string, string) CombustionPressure = (AppResources.CombustionPressure, AppResources.ResourceManager.GetString
        (nameof(CombustionPressure), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) TurnOffLPH2 = (AppResources.TurningOffLPH2, AppResources.ResourceManager.GetString
        (nameof(AppResources.TurningOffLPH2), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) Ignite = (AppResources.Ignite, AppResources.ResourceManager.GetString
        (nameof(Ignite), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The field is AmbientPa, while the resource is AmbientPicoAmps, which is the key used
        /// here.
        /// </summary>
        public static readonly (string, string) AmbientPa = (AppResources.AmbientPicoAmps, AppResources.ResourceManager.GetString
        (nameof(AppResources.AmbientPicoAmps), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) FiveMinWarmup = (AppResources.FiveMinWarmup, AppResources.ResourceManager.GetString
        (nameof(FiveMinWarmup), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The key is ApplyGasCountDown, taken from AppResources; the field reverses the word
        /// order.
        /// </summary>
        public static readonly (string, string) CountDownApplyGas = (AppResources.ApplyGasCountDown, AppResources.ResourceManager.GetString
            (nameof(AppResources.ApplyGasCountDown), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The key is LeaveGasOnFor30Seconds, taken from AppResources rather than from the field
        /// name.
        /// </summary>
        public static readonly (string, string) Wait30RecordPa = (AppResources.LeaveGasOnFor30Seconds, AppResources.ResourceManager.GetString
            (nameof(AppResources.LeaveGasOnFor30Seconds), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) RemoveGas = (AppResources.RemoveGas, AppResources.ResourceManager.GetString
            (nameof(RemoveGas), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The field is TwoMinuteLog and the key is TwoMinutesIdle.
        /// </summary>
        public static readonly (string, string) TwoMinuteLog = (AppResources.TwoMinutesIdle, AppResources.ResourceManager.GetString
            (nameof(AppResources.TwoMinutesIdle), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The key is CheckingPaRatioToPpm, taken from AppResources.
        /// </summary>
        public static readonly (string, string) PaPerPpm = (AppResources.CheckingPaRatioToPpm, AppResources.ResourceManager.GetString
            (nameof(AppResources.CheckingPaRatioToPpm), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) TurnOffSamplePump = (AppResources.TurningOffSamplePump, AppResources.ResourceManager.GetString
            (nameof(AppResources.TurningOffSamplePump), CultureInfo.GetCultureInfo("en-US")));

        public static readonly (string, string) TurnOffCombustionPump = (AppResources.TurningOffCombustionPump, AppResources.ResourceManager.GetString
            (nameof(AppResources.TurningOffCombustionPump), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// Unlike the other entries, both items are the same literal text, so this label reads the
        /// same in every culture and makes no resource lookup.
        /// </summary>
        public static readonly (string, string) ReportPhxs = ("Completing self check.  Please wait.", "Completing self check.  Please wait.");

        /// <summary>
        /// The key is CheckingSamplePumpAt1, taken from AppResources.
        /// </summary>
        public static readonly (string, string) SamplePumpTo1Perc = (AppResources.CheckingSamplePumpAt1, AppResources.ResourceManager.GetString
            (nameof(AppResources.CheckingSamplePumpAt1), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The key comes from the field name, as for Battery, so "NoFilterCheck" must exist as a
        /// resource name.
        /// </summary>
        public static readonly (string, string) NoFilterCheck = (AppResources.NoFilterCheck, AppResources.ResourceManager.GetString
            (nameof(NoFilterCheck), CultureInfo.GetCultureInfo("en-US")));

        /// <summary>
        /// The key is CheckingCombustionPumpAt1, taken from AppResources like its sample pump
        /// counterpart SamplePumpTo1Perc.
        /// </summary>
        public static readonly (string, string) CombustionPumpTo1Perc = (AppResources.CheckingCombustionPumpAt1, AppResources.ResourceManager.GetString
            (nameof(AppResources.CheckingCombustionPumpAt1), CultureInfo.GetCultureInfo("en-US")));
    }

    /// <summary>
    /// An error that has appeared during the self check
    /// </summary>
    public class SelfCheckError
    {
        /// <summary>
        /// Id of the error as is stored in the Phx memory.
        /// </summary>
        public int? Id
        { get; set; }

        /// <summary>
        /// Text associated with the error
        /// </summary>
        public string ErrorText
        { get; set; }
    }
}
