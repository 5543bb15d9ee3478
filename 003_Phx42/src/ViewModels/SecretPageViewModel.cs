/*
 * Backs a page that fetches settings by hand: product settings and per-unit settings are pulled
 * from ewService and saved in local repositories. The constructor reads what is already stored to
 * show the product settings date and the list of stored units. Each fetch command runs the service
 * call and the save on a background task and passes the new display value back through the main
 * thread. It then shows a success or error alert chosen by a flag set inside the task, and Done
 * navigates back.
 */
using System.Linq;
using System.Threading.Tasks;
using Phx42.Commands;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using Cyvotro.Common.Services;

namespace Phx42.ViewModels
{
    public class SecretPageViewModel : BaseViewModel
    {
        readonly IUnitSettingsRepository unitSettingsRepository;
        readonly IProductSettingsRepository productSettingsRepository;
        readonly IEWService ewService;
        readonly ILoggingService loggingService;
        readonly IPageDialogService pageDialogService;
        readonly INavigationService navigationService;

        /// <summary>
        /// Serial number entered by the user; it starts as the prefix "phx42-" and is lower-cased
        /// for the lookup and in the alerts.
        /// </summary>
        public string Phx42Sn { get; set; }

        /// <summary>
        /// Short date of the first stored product settings row, or the placeholder text when none
        /// is stored.
        /// </summary>
        string productSettingsVersion;
        public string ProductSettingsVersion
        {
            get => productSettingsVersion;
            protected set => SetProperty(ref productSettingsVersion, value);
        }

        UnitSettingSummary[] currentUnitSettings;
        public UnitSettingSummary[] CurrentUnitSettings
        {
            get => currentUnitSettings;
            protected set => SetProperty(ref currentUnitSettings, value);
        }

        public AsyncCommand GetPhx42SettingsCommand { get; protected set; }
        public AsyncCommand GetProductSettingsCommand { get; protected set; }

        public DelegateCommand DoneCommand { get; protected set; }

        public SecretPageViewModel(
            IUnitSettingsRepository unitSettingsRepository,
            IProductSettingsRepository productSettingsRepository,
            IEWService ewService,
            ILoggingService loggingService,
            IPageDialogService pageDialogService,
            INavigationService navigationService
        )
        {
            this.unitSettingsRepository = unitSettingsRepository;
            this.productSettingsRepository = productSettingsRepository;
            this.ewService = ewService;
            this.loggingService = loggingService;
            this.pageDialogService = pageDialogService;
            this.navigationService = navigationService;

            Phx42Sn = "phx42-";
            ProductSettingsVersion = "No product settings";

            // Only the first row is read; the fetch command saves its result with Id 1.
            var productSettings = productSettingsRepository.GetAll();
            if (productSettings.Length > 0)
            {
                ProductSettingsVersion = productSettings[0].DateUpdated.ToString("d");
            }

            GetPhx42SettingsCommand = new AsyncCommand(ExecuteGetPhx42SettingsCommand);
            GetProductSettingsCommand = new AsyncCommand(ExecuteGetProductSettingsCommand);
            DoneCommand = new DelegateCommand(ExecuteDoneCommand);

            RefreshCurrentUnitSettings();
        }

        void ExecuteDoneCommand()
        {
            navigationService.GoBackAsync();
        }

        /// <summary>
        /// Fetches the product settings, saves them with Id 1 and reads the date back from the
        /// repository for display. Any exception from the service or the repository becomes the
        /// generic error alert.
        /// </summary>
        async Task ExecuteGetProductSettingsCommand()
        {
            bool success = false;
            await Task.Run(() =>
            {
                try
                {
                    var ps = ewService.GetProductSettings();
                    ps.Id = 1;
                    productSettingsRepository.InsertOrUpdate(ps);
                    var version = productSettingsRepository.GetAll()[0].DateUpdated.ToString("d");
                    // The property is bound to the view, so it is set on the main thread rather
                    // than from the worker.
                    Device.BeginInvokeOnMainThread(() => ProductSettingsVersion = version);
                    success = true;
                }
                catch (System.Exception e)
                {
                    success = false;
                }
            });
            if (!success)
            {
                pageDialogService.DisplayAlertAsync(AppResources.Error, "Error getting product settings.  Ensure you have a valid internet connection.", AppResources.OK);
                return;
            }
            else
            {
                pageDialogService.DisplayAlertAsync("Success", "Retrieved Product Settings", AppResources.OK);
            }
        }

        /// <summary>
        /// Looks up settings for the lower-cased serial, so "PHX42-ABC" is sent as "phx42-abc",
        /// saves them and refreshes the list. Any exception in the task ends in the error alert.
        /// </summary>
        async Task ExecuteGetPhx42SettingsCommand()
        {
            bool success = false;
            await Task.Run(() =>
            {
                try
                {
                    var settings = ewService.GetUnitSettings(Phx42Sn.ToLower());
                    unitSettingsRepository.InsertOrUpdate(settings);
                    // The bound list is refreshed on the main thread.
                    Device.BeginInvokeOnMainThread(RefreshCurrentUnitSettings);
                    success = true;
                }
                catch(System.Exception e)
                {
                    success = false;
                }
            });
            if (!success)
            {
                pageDialogService.DisplayAlertAsync(AppResources.Error, $"Error getting data for {Phx42Sn.ToLower()}.  Ensure data exists in Customer Support Portal and you have a valid internet connection.", AppResources.OK);
                return;
            }
            else
            {
                pageDialogService.DisplayAlertAsync("Success", $"Retrieved data for {Phx42Sn.ToLower()}", AppResources.OK);
            }
        }

        /// <summary>
        /// Rebuilds the display list from every stored unit setting, turning each version date into
        /// a short date string.
        /// </summary>
        void RefreshCurrentUnitSettings()
        {
            var unitSettings = unitSettingsRepository.GetAll();
            // Rows are ordered by the settings version date, oldest first.
            CurrentUnitSettings = unitSettings.OrderBy(s => s.VersionDate).Select(s => new UnitSettingSummary(s.Phx42SerialNumber, s.VersionDate.ToString("d"))).ToArray();
        }
    }

    /// <summary>
    /// Display row that pairs a serial number with a date already formatted as text.
    /// </summary>
    public class UnitSettingSummary
    {
        public string Phx42Sn { get; set; }
        public string DateTime { get; set; }

        public UnitSettingSummary(string phx42Sn, string dateTime)
        {
            Phx42Sn = phx42Sn;
            DateTime = dateTime;
        }
    }
}
