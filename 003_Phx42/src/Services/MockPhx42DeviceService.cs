using DryIoc;
using Cyvotro.Common;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;

namespace Phx42.Services
{
	/// <summary>
	/// Simulated PHX42 analyzer. Commands are accepted and do nothing, reads return fixed or random
	/// values, and a background loop raises PhxDataPolled about every 200 ms.
	/// </summary>
	public class MockPhx42DeviceService : IPhx42DeviceService, INotifyPropertyChanged
	{
		Task pollingTask;
		bool isPolling;
		public int SignalStrength { get; set; }

		public string Application { get; set; }

		public string User { get; set; }

		public string Site { get; set; }

		public double LastBackgroundReading { get; set; }
		/// <summary>
		/// The getter never yields null. Assigning null through the interface clears the reading
		/// to 0.
		/// </summary>
		double? IAnalyzerDeviceService.LastBackgroundReading
		{
			get
			{
				return LastBackgroundReading;
			}
			set
			{
				LastBackgroundReading = value.GetValueOrDefault();
			}
		}
		public event ReadingUpdatedHandler ReadingUpdated;
		public bool IsRunning { get; set; }

		/// <summary>
		/// Enable logging on the device
		/// </summary>
		public void ConfigureLogging()
		{
		}

		/// <summary>
		/// Enable logging on the device
		/// </summary>
		/// <param name="loggingDirectory"></param>
		public void ConfigureLogging(string loggingDirectory)
		{
		}

		/// <summary>
		/// Register a new schedule for repeated tasks on the device
		/// </summary>
		/// <param name="scheduler"></param>
		public void UseScheduler(RepeatedTaskScheduler scheduler)
		{
		}

		/// <summary>
		/// Start polling the device for updated readings.
		/// </summary>
		/// <param name="interval"></param>
		public void StartPollingData(int interval = 333)
		{
			// The interval argument is ignored. Polling always runs at the fixed 200 ms pace of
			// the parameterless overload.
			StartPollingData();
		}

		public void StartPollingData()
		{
			if (pollingTask != null)
			{
				isPolling = false;
			}
			// initialize the dictionary
			foreach (var field in typeof(Phx42PropNames).GetRuntimeFields())
			{
				// Every field name of Phx42PropNames becomes a key seeded with "111". A key the
				// loop below never overwrites therefore still reads that value rather than being
				// absent.
				currentDataDict[field.Name] = (111).ToString();
			}
			// The task is created unstarted and only runs once Start is called below. Its loop
			// blocks a thread-pool thread with Delay(200).Wait(), giving roughly five
			// PhxDataPolled events per second.
			pollingTask = new Task(() => {
				isPolling = true;
				// The seed is the current millisecond (0-999), so two random sources created in
				// the same millisecond yield identical sequences.
				System.Random rand = new System.Random(DateTime.Now.Millisecond);
				// A loop ends once a later start has replaced its task, so one loop polls at a time.
				while (isPolling && Task.CurrentId == pollingTask.Id)
				{
					currentDataDict["IsIgnited"] = "true";
					currentDataDict["H2TGT"] = (520).ToString();
					currentDataDict["PicoAmps"] = rand.Next(0, 10).ToString();
					currentDataDict["CombustionPPL"] = rand.Next(0, 10).ToString();
					currentDataDict["SamplePPL"] = rand.Next(0, 10).ToString();
					currentDataDict["Timestamp"] = DateTime.Now.ToString();
					currentDataDict["BatteryCharge"] = rand.Next(0, 100).ToString();
					// Next excludes its upper bound, so LPH2 ranges from -10 to 9 and HPH2 below
					// from -100 to 99.
					currentDataDict["LPH2"] = rand.Next(-10, 10).ToString();
					currentDataDict["HPH2"] = rand.Next(-100, 100).ToString();
					currentDataDict["Vacuum"] = rand.Next(0, 100).ToString();
					currentDataDict["NeedleValve"] = rand.Next(0, 100).ToString();
					// Like a unit, this writes a decimal point whatever the phone's culture.
					currentDataDict["PPM"] = (1.2345).ToString(CultureInfo.InvariantCulture);
					currentDataDict["BatteryStatus"] = "Discharging";
					currentDataDict["BatteryCharge"] = "90";
					currentDataDict["CaseTemp"] = "1234";

					// Handlers run synchronously on the polling task's thread, not the UI thread.
					// They receive the same dictionary instance on every pass, and the next pass
					// rewrites it in place.
					OnPhxDataPolled(new DataPolledEventArgs( currentDataDict, 111f) );
					Task.Delay(200).Wait();
				}
			});
			pollingTask.Start();
		}
		/// <summary>
		/// Stop the polling of data readings
		/// </summary>
		public void StopPollingData()
		{
			// This only clears the flag. The loop notices it after finishing its current pass and
			// delay, and the task is not awaited.
			isPolling = false;
		}

		/// <summary>
		/// Get or set the time monger service
		/// </summary>
		public ITimeMongerService TimeMongerService { get; set; }

		/// <summary>
		/// Set the parameter version value - used by auto ignition
		/// </summary>
		/// <param name="versionDate">A DateTime structure</param>
		public void SetParamVersion(DateTime versionDate)
		{
		}

		/// <summary>
		/// Set parameters for pressure, temperature, and H2 target controls
		/// </summary>
		/// <param name="control">Whether or not to enable the controls</param>
		/// <param name="tgtPa">Whether the targets are in psi (false) or in Pirani value (true)</param>
		/// <param name="tgt">Target value for the H2 drive level (0-1023)</param>
		/// <param name="pa">Sample Pump LPH2 Hot Pan Pressure Target</param>
		/// <param name="temp">Temperature target</param>
		public void SetPegControl(bool? control, bool? tgtPa, int? tgt, int? pa, int? temp)
		{
		}

		/// <summary>
		/// Set the shutdown threshold values for the device
		/// </summary>
		/// <param name="p2InLow">Low Src pressure threshold</param>
		/// <param name="p2InHigh">High Src pressure threshold</param>
		/// <param name="chamber">Chamber temperature</param>
		/// <param name="fDelta">Flame temperature threshold (deg F)</param>
		/// <param name="fOff">Flame Off temperature threshold (deg F)</param>
		/// <param name="enable24">Flag of ithr to use code 24 (chamber temp) in auto ignition shutdown procedure or not)</param>
		public void SetShutdownThresholds(decimal? p2InLow, decimal? p2InHigh, decimal? chamber, decimal? fDelta, decimal? fOff, bool? enable24)
		{
		}

		/// <summary>
		/// Set the shutdown threshold values for the device
		/// </summary>
		/// <param name="p2InLow">Low Src pressure threshold</param>
		/// <param name="p2InHigh">High Src pressure threshold</param>
		/// <param name="chamber">Chamber temperature</param>
		/// <param name="fDelta">Flame temperature threshold (deg F)</param>
		/// <param name="fOff">Flame Off temperature threshold (deg F)</param>
		/// <param name="enableCode24">Flag of ithr to use code 24 (chamber temp) in auto ignition shutdown procedure or not)</param>
		/// <param name="lowVoltageShutdown">Value in volts below which the instrument will shut itself off to avoid draining the battery</param>
		public void SetShutdownThresholds(decimal? p2InLow, decimal? p2InHigh, decimal? chamber, decimal? fDelta, decimal? fOff, bool? enableCode24, decimal? lowVoltageShutdown)
		{
		}

		/// <summary>
		/// Set the shutdown threshold values for the device
		/// </summary>
		/// <param name="p2InLow">Low Src pressure threshold</param>
		/// <param name="p2InHigh">High Src pressure threshold</param>
		/// <param name="p1InHMin">Low Sample pressure threshold</param>
		/// <param name="p1InHMax">High Sample pressure threshold</param>
		/// <param name="chamber">Chamber temperature</param>
		/// <param name="fDelta">Flame temperature threshold (deg F)</param>
		/// <param name="fOff">Flame Off temperature threshold (deg F)</param>
		/// <param name="enableCode24">Flag of ithr to use code 24 (chamber temp) in auto ignition shutdown procedure or not)</param>
		/// <param name="lowVoltageShutdown">Value in volts below which the instrument will shut itself off to avoid draining the battery</param>
		public void SetShutdownThresholds(decimal? p2InLow, decimal? p2InHigh, decimal? p1InHMin, decimal? p1InHMax, decimal? chamber, decimal? fDelta, decimal? fOff, bool? enableCode24, decimal? lowVoltageShutdown)
		{
		}

		/// <summary>
		/// Set the shutdown threshold values for the device
		/// </summary>
		/// <param name="p2InLow">Low Src pressure threshold</param>
		/// <param name="p2InHigh">High Src pressure threshold</param>
		/// <param name="chamberOverTempLimit">Chamber temperature</param>
		public void SetShutdownThresholds(decimal p2InLow, decimal p2InHigh, decimal chamberOverTempLimit)
		{
		}

		/// <summary>
		/// Set the low pressure shutdown threshold value for the device
		/// </summary>
		/// <param name="p2InLow">Low Src pressure threshold</param>
		/// <param name="chamberOverTempLimit">Chamber temperature</param>
		public void SetShutdownThresholds(decimal p2InLow, decimal chamberOverTempLimit)
		{
		}

		/// <summary>
		/// Get the shutdown threshold values for the device
		/// </summary>
		/// <returns>threshold valwues</returns>
		public ShutdownThresholds GetShutdownThresholds()
		{
			return new ShutdownThresholds();
		}

		/// <summary>
		/// Enable or disable the Hydrogen target control
		/// </summary>
		/// <param name="enable"></param>
		/// <param name="low"></param>
		/// <param name="high"></param>
		/// <param name="distance"></param>
		/// <param name="speed"></param>
		/// <param name="tolerance"></param>
		/// <param name="tgt"></param>
		public void SetH2Clc(bool? enable, decimal? low = new decimal?(), decimal? high = new decimal?(), int? distance = new int?(), int? speed = new int?(), double? tolerance = new double?(), double? tgt = new double?())
		{
		}

		/// <summary>
		/// Abort the automatic ignition process 
		/// </summary>
		public void AbortAutoIgnition()
		{
		}

		/// <summary>
		/// Set the time on the device
		/// </summary>
		/// <param name="currentDateTime"></param>
		public void SetTime(DateTime currentDateTime)
		{
		}

		/// <summary>
		/// Get the time on the device
		/// </summary>
		/// <returns></returns>
		public DateTime GetTime()
		{
			// Device time is reported in UTC, while ReadParamVersion and the poll timestamps use
			// local time.
			return DateTime.UtcNow;
		}

		public DateTime ReadParamVersion()
		{
			return DateTime.Now;
		}

		/// <summary>
		/// Delete the calibration entry in a range
		/// </summary>
		/// <param name="minPpm"></param>
		/// <param name="maxPpm"></param>
		/// <param name="includePers"></param>
		public void DeleteCalEntryRange(float minPpm, float maxPpm, bool includePers)
		{
		}

		public void LogAllReadingsNow()
		{
		}

		/// <summary>
		/// Get drift info from the device
		/// </summary>
		/// <returns></returns>
		public DriftInfo GetDriftInfo()
		{
			return new DriftInfo();
		}

		public void SetDriftInfo(bool adjz, bool adja, double? timeNeg = new double?(), double? paAdj = new double?())
		{
		}

		public void SetDriftInfo(bool adjz, bool adja)
		{
		}

		public void SetDriftInfo(bool adjz, bool adja, int timeNeg)
		{
		}

		public ClosedLoopControlParams SetSamplePumpCLCParams(double? target, int p, int i, int d, double offset, int ff)
		{
			return new ClosedLoopControlParams() { Target = target, P = p, I = i, D = d, ZO = offset, FF = ff };
		}

		public void SetSamplePumpLevel(double level)
		{
		}

		public ClosedLoopControlParams SetCombustionPumpCLCParams(double? target, int p, int i, int d, double offset, int ff)
		{
			return new ClosedLoopControlParams() { Target = target, P = p, I = i, D = d, ZO = offset, FF = ff };
		}

		public void SetCaseThermConstants(int rp, int r25, int b)
		{
		}

		public void SetChamberThermConstants(int rp, int r25, int b)
		{
		}

		public void SetNeedleValveBacklash(int backlash)
		{
		}

		public void MoveNeedleValve(int step, int rate)
		{
		}

		public DDC114Params SetDDC114Params(int? range, int? integusec, bool? subtraction, bool? testPin)
		{
			// A null argument maps to 0 or false, so the returned Integusec is never null even
			// though its type allows it.
			return new DDC114Params() { Range = range.HasValue ? range.Value : 0, Integusec = new int?(integusec.HasValue ? integusec.Value : 0), Subtraction = subtraction.HasValue ? subtraction.Value : false, TestPin = testPin.HasValue ? testPin.Value : false };
		}

		public FIDFilteringParams SetFIDOutputFilteringParams(double iir, int avg, int riseCount = 0, int riseDelta = 0)
		{
			// A call with exactly two arguments binds to the overload below, which echoes iir and
			// avg back. This one only runs when rise values are passed, and it returns default
			// parameters.
			return new FIDFilteringParams();
		}

		public FIDFilteringParams SetFIDOutputFilteringParams(double iir, int avg)
		{
			return new FIDFilteringParams() { IIR = iir, Average = avg };
		}

		public void SetH2Clc(int unitSettingsH2Speed, int unitSettingsH2Steps)
		{
		}

		public void SetLowRangeMode(bool enable)
		{
		}

		/// <summary>
		/// The interval and all four poll flags are ignored. This starts the same loop as the
		/// parameterless overload.
		/// </summary>
		public void StartPollingData(int interval = 333, bool pollBattery = true, bool pollReadings = true, bool pollDriveLevels = true, bool pollFIDReadings = true)
		{
			StartPollingData();
		}

		public Dictionary<string, string> GetDriveLevels()
		{
			return new Dictionary<string, string>() { { "NeedleValve", "600" } };
		}

		public void SetPeriodicReportingInterval(int interval)
		{
		}

		public void StopPeriodicReporting(bool battery = false, bool readings = false, bool driveLevels = false, bool fidReadings = false)
		{
		}

		public void StartPeriodicReporting(bool battery = false, bool readings = false, bool driveLevels = false, bool fidReadings = false)
		{
		}

		public int PeriodicReportingRate { get; }

		public bool BatteryReportingEnabled { get; }

		public bool ReadingsReportingEnabled { get; }

		public bool DriveLevelsReportingEnabled { get; }

		public bool FidReadingsReportingEnabled { get; }

		public void SetH2CLCOff() {

		}

		public void Start()
		{
			IsRunning = true;
		}

		public void Stop()
		{
		}

		public event EventHandler<Cyvotro.Common.Devices.DataPolledEventArgs> PhxDataPolled;
		public Dictionary<string, string> PhxProperties {
			get {
				// Callers always get null here, never an empty dictionary.
				return null;
			}
		}

		public int UseAvgPerc { get; set; }

		public int LongAverageCount { get; set; }
		public int ShortAverageCount { get; set; }

		public int PollingInterval { get; }

		public void SetPpmCalibration(int indexNumber, int ppmTenths)
		{
		}

		public void SetPpmCalibration(int indexNumber, int ppmTenths, int picoampsTenths, ushort H2Pressure, bool overwrite)
		{
		}


		public void GenerateCalibration(float ppmtenths)
		{
		}

		public void WriteToBatteryFuelGaugeChip(int address, string hexData)
		{
			// Entries are keyed by the decimal text of the address, so a later read at the same
			// address returns exactly this string.
			battSettings[address.ToString()] = hexData;
		}

		public string ReadFromBatteryFuelGaugeChip(int address, int count)
		{
			// The count is ignored. An address never written reads as "1000".
			if (!battSettings.ContainsKey(address.ToString()))
			{
				return "1000";
			}
			return battSettings[address.ToString()];
		}

		public float GetPpm()
		{
			return 0.123f;
		}

		public Phx21 Phx21 { get; }


		public event PropertyChangedEventHandler PropertyChanged;




		public string Name { get; }

		public void StopPollingSpecificData(string dataType)
		{
		}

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

		public void SetWarmupTime(int seconds)
		{
		}

		public (string, bool) GetLogsFor(TimeSpan time, bool append, int maxLog = 500, int delayBetweenMessages = 300)
		{
			return ("",true);
		}

		public void Unignite()
		{
		}

		public void TurnOff()
		{
		}

		Dictionary<string, string> currentDataDict = new Dictionary<string, string>();
		Dictionary<string, string> battSettings = new Dictionary<string, string>();


		public string MacAddress { get; protected set; }

		public string LogFilepath { get; protected set; }

		public string DebugLogFilepath { get; }

		public bool IsReconnecting {
			get {
				return false;
			}
		}

		public string NoPpmLabel { get {
				return "No PPM";
			} }

		/// <summary>
		/// The serial number mirrors Name, so it is null when the parameterless constructor is
		/// used.
		/// </summary>
		public string SerialNumber => Name;

		public event ConnectedHandler Connected;
		public event DisconnectedHandler Disconnected;
		public event ReconnectingHandler Reconnecting;
		public event ReconnectSuccessHandler ReconnectSuccess;
		public event EventHandler StatusChanged;
		public string Status {
			get;
		}
		public bool IsConnected { get; set; }
		public DeviceType DeviceType {
			get {
				return DeviceType.PHX42;
			}
		}

		public event EventHandler<Cyvotro.Common.Devices.ErrorEventArgs> Error;
		public event EventHandler<CommandErrorEventArgs> CommandError;

        public event EventHandler<UpdateFirmwareEventArgs> UpdateFirmwareProgress;

        public event EventHandler<GetLogsProgressEventArgs> GetLogsProgress;

        public MockPhx42DeviceService(string name)
		{
			Name = name;
			MacAddress = "0123456789";
			// StaticData.Container must already have IFileManager registered, otherwise Resolve
			// throws before any field is set. For the name "A1" the log goes to
			// DataDirectory/CyvoTro/A1_test.log.
			var fileManager = StaticData.Container.Resolve<IFileManager>();
			string logFilepath = System.IO.Path.Combine(fileManager.DataDirectory, "CyvoTro", name + "_test.log");
			LogFilepath = logFilepath;
			DebugLogFilepath = System.IO.Path.Combine(fileManager.DataDirectory, "CyvoTro", name + "_debug_test.log");
			// File creation failures are swallowed, so construction succeeds even when the log
			// files cannot be created.
			try
			{
				fileManager.CreateFile(logFilepath);
				fileManager.CreateFile(DebugLogFilepath);
			}
			catch (Exception)
			{

			}
			// Values are seeded here so GetData has data before polling starts. The ranges differ
			// from the polling loop: LPH2 is 0-9 here and -10 to 9 there, and HPH2 is 0-99 here
			// and -100 to 99 there.
			System.Random rand = new System.Random(DateTime.Now.Millisecond);
			currentDataDict["IsIgnited"] = "true";
			currentDataDict["PicoAmps"] = rand.Next(0, 10).ToString();
			currentDataDict["CombustionPPL"] = rand.Next(0, 10).ToString();
			currentDataDict["SamplePPL"] = rand.Next(0, 10).ToString();
			currentDataDict["Timestamp"] = DateTime.Now.ToString();
			currentDataDict["BatteryCharge"] = rand.Next(0, 100).ToString();
			currentDataDict["LPH2"] = rand.Next(0, 10).ToString();
			currentDataDict["HPH2"] = rand.Next(0, 100).ToString();
			currentDataDict["Vacuum"] = rand.Next(0, 100).ToString();
			currentDataDict["NeedleValve"] = rand.Next(0, 100).ToString();
			currentDataDict["BatteryStatus"] = "Discharging";
		}

		/// <summary>
		/// Get logs from the PHX42 from specified date.
		/// </summary>
		/// <param name="dateTime"></param>
		/// <returns></returns>
		public string GetLogsFrom(DateTime dateTime)
		{
			return "logs";
		}

		/// <summary>
		/// Get stored logs from the device
		/// </summary>
		/// <param name="maxLog"></param>
		/// <param name="delayBetweenMessages"></param>
		/// <returns></returns>
		public string GetLogs(int maxLog = 500, int delayBetweenMessages = 300)
		{
			return "logs";
		}
		public string GetLogs()
		{
			return "logs";
		}

		/// <summary>
		/// This leaves Name, the log paths and the reading dictionary empty. GetData returns an
		/// empty dictionary until StartPollingData seeds it, and SerialNumber is null.
		/// </summary>
		public MockPhx42DeviceService()
		{
		}

		/// <summary>
		/// This overload sets IsConnected without raising Connected, unlike the overload below.
		/// </summary>
		public void Connect(int hourOffset, string loggingDirectory)
		{
			IsConnected = true;
		}
		public void Connect(string application = "", string user = "", string site = "")
		{
			IsConnected = true;
			Connected?.Invoke(new DeviceEventArgs(this));
		}


		public void Disconnect()
		{
			IsConnected = false;
			// The calling thread is blocked for 5 seconds before Disconnected is raised.
			// IsConnected is already false during that wait.
			Task.Delay(5000).Wait();
			Disconnected?.Invoke(new DeviceEventArgs(this));
		}
		/// <summary>
		/// Turn on the pump.
		/// </summary>
		public void TurnOnPump() {
		}

		/// <summary>
		/// Turn off the pump.
		/// </summary>
		public void TurnOffPump()
		{
		}


		public void IgniteGlowPlug2(int i)
		{
		}

		DataPolledEventArgs IPhxDeviceService.GetStatus()
		{
			return null;
		}

		public void FlashBulkErase()
		{
		}

        public void UpdateFirmware(byte[] firmwareFileBytes)
        {
            // The caller is blocked for 2 seconds, and no UpdateFirmwareProgress events are
            // raised.
            Task.Delay(2000).Wait();
        }

        public Phx21Status GetStatus()
        {
            return null;
        }

        public void WriteMemory(byte[] bytes)
        {
        }

        public byte[] ReadMemory()
        {
            return new byte[] { };
        }

		public void Start(bool useGlowPlugB)
		{
			IsRunning = true;
		}

		public event EventHandler<WriteFlashProgressEventArgs> WriteFlashProgress;
		public event EventHandler<ReadFlashProgressEventArgs> ReadFlashProgress;

		/// <summary>
		/// The write runs on a thread-pool task, and both callbacks run on that task's thread. An
		/// exception thrown by callback itself is also routed to errorCallback.
		/// </summary>
		public void WriteMemoryWithLengthAsync(byte[] bytes, Action callback, Action<Exception> errorCallback)
		{
			var task = new Task(() =>
			{
				try
				{
					WriteMemoryWithLength(bytes);
					callback();
				}
				catch (Exception e)
				{
					errorCallback(e);
				}
			});
			task.Start();
		}

		public void ReadMemoryAsync(Action<byte[]> callback)
		{
		}

		public void WriteMemoryWithLength(byte[] bytes)
		{
			// This raises 101 progress events, 0 through 100 inclusive, about 100 ms apart, so one
			// call blocks for roughly 10 seconds. The bytes are never read.
			for (int progress = 0; progress <= 100; progress++)
			{
				Task.Delay(100).Wait(100);
				WriteFlashProgress?.Invoke(this, new WriteFlashProgressEventArgs(progress));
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

		public Cyvotro.Common.Devices.PpmCalibrationInfo GetCalibration(int index)
		{
			// Ppm is index times 100, so index 3 gives 300. GetAllCalibrations instead reports
			// 1000 for index 3.
			return new Cyvotro.Common.Devices.PpmCalibrationInfo()
			{
				Index = index,
				Ppm = index * 100,
			};
		}

		public void SetSolenoidBOff()
		{
		}

		public void SetSolenoidBOn()
		{
		}

		public void SetSolenoidAOff()
		{
		}

		public void SetSolenoidAOn()
		{
		}

		public void IgniteGlowPlug1(int i)
		{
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
			// There are six fixed valid points from 0 to 10000 ppm, all stamped with the current
			// local time, written as a unit writes it whatever the phone's culture.
			return new PpmCalibrationInfo[]
			{
				new PpmCalibrationInfo(){Index = 0, IsValid = true, Ppm = 0f, Timestamp=DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
				new PpmCalibrationInfo(){Index = 1, IsValid = true, Ppm = 100f, Timestamp=DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
				new PpmCalibrationInfo(){Index = 2, IsValid = true, Ppm = 500f, Timestamp=DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
				new PpmCalibrationInfo(){Index = 3, IsValid = true, Ppm = 1000f, Timestamp=DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
				new PpmCalibrationInfo(){Index = 4, IsValid = true, Ppm = 5000f, Timestamp=DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
				new PpmCalibrationInfo(){Index = 5, IsValid = true, Ppm = 10000f, Timestamp=DateTime.Now.ToString("yyyy/MM/dd_HH:mm:ss", CultureInfo.InvariantCulture)},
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


		public void SetBarometerFactor(decimal factor)
		{
		}

		public decimal GetBarometerFactor()
		{
			return 0m;
		}

		public BatteryInfo GetBatteryInfo()
		{
			return new BatteryInfo();
		}

		public void PulseGlowPlug(decimal durationSeconds, decimal powerPct)
		{
		}

		public Dictionary<string, string> GetData()
		{
			// This returns the live dictionary rather than a copy. Caller edits show up in later
			// PhxDataPolled events, and the polling thread keeps rewriting it.
			return currentDataDict;
		}

		public void SetHeaterDrive(double percent)
		{
		}

		public void SetSolenoid(bool enabled)
		{
		}

		public void SetSamplePumpCLCOn()
		{
		}

		public void SetLPH2On()
		{
		}

		public void SetH2ClcOn()
		{
		}

		public void SetCombustionPumpOn()
		{
		}

		public bool Ignite()
		{
			return true;
		}

		public  void SetLPH2Off()
		{
		}

		public bool Ignite(int tries = 3)
		{
			return true;
		}

		public void SetH2ClcOff()
		{
		}

		public int PpmAverageCount { get; set; }

		public void SetSamplePumpCLCOff()
		{
		}

		public void SetCombustionPumpOff()
		{
		}

		protected virtual void OnStatusChanged()
		{
			StatusChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void OnPhxDataPolled(Cyvotro.Common.Devices.DataPolledEventArgs e)
		{
			PhxDataPolled?.Invoke(this, e);
		}
	}
}
