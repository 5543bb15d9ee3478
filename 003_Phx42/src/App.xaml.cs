/*
 * Sets up the Prism application by filling the DryIoc container with services, repositories,
 * processes, pages and dialogs, then opening the device discovery screen. RegisterTypes has to run
 * before the other overrides, because it resolves the logging service that OnInitialized and
 * OnStart write to. Startup failures are logged rather than rethrown.
 */
using Prism;
using Prism.Ioc;
using Phx42.ViewModels;
using Phx42.Views;
using Prism.Navigation;
using Prism.DryIoc;
using Prism.Services;
using Cyvotro.Common.Services;
using DryIoc;
using Phx42.PageDialogs;
using Phx42.Processes;
using Phx42.Repositories;
using Phx42.Services;
using Phx42.Views.SurveyComponents;
using Xamarin.Forms;

namespace Phx42
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Set from the shared dialog instance in RegisterTypes.
        /// </summary>
        private IPageDialogService pageDialogService;
        /// <summary>
        /// Resolved in RegisterTypes, so it is null until that method has run.
        /// </summary>
        private ILoggingService loggingService;
        public App(IPlatformInitializer initializer) : base(initializer) { }

        /// <summary>
        /// Runs after the platform's registrations, so the platform services (file manager,
        /// logging, database settings) are already there.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The container is stored first because the next line resolves from it, and
            // StaticData.Container then points at the same container the registrations below fill.
            StaticData.Container = containerRegistry.GetContainer();
            loggingService = StaticData.Container.Resolve<ILoggingService>();

            // One dialog service keeps the open dialog for every interface it serves.
            var dialogService = new CustomPageDialogService();
            pageDialogService = dialogService;
            // The same object is registered under its own class and three interfaces, so resolving
            // any of the four returns one instance.
            containerRegistry.RegisterInstance(dialogService);
            containerRegistry.RegisterInstance<IPageDialogService>(dialogService);
            containerRegistry.RegisterInstance<IExtendedPageDialogService>(dialogService);
            containerRegistry.RegisterInstance<IPickerDialogService>(dialogService);

            // Singletons give one shared instance per container, and the device manager interface
            // is mapped to MockDeviceManagerService.
            containerRegistry.RegisterSingleton<IDeviceManagerService, MockDeviceManagerService>();
            containerRegistry.RegisterSingleton<IEWService, EWService>();
            containerRegistry.RegisterSingleton<IMainThreadInvoker, MainThreadInvoker>();
            containerRegistry.RegisterSingleton<IErrorReportingService, ErrorReportingService>();
            containerRegistry.RegisterSingleton<IAlarmService, AlarmService>();
            // IntervalPoller and PpmAverageService are registered as their own classes, so
            // consumers must ask for the concrete type.
            containerRegistry.RegisterSingleton<IntervalPoller, IntervalPoller>();
            containerRegistry.RegisterSingleton<PpmAverageService, PpmAverageService>();
            containerRegistry.RegisterSingleton<IComponentRepository, ComponentRepository>();
            containerRegistry.RegisterSingleton<IInspectionRepository, InspectionRepository>();
            containerRegistry.RegisterSingleton<IPicklistRepository, PicklistRepository>();
            // Plain Register is transient, so every resolution of these repositories, services and
            // processes builds a new object.
            containerRegistry.Register<ISettingsRepository, SettingsRepository>();
            containerRegistry.Register<IProductSettingsRepository, ProductSettingsRepository>();
            containerRegistry.Register<IUnitSettingsRepository, UnitSettingsRepository>();
            containerRegistry.Register<IPhx42LastSeenRepository, Phx42LastSeenRepository>();
            containerRegistry.Register<IUserPassRepository, UserPassRepository>();
            containerRegistry.Register<ICsvImportExportService, CsvImportExportService>();
            containerRegistry.Register<IDelayService, DelayService>();
            containerRegistry.Register<IPredicateRunner, PredicateRunner>();
            containerRegistry.Register<ITimerService, TimerService>();
            containerRegistry.Register<IShipProcess, ShipProcess>();
            containerRegistry.Register<ISelfCheckProcess, SelfCheckProcess>();

            // Each page is registered under its type name, which is the key that navigation
            // strings such as the one in OnInitialized use.
            containerRegistry.RegisterForNavigation<NavigationPage>();
            containerRegistry.RegisterForNavigation<DeviceMasterDetailPage>();
            containerRegistry.RegisterForNavigation<DeviceDiscoveryPage>();
            containerRegistry.RegisterForNavigation<LimitedReadingsPage>();
            containerRegistry.RegisterForNavigation<CalibrationPage>();
            containerRegistry.RegisterForNavigation<SelfCheckPage>();
            containerRegistry.RegisterForNavigation<SelfCheck21Page>();
            containerRegistry.RegisterForNavigation<DeviceDetailsPage>();
            containerRegistry.RegisterForNavigation<DeviceDetails21Page>();
            containerRegistry.RegisterForNavigation<AccessDetailsPage>();
            containerRegistry.RegisterForNavigation<EWLoginPage>();
            containerRegistry.RegisterForNavigation<UpdateFirmwarePage>();
            containerRegistry.RegisterForNavigation<ShipPage>();
            containerRegistry.RegisterForNavigation<Ship21Page>();
            containerRegistry.RegisterForNavigation<SettingsPage>();
            containerRegistry.RegisterForNavigation<AboutPage>();
            containerRegistry.RegisterForNavigation<SecretPage>();
            containerRegistry.RegisterForNavigation<ReportIssuePage>();
            containerRegistry.RegisterForNavigation<SurveyComponentsPage>();
            containerRegistry.RegisterForNavigation<NewSurveyPage>();
            containerRegistry.RegisterForNavigation<EditComponentPage>();
            containerRegistry.RegisterForNavigation<LogReadingPage>();
            containerRegistry.RegisterForNavigation<LogReading2Page>();
            containerRegistry.RegisterForNavigation<ImportSurveyPage>();

            // Pairs each dialog view with its view model for Prism's dialog service.
            containerRegistry.RegisterDialog<MenuDialog, MenuDialogViewModel>();
            containerRegistry.RegisterDialog<BlankDialog, BlankDialogViewModel>();
        }


        /// <summary>
        /// Because this is async void, no caller can await it or observe its exceptions, so the
        /// try/catch is the only place a failure from XAML loading or the first navigation gets
        /// recorded.
        /// </summary>
        protected override async void OnInitialized()
        {
            try
            {
                InitializeComponent();
                loggingService.Info("Initialized");
                loggingService.Info("Navigating to Device Discovery");
                // The path wraps DeviceDiscoveryPage inside a NavigationPage, so later pages are
                // pushed onto a navigation stack; both segments must match names registered in
                // RegisterTypes.
                await NavigationService.NavigateAsync("NavigationPage/DeviceDiscoveryPage");
            }
            catch (System.Exception ex)
            {
                // A fixed message is logged first, then the exception object itself.
                loggingService.Error("Error on initialization");
                loggingService.Error(ex);
            }
           
        }
        
        protected override void OnStart()
        {
            // The base implementation runs before the logging.
            base.OnStart();

            try
            {
                loggingService.Info("OnStart");
                // Handle when your app starts
                loggingService.Info("Configuring app center");
                loggingService.Info("App Center configured");
            }
            catch (System.Exception ex)
            {
                // Unlike OnInitialized, this handler logs the message and the stack trace as two
                // separate entries instead of passing the exception.
                loggingService.Error("App Center configuration error");
                loggingService.Error(ex.Message);
                loggingService.Error(ex.StackTrace);
            }
        }
        
    }
}
