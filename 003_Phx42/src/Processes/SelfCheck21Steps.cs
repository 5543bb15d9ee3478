/*
 * Display strings for self-check steps held as const fields; the compiler copies const values into
 * each calling assembly, so a change needs callers rebuilt.
 */
namespace Phx42.Processes
{
    public static class SelfCheck21Steps
    {
        public const string BatteryVoltage = "Battery Voltage";
        public const string HydrogenLevel = "Hydrogen Level";
        public const string TurnOnPump = "Turning on Pump";
        public const string Ppl = "PPL";
        public const string Lph2 = "LPH2";
        public const string PumpShutdown = "Pump Shutdown. Please block the probe.";
        public const string GlowPlug1 = "Glow Plug 1";
        public const string GlowPlug2 = "Glow Plug 2";
    }
}
