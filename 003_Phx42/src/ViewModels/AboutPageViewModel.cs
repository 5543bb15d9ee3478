/*
 * Shows the app version, the device firmware version and, for a Phx42 device, the parameter
 * version date. OnNavigatedTo takes the device from the "device" navigation parameter and does
 * nothing when it is the same instance as before. With no device it shows "ERROR"; otherwise it
 * shows "Loading..." and reads the versions on a background task. The Done command navigates back.
 */
using System;
using System.Threading.Tasks;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Views;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace Phx42.ViewModels
{
    public class AboutPageViewModel : BaseViewModel
    {
        readonly INavigationService _navigationService;
        string _firmwareVersion, _paramVersion;

        public string AppVersion { get; }

        public string FirmwareVersion
        {
            get => _firmwareVersion;
            private set => SetProperty(ref _firmwareVersion, value);
        }

        public string ParamVersion
        {
            get => _paramVersion;
            private set => SetProperty(ref _paramVersion, value);
        }

        public DelegateCommand DoneCommand { get; }
        /// <summary>
        /// The setter raises a change only for IsPhx42, which is derived from Device through
        /// Device42, so bindings on IsPhx42 follow a new device.
        /// </summary>
        public IPhxDeviceService Device
        {
            get => device;
            protected set
            {
                device = value;
                OnPropertyChanged(nameof(IsPhx42));
            }
        }

        /// <summary>
        /// Null whenever the device does not implement IPhx42DeviceService, which also makes
        /// IsPhx42 false.
        /// </summary>
        public IPhx42DeviceService Device42 => Device as IPhx42DeviceService;

        public bool IsPhx42 => Device42 != null;

        IPhxDeviceService device;

        public AboutPageViewModel(INavigationService navigationService, IAppInfoService infoService)
        {
            _navigationService = navigationService;

            DoneCommand = new DelegateCommand(ExecuteDoneCommand);

            AppVersion = infoService.AppVersionName;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Reopening the page with the same device keeps the versions already read. This check
            // also returns when both values are null, leaving the version texts as they were.
            if (Device == parameters["device"] as IPhxDeviceService)
                return;

            Device = parameters["device"] as IPhxDeviceService;
            if (Device == null)
            {
                FirmwareVersion = "ERROR";
                ParamVersion = "ERROR";
                return;
            }

            FirmwareVersion = "Loading...";
            ParamVersion = "Loading...";

            // The reads run off the UI thread. A failed read shows "ERROR" in place of the text
            // still at "Loading...".
            Task.Run(() =>
            {
                try
                {
                    // The firmware read runs first. If it throws, ParamVersion is still
                    // "Loading..." and both texts become "ERROR". If only the parameter read
                    // throws, the firmware text read just before is kept.
                    FirmwareVersion = Device.GetFirmwareVersion();
                    if (Device42 != null)
                        ParamVersion = Device42.ReadParamVersion().ToShortDateString();
                }
                catch (Exception)
                {
                    if (FirmwareVersion == "Loading...") FirmwareVersion = "ERROR";
                    if (ParamVersion == "Loading...") ParamVersion = "ERROR";
                }
            });
        }

        private void ExecuteDoneCommand()
        {
            _navigationService.GoBackAsync();
        }
    }
}
