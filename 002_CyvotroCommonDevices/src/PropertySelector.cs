namespace Cyvotro.Common.Devices
{
    public static class PropertySelector
    {
        public const string PPM = "PPM";
        public const string LPH2 = "LPH2";
        public const string HPH2 = "HPH2";
        public const string H2TGT = "H2TGT";
        public const string BatteryCharge = "BatteryCharge";
        public const string BatteryStatus = "BatteryStatus";
        public const string BatteryVoltage = "BatteryVoltage";
        public const string InternalTemp = "InternalTemp";
        public const string IsIgnited = "IsIgnited";
        public const string PumpPower = "PumpPower";

        /// <summary>
        /// The key under which the unit named phxName reports the generic reading name. A phx42
        /// reports the generic names; a phx21 (a name beginning "phx21") reports PPM as "Ppm",
        /// the H2 tank pressure as "TankPressure" and its battery as "BatteryVoltage".
        /// </summary>
        public static string GetPropertyName(string phxName, string name)
        {
            if (phxName == null || !phxName.ToLowerInvariant().StartsWith("phx21"))
            {
                return name;
            }

            switch (name)
            {
                case PPM:
                    return "Ppm";
                case HPH2:
                    return "TankPressure";
                case BatteryCharge:
                    return BatteryVoltage;
                default:
                    return name;
            }
        }
    }
}
