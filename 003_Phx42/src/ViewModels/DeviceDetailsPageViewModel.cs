/*
 * Shows the live readings and stored settings of one device picked elsewhere and passed in as the
 * "device" navigation parameter. On navigation to the page it subscribes to the device's
 * PhxDataPolled event. When the device differs from the current one, it also loads the battery
 * serial, the auto-ignition set points and a merged, key-sorted list of unit and product settings.
 * Each poll parses the event's string values into backing fields and raises one change
 * notification for all properties. Leaving the page unsubscribes and resets the sample pump level
 * if the sample command ran.
 */
using System.Diagnostics;
using Phx42.Repositories;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Reflection;

namespace Phx42.ViewModels
{
    /// <summary>
    /// Most display properties have protected setters that raise change notifications, but the poll
    /// handler writes their backing fields directly and notifies once at the end.
    /// </summary>
    public class DeviceDetailsPageViewModel : BaseViewModel
    {
        private readonly IProductSettingsRepository productSettingsRepository;
        private readonly IUnitSettingsRepository unitSettingsRepository;

        /// <summary>
        /// Name/value pairs from the unit and product settings; null until OnNavigatedTo loads them
        /// without an exception.
        /// </summary>
        private List<KeyValuePair<string, string>> settings;

        public List<KeyValuePair<string, string>> Settings
        {
            get { return settings; }
            protected set { SetProperty(ref settings, value); }
        }

        public IPhx42DeviceService Device { get; protected set; }

        /// <summary>
        /// Passes straight through to the device: reads 0 and ignores writes while no device is
        /// set, and raises no change notification of its own.
        /// </summary>
        public int PpmAverageCount
        {
            get { return Device?.PpmAverageCount ?? 0; }
            set
            {
                if (Device == null) return;
                Device.PpmAverageCount = value;
            }
        }

        private string name;
        private string batterySn;
        private double sampleSetPoint;
        private double combustionSetPoint;
        private string lph2SetPoint;
        private double picoAmps;
        private string ppm;
        private double combustionPressure;
        private double combustionPpl;
        private double samplePressure;
        private double samplePpl;
        private string lph2;
        private string hph2;
        private double externalTemp;
        private double internalTemp;
        private string batteryStatus;
        private string batteryCharge;
        private double current;
        private string vacuum;
        private decimal ppmAverage;
        /// <summary>
        /// Milliseconds from the end of the previous poll handling, or from construction for the
        /// first poll, to the start of the current one.
        /// </summary>
        private int updateTime;
        /// <summary>
        /// Set by Sample1Command and never cleared, so every later OnNavigatedFrom sets the sample
        /// pump level to zero.
        /// </summary>
        private bool samplePressed;

        public string Vacuum
        {
            get { return vacuum; }
            protected set { SetProperty(ref vacuum, value); }
        }

        public decimal PpmAverage
        {
            get { return ppmAverage; }
            protected set { SetProperty(ref ppmAverage, value); }
        }

        public string Name
        {
            get { return name; }
            protected set { SetProperty(ref name, value); }
        }
        public string BatterySN
        {
            get { return batterySn; }
            protected set { SetProperty(ref batterySn, value); }
        }
        public double SampleSetPoint
        {
            get { return sampleSetPoint; }
            protected set { SetProperty(ref sampleSetPoint, value); }
        }
        public double CombustionSetPoint
        {
            get { return combustionSetPoint; }
            protected set { SetProperty(ref combustionSetPoint, value); }
        }
        public string LPH2SetPoint
        {
            get { return lph2SetPoint; }
            protected set { SetProperty(ref lph2SetPoint, value); }
        }
        public double PicoAmps
        {
            get { return picoAmps; }
            protected set { SetProperty(ref picoAmps, value); }
        }
        public string Ppm
        {
            get { return ppm; }
            protected set { SetProperty(ref ppm, value); }
        }
        public double CombustionPressure
        {
            get { return combustionPressure; }
            protected set { SetProperty(ref combustionPressure, value); }
        }
        public double CombustionPPL
        {
            get { return combustionPpl; }
            protected set { SetProperty(ref combustionPpl, value); }
        }
        public double SamplePressure
        {
            get { return samplePressure; }
            protected set { SetProperty(ref samplePressure, value); }
        }
        public double SamplePPL
        {
            get { return samplePpl; }
            protected set { SetProperty(ref samplePpl, value); }
        }
        public string LPH2
        {
            get { return lph2; }
            protected set { SetProperty(ref lph2, value); }
        }
        public string HPH2
        {
            get { return hph2; }
            protected set { SetProperty(ref hph2, value); }
        }
        public double ExternalTemp
        {
            get { return externalTemp; }
            protected set { SetProperty(ref externalTemp, value); }
        }       
        public double InternalTemp
        {
            get { return internalTemp; }
            protected set { SetProperty(ref internalTemp, value); }
        }
        public string BatteryStatus
        {
            get { return batteryStatus; }
            protected set { SetProperty(ref batteryStatus, value); }
        }
        public string BatteryCharge
        {
            get { return batteryCharge; }
            protected set { SetProperty(ref batteryCharge, value); }
        }
        public double Current
        {
            get { return current; }
            protected set { SetProperty(ref current, value); }
        }
        public int UpdateTime
        {
            get { return updateTime; }
            protected set { SetProperty(ref updateTime, value); }
        }

        private string needleValve;
        public string NeedleValve
        {
            get { return needleValve; }
            protected set { SetProperty(ref needleValve, value); }
        }

        private string caseTemp;
        public string CaseTemp
        {
            get { return caseTemp; }
            protected set { SetProperty(ref caseTemp, value); }
        }

        public DelegateCommand TurnOnSolLph2Command { get; protected set; }
        public DelegateCommand Sample1Command { get; protected set; }
        public DelegateCommand PumpsOnCommand { get; protected set; }

        /// <summary>
        /// Reference time for UpdateTime; updated only at the end of a poll handler that finishes
        /// without an exception.
        /// </summary>
        private DateTime prevDateTime = DateTime.Now;
        public DeviceDetailsPageViewModel(IProductSettingsRepository productSettingsRepository, IUnitSettingsRepository unitSettingsRepository)            
        {
            this.productSettingsRepository = productSettingsRepository;
            this.unitSettingsRepository = unitSettingsRepository;
            TurnOnSolLph2Command = new DelegateCommand(ExecuteTurnOnSolLph2Command);
            Sample1Command = new DelegateCommand(ExecuteSample1Command);
            PumpsOnCommand = new DelegateCommand(ExecutePumpsOnCommand);
        }

        /// <summary>
        /// The three command handlers call Device directly, so they need OnNavigatedTo to have set
        /// a device first.
        /// </summary>
        private void ExecutePumpsOnCommand()
        {
            Device.SetCombustionPumpOn();
            Device.SetSamplePumpCLCOn();
        }

        private void ExecuteSample1Command()
        {
            samplePressed = true;
            // Records the press so that leaving the page sets this level back to 0.0.
            Device.SetSamplePumpLevel(0.01);
        }

        private void ExecuteTurnOnSolLph2Command()
        {            
            Device.SetSolenoid(true);
            Device.SetLPH2On();                 
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            if (samplePressed)
            {                
                Device.SetSamplePumpLevel(0.0);
            }
            // Pairs with the re-subscription in OnNavigatedTo; without it, coming back to the page
            // would add a second handler and each poll would be processed twice.
            Device.PhxDataPolled -= DeviceOnPhxDataPolled;
            base.OnNavigatedFrom(parameters);
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Only update the device when a new device is selected. The poll handler is removed
            // when the page is left, so the same device gets it back here.
            if (Device == parameters["device"] as IPhx42DeviceService)
            {
                // Same device as before, or both null: only restore the poll handler and keep the
                // values already loaded.
                if (Device != null) Device.PhxDataPolled += DeviceOnPhxDataPolled;
                return;
            }

            // Switching to a new device; the poll handler on the previous device was removed when
            // the page was left.
            Device = parameters["device"] as IPhx42DeviceService;
            Device.PhxDataPolled += DeviceOnPhxDataPolled;

            // Each load step has its own try so that one failure does not skip the others.
            // Exceptions are swallowed, and the affected properties keep their previous values,
            // which may belong to the previously shown device.
            try
            {
                BatterySN = Device.GetBatterySN();
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                var stackTrace = ex.StackTrace;
            }

            try
            {
                var levels = Device.GetAutoIgnitionParameters();
                if (levels != null)
                {
                    SampleSetPoint = levels.SampleSetpoint;
                    CombustionSetPoint = levels.CombustionSetpoint;
                    // Four decimal places in the current culture, e.g. 0.5 becomes "0.5000".
                    LPH2SetPoint = $"{levels.LPH2Setpoint:0.0000}";
                }              
            }
            catch (Exception)
            {
            }

            try
            {
                var unitSettingsResults = unitSettingsRepository.GetBySerial(Device.SerialNumber);
                // Uses the first product settings entry; an empty list throws, which the catch
                // below absorbs, leaving Settings as it was.
                var productSettingsResults = productSettingsRepository.GetAll()[0];

                // One pair per reflected property, with the property name as key and its value's
                // ToString as value; a null value gives a null string. Because this is a list, the
                // same key from both sources appears twice.
                Settings = unitSettingsResults.GetProperties().Select(p => new KeyValuePair<string, string>(p.Name, p.GetValue(unitSettingsResults)?.ToString())).ToList();
                Settings.AddRange(productSettingsResults.GetProperties().Select(p => new KeyValuePair<string, string>(p.Name, p.GetValue(productSettingsResults)?.ToString())));
                // AddRange on the list raises no notification, so the sorted list is assigned back
                // through the setter to refresh bindings; OrderBy uses the default
                // culture-sensitive string comparison.
                Settings = Settings.OrderBy(s => s.Key).ToList();
            }
            catch (Exception)
            {
            }
            // Assigned outside the try blocks, so the name shows even when the settings fail to
            // load.
            Name = Device.SerialNumber;
        }

        /// <summary>
        /// Converts one poll's string values into the display fields. A value that double.Parse or
        /// decimal.Parse cannot read throws and leaves the rest of that poll's fields unassigned.
        /// The same exception also skips the notification and the prevDateTime update, so the next
        /// UpdateTime spans both polls.
        /// </summary>
        private void DeviceOnPhxDataPolled(object sender, Cyvotro.Common.Devices.DataPolledEventArgs dataArgs)
        {
            var timer = new Stopwatch();
            timer.Start();

            updateTime = (int)(DateTime.Now - prevDateTime).TotalMilliseconds;
            ppm = dataArgs.PhxProperties["PPM"];
            picoAmps = double.Parse(dataArgs.PhxProperties["PicoAmps"]);
            combustionPressure = double.Parse(dataArgs.PhxProperties["CombustionPressure"]);
            combustionPpl = double.Parse(dataArgs.PhxProperties["CombustionPPL"]);
            samplePressure = double.Parse(dataArgs.PhxProperties["SamplePressure"]);
            samplePpl = double.Parse(dataArgs.PhxProperties["SamplePPL"]);

            // Negative LPH2 readings are clamped to zero and formatted to four decimals. For
            // example, "-0.2" gives "0.0000" and "1.23456" gives "1.2346"; unreadable text also
            // shows "0.0000".
            if (double.TryParse(dataArgs.PhxProperties["LPH2"], out var lph2Double))
            {
                if (lph2Double < 0) lph2Double = 0;
                lph2 = $"{lph2Double:0.0000}";
            }
            else
            {
                lph2 = "0.0000";
            }

            // HPH2 is clamped at zero and capped for display. For example, 1500 gives "1200+PSI",
            // -3 gives "0PSI" and 850.5 gives "850.5PSI"; unreadable text is shown raw with a
            // lowercase "psi" suffix.
            if (double.TryParse(dataArgs.PhxProperties["HPH2"], out var hph2Double))
            {
                if (hph2Double < 0) hph2Double = 0;
                hph2 = (hph2Double > 1200) ? "1200+" : hph2Double.ToString();
                hph2 += "PSI";
            }
            else
            {
                hph2 = dataArgs.PhxProperties["HPH2"] + "psi";
            }
            
            externalTemp = double.Parse(dataArgs.PhxProperties["ExternalTemp"]); 
            internalTemp = double.Parse(dataArgs.PhxProperties["InternalTemp"]);           
            batteryStatus = dataArgs.PhxProperties["BatteryStatus"];
            // Shown as the raw text with a percent sign appended, with no numeric check.
            batteryCharge = dataArgs.PhxProperties["BatteryCharge"] + "%";
            current = double.Parse( dataArgs.PhxProperties["Current"]);
            ppmAverage = decimal.Parse(dataArgs.PhxProperties["PPMAverage"]);
            vacuum = dataArgs.PhxProperties["Vacuum"].ToString();
            needleValve = dataArgs.PhxProperties["NeedleValve"];
            caseTemp = dataArgs.PhxProperties["CaseTemp"];
                      
            // An empty property name tells bindings that every property changed, so all directly
            // written fields, and PpmAverageCount, refresh together after the whole poll is
            // applied.
            RaisePropertyChanged(""); 
            // Taken after processing, so UpdateTime measures the gap between polls rather than the
            // time spent handling one.
            prevDateTime = DateTime.Now;
            timer.Stop();
        }
    }
}
