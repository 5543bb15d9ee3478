/*
 * Holds per-unit configuration as a SQLite row keyed by the phx42 serial number, plus two small
 * models for user certification data and a stored login. Nearly every member is a plain
 * auto-property copied to and from storage. The battery fuel settings are the exception: they are
 * persisted as a raw JSON string and read back through a computed dictionary that SQLite skips.
 * Two P1InH limits carry non-zero defaults, so a freshly constructed instance already has them set
 * before any values are loaded.
 */
using Newtonsoft.Json;
using Phx42.Services;
using SQLite;
using System;
using System.Collections.Generic;

namespace Phx42.Models
{
    public class UnitSettings
    {
        public string EwId { get; set; }

        /// <summary>
        /// The serial is the table key, so each serial maps to at most one stored row, and
        /// IUnitSettingsRepository.GetBySerial looks rows up by it.
        /// </summary>
        [PrimaryKey]
        public string Phx42SerialNumber { get; set; }

        public decimal SampleSetpoint { get; set; }
        public decimal CombustionSetpoint { get; set; }
        public decimal Lph2Setpoint { get; set; }
        public decimal P2InLow { get; set; }
        public decimal P2InHigh { get; set; }
        public int HighCalPpm { get; set; }
        public decimal HighCalPa { get; set; }
        public decimal Lph2Stabilization { get; set; }
        public bool EnableClipping { get; set; }
        public string BatterySerialNumber { get; set; }
        public DateTime VersionDate { get; set; }
        public DateTime HighCalDate { get; set; }

        public bool H2TargetCompIsCase { get; set; }
        public decimal H2TargetCompRef { get; set; }
        public decimal H2TargetCompPos { get; set; }
        public decimal H2TargetCompNeg { get; set; }

        public bool P1TargetCompIsCase { get; set; }
        public decimal P1TargetCompRef { get; set; }
        public decimal P1TargetCompPos { get; set; }
        public decimal P1TargetCompNeg { get; set; }

        public bool P2TargetCompIsCase { get; set; }
        public decimal P2TargetCompRef { get; set; }
        public decimal P2TargetCompPos { get; set; }
        public decimal P2TargetCompNeg { get; set; }

        public int P1P { get; set; }
        public int P1I { get; set; }
        public int P1D { get; set; }
        public decimal P1Ofs { get; set; }
        public int P1FF { get; set; }

        public int P2P { get; set; }
        public int P2I { get; set; }
        public int P2D { get; set; }
        public decimal P2Ofs { get; set; }
        public int P2FF { get; set; }

        public int CaseRPull { get; set; }
        public int CaseR25 { get; set; }
        public int CaseB { get; set; }
        public int ChamberRPull { get; set; }
        public int ChamberR25 { get; set; }
        public int ChamberB { get; set; }

        public int H2Backlash { get; set; }
        public int H2Steps { get; set; }
        public int H2Speed { get; set; }

        public int DDCRange { get; set; }
        public int DDCInt { get; set; }
        public bool DDCSubtraction { get; set; }
        public bool DDCTest { get; set; }
        public decimal FilterIIR { get; set; }
        public int FilterAvg { get; set; }

        /// <summary>
        /// Ignore keeps this computed view out of the table; only BatteryFuelSettingsStr is stored,
        /// and this property has no setter.
        /// </summary>
        [Ignore]
        public Dictionary<string, string> BatteryFuelSettings
        {
            get
            {
                // A missing JSON string yields null instead of being handed to the deserializer.
                if (BatteryFuelSettingsStr == null)
                {
                    return null;
                }

                // The string is parsed again as EWService.BattFuelType on every read, and only the
                // first battParams entry is returned, so battParams must hold at least one entry.
                return JsonConvert.DeserializeObject<EWService.BattFuelType>(BatteryFuelSettingsStr).battParams[0];
            }
        }
        public bool Adjz { get; set; }
        public bool Adja { get; set; }
        public int TimeNeg { get; set; }
        public bool SetBatteryMax { get; set; }
        public string Mac { get; set; }
        public bool NoFilterCheck { get; set; }
        public bool LowRangeMode { get; set; }
        public DateTime DateLastCal { get; set; }
        public string Firmware { get; set; }
        public int RCnt { get; set; }
        public int RDelta { get; set; }
        public int DelayBeforeCal { get; set; }
        public decimal ChamberOverTempLimit { get; set; }
        /// <summary>
        /// These initial values hold for new instances; a JSON deserialize whose input lacks the
        /// field keeps them, for example P1InHMax stays 2.2.
        /// </summary>
        public decimal P1InHMin { get; set; } = -1m;
        public decimal P1InHMax { get; set; } = 2.2m;
        public bool ResetP2InH { get; set; }
        public bool EnableCode24 { get; set; }
        public decimal LowVoltageShutdown { get; set; }
        public int WarmupTime { get; set; }
        public decimal LPH2Tolerance { get; set; }
        public decimal P1NLSelfCheck { get; set; }

        public bool PegControl { get; set; }
        public bool PegTgtPa { get; set; }
        public int PegTgt { get; set; }
        public int PegTemp { get; set; }
        public int PegPa { get; set; }

        public decimal PumpB { get; set; }
        public decimal GlowPlug { get; set; }
        public decimal MinTemp { get; set; }
        public decimal SamplePumpStabilization { get; set; }
        public decimal CombustionPumpStabilization { get; set; }
        public decimal CombustionPumpOff { get; set; }

        public decimal IgnitionTimer { get; set; }

        /// <summary>
        /// Raw JSON text that backs BatteryFuelSettings; changing its format means changing the
        /// BattFuelType shape parsed above.
        /// </summary>
        public string BatteryFuelSettingsStr { get; set; }

        public decimal BarometerFactor { get; set; }        
    }


    /// <summary>
    /// Each certification flag is paired with a DateTime; an unset date reads as DateTime.MinValue
    /// because DateTime is a value type.
    /// </summary>
    public class UserInfo
    {
		public bool Phx42Lvl1Cert { get; set; }
		public DateTime Phx42Lvl1CertDate { get; set; }
		public bool Phx42DiagCert { get; set; }
		public DateTime Phx42DiagCertDate { get; set; }
		public bool Phx21Lvl1Cert { get; set; }
		public DateTime Phx21Lvl1CertDate { get; set; }
	}

	/// <summary>
	/// Stored login record keyed by an integer Id, so rows that share an Id occupy the same key.
	/// </summary>
	public class UserPass
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public DateTime Date { get; set; }
    }
}
