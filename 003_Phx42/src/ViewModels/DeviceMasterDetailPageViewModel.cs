/*
 * Backs the device menu: it keeps the device handed in on first navigation and exposes one command
 * per menu entry, each of which navigates under NavigationPage/LimitedReadingsPage and passes that
 * device as the "device" parameter. Ship, self-check and report-issue go through the EW login page
 * first when ewService reports no login, and they pass the real target as "destinationUri" so the
 * login page can continue there afterwards. Device details chooses between an access page and a
 * details page from the Phx42DiagCert flag or an LDAR bypass file. Disconnect releases the device
 * on a worker thread and resets navigation to device discovery.
 */
using System;
using System.Threading.Tasks;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Phx42.Commands;
using Phx42.Services;
using Prism.Commands;
using Prism.Navigation;

namespace Phx42.ViewModels
{
    public class DeviceMasterDetailPageViewModel : BaseViewModel
    {
        readonly INavigationService navigationService;
        readonly IFileManager fileManager;
        readonly IEWService ewService;
        readonly double minButtonHeight = 40;
        /// <summary>
        /// One fifteenth of the main page height, floored at 40 and recomputed on each read; a
        /// 900-unit page gives 60, while a 450-unit page gives 30, so 40 is used.
        /// </summary>
        public double ButtonHeight => Math.Max(minButtonHeight,Xamarin.Forms.Application.Current.MainPage.Height/15);

        /// <summary>
        /// Set true in the constructor and cleared as soon as a disconnect starts, so the button
        /// cannot start a second disconnect while the first is still running.
        /// </summary>
        bool disconnectEnabled;
        public bool DisconnectEnabled
        {
            get => disconnectEnabled;
            protected set => SetProperty(ref disconnectEnabled, value);
        }
        
        /// <summary>
        /// Null until OnNavigatedTo receives a "device" parameter, and every command forwards it as
        /// "device". The setter raises no change notification, which is why IsPhx42 is raised by
        /// hand.
        /// </summary>
        public IPhxDeviceService Device
        {
            get;
            protected set;
        }

        /// <summary>
        /// True only when the device also implements IPhx42DeviceService.
        /// </summary>
        public bool IsPhx42
        {
            get
            {
                return Device is IPhx42DeviceService;
            }
        }
        public DelegateCommand CalibrateCommand { get; protected set; }
        public DelegateCommand SelfCheckCommand { get; protected set; }
        public DelegateCommand DeviceDetailsCommand { get; protected set; }
        public AsyncCommand DisconnectCommand { get; protected set; }        
        public DelegateCommand UpdateFirmwareCommand { get; protected set; }
        public DelegateCommand ShipCommand { get; protected set; }
        public DelegateCommand ReportIssueCommand { get; protected set; }
        public DelegateCommand SettingsCommand { get; protected set; }
        public DelegateCommand SurveyComponentsCommand { get; protected set; }
        public DelegateCommand SurveyComponents2Command { get; protected set; }
        public DelegateCommand AboutCommand { get; protected set; }

        public DeviceMasterDetailPageViewModel(
            INavigationService navigationService,
            IFileManager fileManager,
            IEWService ewService)
        {
            this.navigationService = navigationService;
            this.fileManager = fileManager;
            this.ewService = ewService;

            DisconnectEnabled = true;
            CalibrateCommand = new DelegateCommand(ExecuteCalibrateCommand);
            SelfCheckCommand = new DelegateCommand(ExecuteSelfCheckCommand);
            DeviceDetailsCommand = new DelegateCommand(ExecuteDeviceDetailsCommand);
            DisconnectCommand = new AsyncCommand(ExecuteDisconnectCommand);
            UpdateFirmwareCommand = new DelegateCommand(ExecuteUpdateFirmwareCommand);
            ShipCommand = new DelegateCommand(ExecuteShipCommand);
            ReportIssueCommand = new DelegateCommand(ExecuteReportIssueCommand);
            SettingsCommand = new DelegateCommand(ExecuteSettingsCommand);
            SurveyComponentsCommand = new DelegateCommand(ExecuteSurveyComponentsCommand);
            SurveyComponents2Command = new DelegateCommand(ExecuteSurveyComponents2Command);
            AboutCommand = new DelegateCommand(ExecuteAboutCommand);
        }

        /// <summary>
        /// When logged in, this goes straight to the report page. Otherwise it opens EW login with
        /// ReportIssue as "destinationUri", so the login page can continue there after a successful
        /// check.
        /// </summary>
        async void ExecuteReportIssueCommand()
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("device",Device);
            var destinationUri = KnownUris.EWLogin;
            if (ewService.IsLoggedIn)
            {
                destinationUri = KnownUris.ReportIssue;
            }
            else
            {
                navigationParameters.Add("destinationUri",KnownUris.ReportIssue);
            }
            await navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{destinationUri}", navigationParameters);
        }

        void ExecuteSurveyComponentsCommand()
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("device", Device);
            // SurveyCompType is shared static state, set before navigating so the survey page
            // picks its mode. The two survey commands open the same page and differ only in this
            // value.
            StaticData.SurveyCompType = SurveyCompType.Normal;
            navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{KnownUris.SurveyComponents}", navigationParameters);
        }

        void ExecuteSurveyComponents2Command()
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("device", Device);
            // FifteenSec here versus Normal in the other survey command; nothing else differs.
            StaticData.SurveyCompType = SurveyCompType.FifteenSec;
            navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{KnownUris.SurveyComponents}", navigationParameters);
        }

        async void ExecuteSettingsCommand()
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("device", Device);
            navigationService.GetNavigationUriPath();
            // The leading "/" makes this an absolute path that rebuilds the stack from a new
            // DeviceMasterDetailPage, which receives the same device through its own
            // OnNavigatedTo.
            await navigationService.NavigateAsync($"/DeviceMasterDetailPage/NavigationPage/LimitedReadingsPage/{KnownUris.Settings}", navigationParameters, false);
        }

        void ExecuteAboutCommand()
        {
            var navigationParameters = new NavigationParameters { { "device", Device } };
            navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{KnownUris.About}", navigationParameters);
        }

        async void ExecuteShipCommand()
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("device", Device);
            var destinationUri = KnownUris.EWLogin;
            if (ewService.IsLoggedIn)
            {
                destinationUri = KnownUris.Ship;
            }
            else
            {
                navigationParameters.Add("destinationUri", KnownUris.Ship);
            }
            await navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{destinationUri}", navigationParameters);
        }

        void ExecuteUpdateFirmwareCommand()
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("device", Device);
            navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{KnownUris.UpdateFirmware}", navigationParameters);
        }

        /// <summary>
        /// Disconnect runs on the thread pool so the UI thread stays responsive. Navigation to
        /// discovery follows whether or not Disconnect throws.
        /// </summary>
        async Task ExecuteDisconnectCommand()
        {
            try
            {
                DisconnectEnabled = false;
                await Task.Run(() => { Device.Disconnect(); });
            }
            catch
            {
            }
            // The absolute path replaces the whole stack with the discovery page, so this menu and
            // its device reference are left behind.
            navigationService.NavigateAsync($"/{KnownUris.DeviceDiscovery}");           
        }

        async void ExecuteDeviceDetailsCommand()
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("device", Device);
            // Phx42 devices go to DeviceDetails and other devices to DeviceDetails21. Both start
            // at AccessDetails, and both need a logged-in user with Phx42DiagCert or an existing
            // LDAR bypass file; the && means UserInfo is read only after a login.
            if (Device is IPhx42DeviceService)
            {
                var destinationUri = KnownUris.AccessDetails;
                if ((ewService.IsLoggedIn && ewService.UserInfo.Phx42DiagCert) ||
                    fileManager.FileExists(KnownFilePaths.GetLDARBypassFilePath(fileManager)))
                {
                    destinationUri = KnownUris.DeviceDetails;
                }
                await navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{destinationUri}", navigationParameters);
            }
            else
            {
                var destinationUri = KnownUris.AccessDetails;
                if ((ewService.IsLoggedIn && ewService.UserInfo.Phx42DiagCert) ||
                    fileManager.FileExists(KnownFilePaths.GetLDARBypassFilePath(fileManager)))
                {
                    destinationUri = KnownUris.DeviceDetails21;
                }
                await navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{destinationUri}", navigationParameters);
            }
        }

        async void ExecuteSelfCheckCommand()
        {
            var navigationParameters = new NavigationParameters();
            navigationParameters.Add("device", Device);
            var destinationUri = KnownUris.EWLogin;
            if (ewService.IsLoggedIn)
            {
                destinationUri = KnownUris.SelfCheck;
            }
            else
            {
                navigationParameters.Add("destinationUri", KnownUris.SelfCheck);
            }
            await navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{destinationUri}", navigationParameters);
        }

        /// <summary>
        /// Calibration opens directly, without the login step the ship and self-check entries use.
        /// </summary>
        async void ExecuteCalibrateCommand()
        {
            try
            {
                var navigationParameters = new NavigationParameters();
                navigationParameters.Add("device", Device);
                await navigationService.NavigateAsync($"NavigationPage/LimitedReadingsPage/{KnownUris.Calibrate}", navigationParameters);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Only the first device is kept. Later returns to this page, with or without a
            // "device" parameter, leave it unchanged.
            if(Device != null)
                return;

            Device = parameters["device"] as IPhxDeviceService;
            navigationService.GetNavigationUriPath();

            // Needed because Device has no notifying setter, so bindings on IsPhx42 would not
            // update otherwise.
            RaisePropertyChanged("IsPhx42");
        }
    }
}
