/*
 * The contract that a phx21 and a phx42 share on top of IAnalyzerDeviceService: site and log
 * paths, polled data through PhxDataPolled, one-off reads, ignition, pump and solenoid switches,
 * calibration table management and raw access to the battery fuel-gauge chip. Readings come back
 * as string dictionaries whose keys differ by model; PropertySelector.GetPropertyName maps a
 * generic key to the one a given unit uses.
 */
using System;
using System.Collections.Generic;
using Cyvotro.Common.Services;

namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// A phx21 or phx42 analyzer.
    /// </summary>
    public interface IPhxDeviceService : IAnalyzerDeviceService
    {
        string Site { get; set; }

        string LogFilepath { get; }

        string DebugLogFilepath { get; }

        event EventHandler<DataPolledEventArgs> PhxDataPolled;

        /// <summary>
        /// Returns the type PhxDataPolled carries, the readings dictionary plus PPM, for a single
        /// read.
        /// </summary>
        DataPolledEventArgs GetStatus();

        Dictionary<string, string> GetData();

        float GetPpm();

        string GetFirmwareVersion();

        void ConfigureLogging();

        void WriteToPhxLog(string text);

        void StartPollingData(int interval = 333);

        /// <summary>
        /// Ignites with glow plug B instead of A when useGlowPlugB is set.
        /// </summary>
        void Start(bool useGlowPlugB);

        void Stop();

        void IgniteGlowPlug1(int i);

        void IgniteGlowPlug2(int i);

        void TurnOnPump();

        void TurnOffPump();

        void SetSolenoidAOn();

        void SetSolenoidAOff();

        void SetSolenoidBOn();

        void SetSolenoidBOff();

        PpmCalibrationInfo[] GetAllCalibrations();

        void SetCalibrationAtIndex(int ppm, decimal pa, int index, string timestamp, bool persist);

        void GenerateCalibration(float ppmtenths);

        void DeleteCalEntryRange(float minPpm, float maxPpm, bool includePers = false);

        void DeleteCalibrations();

        void WriteToBatteryFuelGaugeChip(int address, string hexData);

        string ReadFromBatteryFuelGaugeChip(int address, int count);
    }
}
