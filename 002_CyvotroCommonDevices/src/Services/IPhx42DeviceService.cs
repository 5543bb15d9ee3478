/*
 * Extends the shared phx contract with phx42-only control: polling of chosen data groups, reading
 * logs and updating firmware with progress events, ignition, clock and parameter version, shutdown
 * thresholds, auto-ignition, drift, pump and H2 closed-loop control, and heater, thermistor,
 * needle valve, DDC114 and FID filter settings. Several settings come as overloads of different
 * width, such as SetShutdownThresholds, SetDriftInfo and SetH2Clc. Several setters take nullable
 * arguments. Getters return the Models classes, and four setters also return one: both pump CLC
 * setters, SetDDC114Params and SetFIDOutputFilteringParams.
 */
using System;
using System.Collections.Generic;

namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// A phx42 analyzer: what only the phx42 offers.
    /// </summary>
    public interface IPhx42DeviceService : IPhxDeviceService
    {
        string MacAddress { get; }

        int PpmAverageCount { get; set; }

        event EventHandler<UpdateFirmwareEventArgs> UpdateFirmwareProgress;

        event EventHandler<GetLogsProgressEventArgs> GetLogsProgress;

        /// <summary>
        /// Adds a flag for each data group to the inherited StartPollingData(interval = 333), but
        /// has no default interval, so every argument must be given.
        /// </summary>
        void StartPollingData(int interval, bool pollBattery, bool pollReadings, bool pollDriveLevels, bool pollFIDReadings);

        void StopPollingData();

        void StopPollingSpecificData(string dataType);

        /// <summary>
        /// maxLog defaults to 500 and delayBetweenMessages to 300. GetLogsProgress reports how far
        /// the read has gone as a fraction from 0 to 1.
        /// </summary>
        string GetLogs(int maxLog = 500, int delayBetweenMessages = 300);

        bool Ignite();

        void Unignite();

        void TurnOff();

        void SetTime(DateTime currentDateTime);

        DateTime ReadParamVersion();

        void SetParamVersion(DateTime versionDate);

        void SetBluetoothName(string name);

        string GetBatterySN();

        BatteryInfo GetBatteryInfo();

        Dictionary<string, string> GetDriveLevels();

        /// <summary>
        /// Takes the whole firmware image as one byte array; UpdateFirmwareProgress reports text
        /// messages rather than a number.
        /// </summary>
        void UpdateFirmware(byte[] firmwareFileBytes);

        ShutdownThresholds GetShutdownThresholds();

        /// <summary>
        /// A null leaves that threshold as it is on the unit.
        /// </summary>
        void SetShutdownThresholds(decimal? p2InLow, decimal? p2InHigh = null, decimal? chamber = null, decimal? fDelta = null, decimal? fOff = null, bool? enable24 = null);

        /// <summary>
        /// The wider overload adds p1InHMin, p1InHMax and lowVoltageShutdown, and none of its
        /// arguments has a default.
        /// </summary>
        void SetShutdownThresholds(decimal? p2InLow, decimal? p2InHigh, decimal? p1InHMin, decimal? p1InHMax, decimal? chamber, decimal? fDelta, decimal? fOff, bool? enableCode24, decimal? lowVoltageShutdown);

        AutoIgnitionParameters GetAutoIgnitionParameters();

        void SetAutoIgniteParameters(double aset, double bset, double hset, double prtime, double atol, double btol, double htol, double gppwr, double bpause, double gpdur, double igtime, double minrise, double bslope);

        DriftInfo GetDriftInfo();

        void SetDriftInfo(bool adjz, bool adja);

        void SetDriftInfo(bool adjz, bool adja, int zCal);

        void SetDriftInfo(bool adjz, bool adja, double? timeNeg, double? paAdj);

        void SetPegControl(bool? control, bool? tgtPa, int? tgt, int? pa, int? temp);

        void SetH2Clc(bool? enable, decimal? low = null, decimal? high = null, int? distance = null, int? speed = null, double? tolerance = null, double? tgt = null);

        void SetH2Clc(int unitSettingsH2Speed, int unitSettingsH2Steps);

        ClosedLoopControlParams SetSamplePumpCLCParams(double? target, int p, int i, int d, double offset, int ff);

        ClosedLoopControlParams SetCombustionPumpCLCParams(double? target, int p, int i, int d, double offset, int ff);

        void SetSamplePumpLevel(double level);

        void SetCombustionPumpLevel(double level);

        void SetSamplePumpCLCOn();

        void SetSamplePumpCLCOff();

        void SetCombustionPumpOn();

        void SetCombustionPumpOff();

        void SetLPH2On();

        void SetLPH2Off();

        void SetSolenoid(bool enabled);

        void SetHeaterDrive(double percent);

        void SetCaseThermConstants(int rp, int r25, int b);

        void SetChamberThermConstants(int rp, int r25, int b);

        void SetNeedleValveBacklash(int backlash);

        void MoveNeedleValve(int step, int rate);

        DDC114Params SetDDC114Params(int? range, int? integusec, bool? subtraction, bool? testPin);

        /// <summary>
        /// riseCount and riseDelta default to 0 and have no field in the returned
        /// FIDFilteringParams, which holds only IIR and Average.
        /// </summary>
        FIDFilteringParams SetFIDOutputFilteringParams(double iir, int avg, int riseCount = 0, int riseDelta = 0);

        void SetLowRangeMode(bool enable);

        void SetH2TargetComp(bool isCase, double refNum, double pos, double neg);

        void SetP1TargetComp(bool isCase, double refNum, double pos, double neg);

        void SetP2TargetComp(bool isCase, double refNum, double pos, double neg);

        void SetBarometerFactor(decimal factor);

        void SetWarmupTime(int seconds);

        void PulseGlowPlug(decimal durationSeconds, decimal powerPct);
    }
}
