using DryIoc;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace Phx42.Services
{
    /// <summary>
    /// Mock device service for a ppxs - used for testing UI functionality having nothing to do with the actual device.
    /// </summary>
    public class MockPhx21DeviceService : IPhxDeviceService
    {
        private Task pollingTask;
        private bool isPolling;
        private Dictionary<string, string> currentDataDict = new Dictionary<string, string>();
        private Dictionary<string, string> battSettings = new Dictionary<string, string>();

        private bool solBOn = true;
        private bool solAOn = true;
        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }
        public string SerialNumber => Name;

        public MockPhx21DeviceService(string name)
        {
            Name = name;
            MacAddress = "0123456789";
            // Requires IFileManager to be registered in StaticData.Container, since Resolve is
            // reached before any other setup.
            var fileManager = StaticData.Container.Resolve<IFileManager>();
            var logFilepath = Path.Combine(fileManager.DataDirectory, name + "_test.log");
            LogFilepath = logFilepath;
            DebugLogFilepath = Path.Combine(fileManager.DataDirectory, name + "_debug_test.log");
            // A failure to create either log file is swallowed. LogFilepath and DebugLogFilepath
            // are still set to paths that may not exist.
            try
            {
                fileManager.CreateFile(logFilepath);
                fileManager.CreateFile(DebugLogFilepath);
            }
            catch (Exception ex)
            {

            }

            // The seed comes from the current millisecond (0–999), so instances built in the same
            // millisecond produce the same values. Next(0, 10) yields 0 to 9, because the upper
            // bound is exclusive.
            var rand = new Random(DateTime.Now.Millisecond);
            currentDataDict["IsIgnited"] = "true";
            currentDataDict["PicoAmps"] = rand.Next(0, 10).ToString();
            currentDataDict["CombustionPPL"] = rand.Next(0, 10).ToString();
            currentDataDict["SamplePPL"] = rand.Next(0, 10).ToString();
            currentDataDict["Timestamp"] = DateTime.Now.ToString();
            // Battery charge is a constant "8" here and in every polling tick.
            currentDataDict["BatteryCharge"] = (8).ToString();
            currentDataDict["LPH2"] = rand.Next(0, 10).ToString();
            currentDataDict["HPH2"] = rand.Next(0, 100).ToString();
            currentDataDict["Vacuum"] = rand.Next(0, 100).ToString();
            currentDataDict["NeedleValve"] = rand.Next(0, 100).ToString();
            currentDataDict["BatteryStatus"] = "Discharging";

        }

        public string GetLogsFrom(DateTime dateTime)
        {
            return "logs";
        }
        public string GetLogs(int maxLog = 500, int delayBetweenMessages = 300)
        {
            return "logs";
        }
        public string GetLogs()
        {
            return "logs";
        }
        /// <summary>
        /// Leaves Name, both log paths and MacAddress null and the data dictionary empty until
        /// polling starts, so SerialNumber is null in the polling keys.
        /// </summary>
        public MockPhx21DeviceService()
        {
        }
        /// <summary>
        /// Of the events declared in this class, only Connected, PhxDataPolled and
        /// WriteFlashProgress are ever raised, plus StatusChanged through OnStatusChanged.
        /// </summary>
        public event ConnectedHandler Connected;
        public event DisconnectedHandler Disconnected;
        public event ReconnectingHandler Reconnecting;
        public event ReconnectSuccessHandler ReconnectSuccess;
        public event EventHandler StatusChanged;
        public string Status { get; }
        public bool IsConnected { get; set; }
        public DeviceType DeviceType => DeviceType.PHX;
        public event EventHandler<Cyvotro.Common.Devices.ErrorEventArgs> Error;
        public event EventHandler<CommandErrorEventArgs> CommandError;
        public event EventHandler<UpdateFirmwareEventArgs> UpdateFirmwareProgress;
        public event EventHandler<GetLogsProgressEventArgs> GetLogsProgress;

        /// <summary>
        /// Unlike the three-argument overload, this one does not raise Connected.
        /// </summary>
        public void Connect(int hourOffset, string loggingDirectory)
        {
            IsConnected = true;
        }
        public void Connect(string application = "",string user = "",string site = "")
        {
            IsConnected = true;
            Connected?.Invoke(new DeviceEventArgs(this));
        }
        public void Disconnect()
        {
            IsConnected = false;
            // Blocks the calling thread for five seconds after IsConnected is already false.
            // Disconnected is never raised here.
            Task.Delay(5000).Wait();
        }
        public int SignalStrength { get; set; }
        public string Application { get; set; }
        public string User { get; set; }
        public string Site { get; set; }
        public string MacAddress { get; protected set; }
        public double LastBackgroundReading { get; set; }
        /// <summary>
        /// The interface allows null, but assigning null through it throws
        /// InvalidOperationException from Value.
        /// </summary>
        double? IAnalyzerDeviceService.LastBackgroundReading
        {
            get => LastBackgroundReading;
            set => LastBackgroundReading = value.Value;
        }
        public event ReadingUpdatedHandler ReadingUpdated;
        public string LogFilepath { get; protected set; }
        public string DebugLogFilepath { get; }
        public bool IsRunning { get; set; }
        public bool IsReconnecting => false;

        public void ConfigureLogging() { }
        public void ConfigureLogging(string loggingDirectory) { }

        public void UseScheduler(Cyvotro.Common.RepeatedTaskScheduler scheduler) { }

        /// <summary>
        /// The interval is ignored; polling always uses the fixed 200 ms delay.
        /// </summary>
        public void StartPollingData(int interval = 333)
        {
            StartPollingData();
        }
        public void StartPollingData()
        {
            if (pollingTask != null)
            {
                isPolling = false;
            }
            pollingTask = new Task(() =>
            {
                isPolling = true;
                // start overwriting current data dict randomly to show user output in ui
                var rand = new Random(DateTime.Now.Millisecond);
                while (isPolling)
                {
                    // Follows IsRunning, so Start and Stop show up as ignition on the next tick.
                    currentDataDict["IsIgnited"] = IsRunning ? "true" : "false";
                    // These keys are qualified by the serial number through PropertySelector.
                    // "IsIgnited" and "PumpPower" are also written as plain keys, so the
                    // dictionary holds both forms side by side with the plain keys set in the
                    // constructor.
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, PropertySelector.LPH2)] = rand.Next(0, 10).ToString(); // this doesn't matter since we're using default chart
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, PropertySelector.HPH2)] = (1200).ToString();
                    currentDataDict["PumpPower"] = (1212).ToString();

                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, PropertySelector.PPM)] = (111).ToString();
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, PropertySelector.BatteryCharge)] = "8";
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, "ChamberOuterTemp")] = "8";
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, "SamplePressure")] = "8";
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, "AirPressure")] = "8";
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, "ThermoCouple")] = "8";
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, "SystemCurrent")] = "8";
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, "PumpPower")] = "8";
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, "IsPumpAOn")] = true.ToString();
                    // The solenoid flags start true and change only through SetSolenoidA/B On/Off.
                    // The next tick reports the change.
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, "IsSolenoidAOn")] = solAOn.ToString();
                    currentDataDict[PropertySelector.GetPropertyName(SerialNumber, "IsSolenoidBOn")] = solBOn.ToString();

                    // GetData returns this same dictionary, and the polling task keeps writing to
                    // it on its own thread while listeners and GetData callers read it.
                    OnPhxDataPolled(new DataPolledEventArgs(currentDataDict, 111));
                    // Waits 200 ms between ticks, so readings refresh five times per second
                    // whatever interval the caller asked for. The wait blocks the task's thread
                    // rather than yielding.
                    Task.Delay(200).Wait();
                }
            });
            pollingTask.Start();
        }

        public void StopPollingData()
        {
            // Only clears the flag. The loop ends after its current pass, up to about 200 ms
            // later, and this call does not wait for it.
            isPolling = false;
        }
        
        public Cyvotro.Common.Services.ITimeMongerService TimeMongerService { get; set; }
        public void SetParamVersion(DateTime versionDate) { }
        public void SetShutdownThresholds(decimal? p2InLow, decimal? p2InHigh, decimal? chamber, decimal? fDelta, decimal? fOff, bool? enable24) { }
        
        public void SetShutdownThresholds(decimal? p2InLow, decimal? p2InHigh, decimal? chamber, decimal? fDelta, decimal? fOff, bool? enableCode24, decimal? lowVoltageShutdown) { }

        public void SetShutdownThresholds(decimal p2InLow, decimal p2InHigh, decimal chamberOverTempLimit) { }

        public void SetShutdownThresholds(decimal p2InLow, decimal chamberOverTempLimit) { }

        public ShutdownThresholds GetShutdownThresholds()
        {
            return new ShutdownThresholds();
        }

        public void SetH2ClcOn(decimal low, decimal high, int speed, int distance)
        {
            
        }

        public void AbortAutoIgnition()
        {
            
        }

        public void SetTime(DateTime currentDateTime)
        {
        }
        public DateTime GetTime()
        {
            // Always the current UTC time, because SetTime stores nothing.
            return DateTime.UtcNow;
        }
        public string ReadParamVersion()
        {
            return "TestRPVN";
        }
        public void DeleteCalEntryRange(float minPpm, float maxPpm, bool includePers) { }
        public void LogAllReadingsNow() { }
        public DriftInfo GetDriftInfo()
        {
            return new DriftInfo();
        }
        public void SetDriftInfo(bool adjz, bool adja, double? timeNeg = null, double? paAdj = null) { }
        public void SetDriftInfo(bool adjz, bool adja) { }
        public void SetDriftInfo(bool adjz, bool adja, int timeNeg) { }
        public ClosedLoopControlParams SetSamplePumpCLCParams(double? target, int p, int i, int d, double offset, int ff)
        {
            // Echoes the inputs back as if the device had accepted them; the same holds for the
            // combustion pump overload.
            return new ClosedLoopControlParams() {Target = target, P = p, I = i, D = d, ZO = offset, FF = ff};
        }
        public void SetSamplePumpLevel(double level)
        {
        }
        public ClosedLoopControlParams SetCombustionPumpCLCParams(double? target, int p, int i, int d, double offset, int ff)
        {
            return new ClosedLoopControlParams() { Target = target, P = p, I = i, D = d, ZO = offset, FF = ff };
        }
        public void SetCaseThermConstants(int rp, int r25, int b) { }
        public void SetChamberThermConstants(int rp, int r25, int b) { }
        public void SetNeedleValveBacklash(int backlash) { }
        public void MoveNeedleValve(int step, int rate) { }
        public DDC114Params SetDDC114Params(int? range, int? integusec, bool? subtraction, bool? testPin)
        {
            // Null arguments come back as 0 or false.
            return new DDC114Params() { Range = range ?? 0, Integusec = integusec ?? 0, Subtraction = subtraction ?? false, TestPin = testPin ?? false};
        }
        /// <summary>
        /// This overload returns default values and ignores all arguments, while the two-argument
        /// overload echoes iir and avg.
        /// </summary>
        public FIDFilteringParams SetFIDOutputFilteringParams(double iir, int avg, int riseCount = 0, int riseDelta = 0)
        {
            return new FIDFilteringParams();
        }
        public FIDFilteringParams SetFIDOutputFilteringParams(double iir, int avg)
        {
            return new FIDFilteringParams() {IIR = iir, Average = avg};
        }
        public void SetH2Clc(int unitSettingsH2Speed, int unitSettingsH2Steps) { }
        public void SetLowRangeMode(bool enable) { }
        /// <summary>
        /// All interval and per-category flags are ignored; every value is written on each tick.
        /// </summary>
        public void StartPollingData(int interval = 333, bool pollBattery = true, bool pollReadings = true, bool pollDriveLevels = true, bool pollFIDReadings = true)
        {
            StartPollingData();
        }

        public Dictionary<string, string> GetDriveLevels()
        {
            // Only NeedleValve is present, fixed at "600".
            return new Dictionary<string, string>() {["NeedleValve"] = "600"};
        }
        public void SetPeriodicReportingInterval(int interval) { }
        public void StopPeriodicReporting(bool battery = false, bool readings = false, bool driveLevels = false, bool fidReadings = false) { }
        public void StartPeriodicReporting(bool battery = false, bool readings = false, bool driveLevels = false, bool fidReadings = false) { }
        public int PeriodicReportingRate { get; }
        public bool BatteryReportingEnabled { get; }
        public bool ReadingsReportingEnabled { get; }
        public bool DriveLevelsReportingEnabled { get; }
        public bool FidReadingsReportingEnabled { get; }
        public void SetH2CLCOff() { }
        public void Start()
        {
            IsRunning = true;
        }
        public void Stop()
        {
            IsRunning = false;
        }
        public event EventHandler<DataPolledEventArgs> PhxDataPolled;
        public Dictionary<string, string> PhxProperties { get; }
        public int UseAvgPerc { get; set; }
        public int LongAverageCount { get; set; }
        public int ShortAverageCount { get; set; }
        public int PollingInterval { get; }
        public void SetPpmCalibration(int indexNumber, int ppmTenths) { }
        public void SetPpmCalibration(int indexNumber, int ppmTenths, int picoampsTenths, ushort H2Pressure, bool overwrite) { }
        public void GenerateCalibration(float ppmtenths) { }
        /// <summary>
        /// Stores the hex text keyed by the decimal address string, and a later write to the same
        /// address replaces it.
        /// </summary>
        public void WriteToBatteryFuelGaugeChip(int address, string hexData)
        {
            battSettings[address.ToString()] = hexData;
        }
        /// <summary>
        /// count is ignored: the stored string is returned whole, and an address never written
        /// returns "1000".
        /// </summary>
        public string ReadFromBatteryFuelGaugeChip(int address, int count)
        {
            if (!battSettings.ContainsKey(address.ToString()))
            {
                return "1000";
            }
            else
            {
                return battSettings[address.ToString()];
            }
        }
        public float GetPpm()
        {
            return 0.123f;
        }
        public Phx21 Phx21 { get; }
        public void TurnOnPump()
        {
            
        }
        public void TurnOffPump()
        {
            
        }

        public void IgniteGlowPlug2(int i)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This, FlashBulkErase, both IgniteGlowPlug methods and StopPollingSpecificData throw
        /// NotSupportedException, so screens driven by this class must not call them.
        /// </summary>
        DataPolledEventArgs IPhxDeviceService.GetStatus()
        {
            throw new NotSupportedException();
        }

        public void FlashBulkErase()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only blocks the caller for two seconds. No UpdateFirmwareProgress events are raised.
        /// </summary>
        public void UpdateFirmware(byte[] firmwareFileBytes)
        {
            Task.Delay(2000).Wait();
        }

        /// <summary>
        /// Always null, so callers of this overload must handle a missing status.
        /// </summary>
        public Phx21Status GetStatus()
        {
            return null;
        }

        public void WriteMemory(byte[] bytes)
        {
        }
        public byte[] ReadMemory()
        {
            return new byte[0];
        }

        /// <summary>
        /// useGlowPlugB is ignored; this behaves like Start().
        /// </summary>
        public void Start(bool useGlowPlugB)
        {
            IsRunning = true;
        }

        public event EventHandler<WriteFlashProgressEventArgs> WriteFlashProgress;
        public event EventHandler<ReadFlashProgressEventArgs> ReadFlashProgress;

        /// <summary>
        /// Runs on a new task and returns at once. If a progress handler throws, or if callback
        /// itself throws, errorCallback receives that exception, so it can run after callback has
        /// already started.
        /// </summary>
        public void WriteMemoryWithLengthAsync(byte[] bytes, Action callback, Action<Exception> errorCallback)
        {
            var task =  new Task(() =>
            {
                try
                {
                    WriteMemoryWithLength(bytes);
                    callback();
                }
                catch(Exception ex)
                {
                    errorCallback(ex);
                }
            });
            task.Start();
        }

        public void ReadMemoryAsync(Action<byte[]> callback)
        {
            
        }

        /// <summary>
        /// Raises progress 0 through 100 inclusive, which is 101 events about 100 ms apart, for
        /// roughly ten seconds. The bytes themselves are not used.
        /// </summary>
        public void WriteMemoryWithLength(byte[] bytes)
        {
            for (var i = 0; i <= 100; i++)
            {
                Task.Delay(100).Wait(100);
                WriteFlashProgress?.Invoke(this, new WriteFlashProgressEventArgs(i));
            }
        }

        public bool IsPollingData { get; }
        public void WriteToPhxLog(string text)
        {
            
        }

        public void LogExceptionToPhxLog(Exception exception)
        {
            
        }

        public string GetFirmwareVersion()
        {
            return "4.0";
        }

        /// <summary>
        /// Ppm is index × 100, e.g. index 3 gives 300. This does not match the 1000 that
        /// GetAllCalibrations lists for index 3.
        /// </summary>
        public PpmCalibrationInfo GetCalibration(int index)
        {
            return new PpmCalibrationInfo() {Index = index, Ppm = index * 100};
        }

        public void SetSolenoidBOff()
        {
            solBOn = false;
        }
        public void SetSolenoidBOn()
        {
            solBOn = true;
        }

        public void SetSolenoidAOff()
        {
            solAOn = false;
        }
        public void SetSolenoidAOn()
        {
            solAOn = true;
        }

        public void IgniteGlowPlug1(int i)
        {
            throw new NotSupportedException();
        }

        public AutoIgnitionParameters GetAutoIgnitionParameters()
        {
            return new AutoIgnitionParameters();
        }

        public void SetCalibrationAtIndex(int ppm, decimal pa, int index, string timestamp, bool persist)
        {
            
        }

        public void SetCalibrationAtIndex(int ppm, decimal pa, int index)
        {
            
        }

        public void SetAutoIgniteParameters(double aset, double bset, double hset, double prtime, double atol, double btol, double htol, double gppwr, double bpause, double gpdur, double igtime, double minrise, double bslope)
        {
            
        }

        public void SetAutoIgniteParameters(double sampleSetpoint, double combustionSetpoint, double lph2Setpoint)
        {
            
        }

        public string GetBatterySN()
        {
            return "MockBatterySN";
        }

        public PpmCalibrationInfo[] GetAllCalibrations()
        {
            // Always six fixed points from 0 to 10000 ppm. Each timestamp reads DateTime.Now
            // separately in the form yyyy/MM/dd_HH:mm:ss, so entries can differ if a second
            // boundary passes while they are built.
            return new PpmCalibrationInfo[]
            {
                new PpmCalibrationInfo() {Index=0, Ppm = 0, Timestamp = DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
                new PpmCalibrationInfo() {Index=1, Ppm = 100, Timestamp = DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
                new PpmCalibrationInfo() {Index=2, Ppm = 500, Timestamp = DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
                new PpmCalibrationInfo() {Index=3, Ppm = 1000, Timestamp = DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
                new PpmCalibrationInfo() {Index=4, Ppm = 5000, Timestamp = DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
                new PpmCalibrationInfo() {Index=5, Ppm = 10000, Timestamp = DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
            };
        }

        public void DeleteCalibrations()
        {
            
        }

        public void SetM21FailSafe()
        {
            
        }

        public void GenerateCalibration(float ppm, DateTime timeStamp)
        {
            
        }

        public void SetH2TargetComp(bool isCase, double refNum, double pos, double neg)
        {
            
        }

        public void SetP1TargetComp(bool isCase, double refNum, double pos, double neg)
        {
            
        }

        public void SetP2TargetComp(bool isCase, double refNum, double pos, double neg)
        {
            
        }

        public BatteryInfo GetBatteryInfo()
        {
            return new BatteryInfo();
        }

        public void PulseGlowPlug(decimal durationSeconds, decimal powerPct)
        {
            
        }

        /// <summary>
        /// Returns the live dictionary rather than a snapshot. Before polling starts it holds only
        /// the constructor's values, or nothing at all after the parameterless constructor.
        /// </summary>
        public Dictionary<string, string> GetData()
        {
            return currentDataDict;
        }
        public void SetHeaterDrive(double percent) { }
        public void SetSolenoid(bool enabled) { }
        public void SetSamplePumpCLCOn() { }
        public void SetLPH2On() { }
        public void SetH2ClcOn() { }
        public void SetCombustionPumpOn() { }
        /// <summary>
        /// Both Ignite overloads report success without changing IsRunning or the ignition flag.
        /// </summary>
        public bool Ignite()
        {
            return true;
        }
        public void SetLPH2Off() { }
        public bool Ignite(int tries = 3)
        {
            return true;
        }
        public void SetH2ClcOff() { }
        public int PpmAverageCount { get; set; }

        public void SetSamplePumpCLCOff() { }
        public void SetCombustionPumpOff() { }
        public string NoPpmLabel { get { return "No PPM"; } }

        public int GetLogCount()
        {
            return 1000;
        }
        public void SetBluetoothName(string name)
        {
            
        }

        public bool GetLowRangeMode()
        {
            return false;
        }

        public void SetCombustionPumpLevel(double level)
        {
            
        }

        public (string, bool) GetLogsFor(TimeSpan time, bool append, int maxLog = 500, int delayBetweenMessages = 300)
        {
            return ("", true);
        }

        protected virtual void OnStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
        protected virtual void OnPhxDataPolled(DataPolledEventArgs e)
        {
            PhxDataPolled?.Invoke(this, e);
        }

        public void StopPollingSpecificData(string dataType)
        {
            throw new NotSupportedException();
        }
    }
}
