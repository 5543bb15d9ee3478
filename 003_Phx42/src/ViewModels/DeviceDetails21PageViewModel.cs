/*
 * Shows live readings from a device and lets the user toggle its pump and two solenoids.
 * OnNavigatedTo stores the device from the navigation parameters and subscribes
 * DeviceOnPhxDataPolled to PhxDataPolled; OnNavigatedFrom unsubscribes it. Each poll copies string
 * readings into backing fields, parses numbers with Double.Parse and flags with Boolean.Parse,
 * then raises one change notification covering every property. The toggle commands read the flags
 * from the latest poll to decide whether to send on or off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Phx42.Repositories;
using Cyvotro.Common.Devices.Services;
using Prism.Commands;
using Prism.Navigation;

namespace Phx42.ViewModels
{
	public class DeviceDetails21PageViewModel : BaseViewModel
    {
        private string name;
        private string batterySn;
        private double batteryVoltage;
        private double chamberOuterTemp;
        private string lph2SetPoint;
        private double airPressure;
        private string ppm;
        private double tankPressure;
        private double thermoCouple;
        private double samplePressure;
        private double picoAmps;
        private string lph2;
        private string hph2;
        private double systemCurrent;
        private double pumpPower;
        private string isPumpAOn;
        private string isSolenoidAOn;
        private double current;
        private decimal ppmAverage;
        private int updateTime;
        private bool pumpOn;
        private bool samplePressed;
        private string solAStatus;
        private string solBStatus;
        private string phx21IgniteText;
        private bool solAOn;
        private bool solBOn;
        private string vacuum;
        private string isSolenoidBOn;
        private string isIgnited;
        private List<KeyValuePair<string, string>> settings;
        /// <summary>
        /// Time of the previous poll, used to measure the interval between polls; it starts at
        /// construction time, so the first interval is measured from when the view model was
        /// created.
        /// </summary>
        private DateTime prevDateTime = DateTime.Now;
        private readonly IProductSettingsRepository productSettingsRepository;
        private readonly IUnitSettingsRepository unitSettingsRepository;
        private readonly INavigationService navigationService;
        private string pumpText;

        public IPhxDeviceService Device { get; protected set; }

        public string PumpText
        {
	        // Computed from pumpOn and names the action the button performs: it reads "PUMP OFF"
	        // while the pump is on.
	        get => "PUMP " + (pumpOn ? "OFF" : "ON");
	        protected set => SetProperty(ref pumpText, value);
        }
        public string SolAStatus
        {
	        get => solAStatus;
	        protected set => SetProperty(ref solAStatus, value);
        }

        public string SolBStatus
        {
	        get => solBStatus;
	        protected set => SetProperty(ref solBStatus, value);
        }

        public string Phx21IgniteText
        {
	        get => phx21IgniteText;
	        protected set => SetProperty(ref phx21IgniteText, value);
        }

        /// <summary>
        /// The setter writes the field directly but sets SolAStatus through its property, so true
        /// produces "Sol A ON" and raises a change for the status text.
        /// </summary>
        protected bool SolAOn
        {
	        get => solAOn;
	        set
            {
                solAOn = value;
                SolAStatus = "Sol A " + (solAOn ? "ON" : "OFF");
            }
        }

        /// <summary>
        /// Same pattern as SolAOn: true gives "Sol B ON", false gives "Sol B OFF".
        /// </summary>
        protected bool SolBOn
        {
	        get => solBOn;
	        set
            {
                solBOn = value;
                SolBStatus = "Sol B " + (solBOn ? "ON" : "OFF");
            }
        }

        public string Name
        {
	        get => name;
	        protected set => SetProperty(ref name, value);
        }

        public string Ppm
        {
	        get => ppm;
	        protected set => SetProperty(ref ppm, value);
        }

        public double BatteryVoltage
        {
	        get => batteryVoltage;
	        protected set => SetProperty(ref batteryVoltage, value);
        }

        public double ChamberOuterTemp
        {
	        get => chamberOuterTemp;
	        protected set => SetProperty(ref chamberOuterTemp, value);
        }

        public double SamplePressure
        {
	        get => samplePressure;
	        protected set => SetProperty(ref samplePressure, value);
        }

        public double AirPressure
        {
	        get => airPressure;
	        protected set => SetProperty(ref airPressure, value);
        }

        public double TankPressure
        {
	        get => tankPressure;
	        protected set => SetProperty(ref tankPressure, value);
        }

        public double ThermoCouple
        {
	        get => thermoCouple;
	        protected set => SetProperty(ref thermoCouple, value);
        }

        public double PicoAmps
        {
	        get => picoAmps;
	        protected set => SetProperty(ref picoAmps, value);
        }

        public double SystemCurrent
        {
	        get => systemCurrent;
	        protected set => SetProperty(ref systemCurrent, value);
        }

        public double PumpPower
        {
	        get => pumpPower;
	        protected set => SetProperty(ref pumpPower, value);
        }

        public string IsPumpAOn
        {
	        get => isPumpAOn;
	        protected set => SetProperty(ref isPumpAOn, value);
        }

        public string IsSolenoidAOn
        {
	        get => isSolenoidAOn;
	        protected set => SetProperty(ref isSolenoidAOn, value);
        }

        public string IsSolenoidBOn
        {
	        get => isSolenoidBOn;
	        protected set => SetProperty(ref isSolenoidBOn, value);
        }

        public string IsIgnited
        {
	        get => isIgnited;
	        protected set => SetProperty(ref isIgnited, value);
        }

        public DelegateCommand PumpToggleCommand { get; protected set; }
        public DelegateCommand SolAToggleCommand { get; protected set; }
        public DelegateCommand SolBToggleCommand { get; protected set; }

        public DeviceDetails21PageViewModel(IProductSettingsRepository productSettingsRepository,
            IUnitSettingsRepository unitSettingsRepository)
        {
            this.productSettingsRepository = productSettingsRepository;
            this.unitSettingsRepository = unitSettingsRepository;
            this.PumpToggleCommand = new DelegateCommand(OnPumpToggleCommand);
            this.SolAToggleCommand = new DelegateCommand(OnSolAToggleCommand);
            this.SolBToggleCommand = new DelegateCommand(OnSolBToggleCommand);
        }

        /// <summary>
        /// Uses pumpOn from the latest poll. Before any poll arrives it is false, so the first
        /// press sends TurnOnPump.
        /// </summary>
        private void OnPumpToggleCommand()
        {
            if (pumpOn)
            {
                Device.TurnOffPump();

            }
            else
            {
                Device.TurnOnPump();
            }
        }

        /// <summary>
        /// Chooses off or on from the solenoid B state in the latest poll.
        /// </summary>
        private void OnSolBToggleCommand()
        {
            if (SolBOn)
            {
                Device.SetSolenoidBOff();
            }
            else
            {
                Device.SetSolenoidBOn();
            }
        }

        /// <summary>
        /// Chooses off or on from the solenoid A state in the latest poll.
        /// </summary>
        private void OnSolAToggleCommand()
        {
            if (SolAOn)
            {
                Device.SetSolenoidAOff();
            }
            else
            {
                Device.SetSolenoidAOn();
            }
        }


        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Returning to the page with the same device skips this and only attaches the poll
            // handler again, which OnNavigatedFrom removed.
            if (Device == (parameters["device"] as IPhxDeviceService))
            {
                if (Device != null) Device.PhxDataPolled += DeviceOnPhxDataPolled;
                return;
            }
            // A different device replaces the old one; OnNavigatedFrom has already detached the
            // handler from the previous device.
            Device = parameters["device"] as IPhxDeviceService;

            Device.PhxDataPolled += DeviceOnPhxDataPolled;
            Name = Device.SerialNumber;
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // Detaches the poll handler so a device left on another page no longer updates this
            // view model.
            Device.PhxDataPolled -= DeviceOnPhxDataPolled;
        }

        private void DeviceOnPhxDataPolled(object sender, Cyvotro.Common.Devices.DataPolledEventArgs dataArgs)
        {
            Stopwatch fullSpan = new Stopwatch();
            fullSpan.Start();
            // Milliseconds since the previous poll; for example, polls 500 ms apart give 500.
            updateTime = (int) (DateTime.Now - prevDateTime).TotalMilliseconds;
            ppm = dataArgs.PhxProperties["Ppm"];
            // Double.Parse uses the current culture, so the decimal separator in the reported
            // strings must match it or parsing throws.
            batteryVoltage = Double.Parse(dataArgs.PhxProperties["BatteryVoltage"]);
            chamberOuterTemp = Double.Parse(dataArgs.PhxProperties["ChamberOuterTemp"]);
            samplePressure = Double.Parse(dataArgs.PhxProperties["SamplePressure"]);
            airPressure = Double.Parse(dataArgs.PhxProperties["AirPressure"]);
            tankPressure = Double.Parse(dataArgs.PhxProperties["TankPressure"]);
            thermoCouple = Double.Parse(dataArgs.PhxProperties["ThermoCouple"]);
            picoAmps = Double.Parse(dataArgs.PhxProperties["PicoAmps"]);
            systemCurrent = Double.Parse(dataArgs.PhxProperties["SystemCurrent"]);
            pumpPower = Double.Parse(dataArgs.PhxProperties["PumpPower"]);
            isPumpAOn = dataArgs.PhxProperties["IsPumpAOn"];
            isSolenoidAOn = dataArgs.PhxProperties["IsSolenoidAOn"];
            isSolenoidBOn = dataArgs.PhxProperties["IsSolenoidBOn"];
            isIgnited = dataArgs.PhxProperties["IsIgnited"];
            // Reads the IsPumpAOn property, which returns the field set a few lines above, so
            // pumpOn reflects this poll.
            pumpOn = Boolean.Parse(IsPumpAOn);
            // Goes through the property setters so the Sol A and Sol B status texts are rebuilt.
            SolAOn = Boolean.Parse(dataArgs.PhxProperties["IsSolenoidAOn"]);
            SolBOn = Boolean.Parse(dataArgs.PhxProperties["IsSolenoidBOn"]);

            // An empty property name tells bindings that every property changed. This is needed
            // because the fields above were written directly, bypassing SetProperty.
            RaisePropertyChanged("");
            prevDateTime = DateTime.Now;
            fullSpan.Stop();
            
        }

        

    }
}
