using Prism;
using Prism.Ioc;
using Phx42.ViewModels;
using Phx42.Views;
using Prism.Navigation;
using Prism.DryIoc;
using Prism.Services;
using Cyvotro.Common.Services;
using Xamarin.Forms;

namespace Phx42
{
    public partial class App : PrismApplication
    {
        private IPageDialogService pageDialogService;
        private ILoggingService loggingService;
        public App(IPlatformInitializer initializer) : base(initializer) { }


        /// <summary>
        /// Prism calls this as async void, so an exception escaping it cannot be awaited by the
        /// caller; the catch below keeps failures inside and logged.
        /// </summary>
        protected override async void OnInitialized()
        {
            try
            {
                // Loads the App.xaml resources, which must exist before navigation because pages
                // resolve these StaticResource keys.
                InitializeComponent();
                loggingService.Info("Initialized");
                loggingService.Info("Navigating to Device Discovery");
                // Wrapping the discovery page in a NavigationPage applies the implicit bar colour
                // style.
                await NavigationService.NavigateAsync("NavigationPage/DeviceDiscoveryPage");
            }
            catch (System.Exception ex)
            {
                loggingService.Error("Error on initialization");
                loggingService.Error(ex);
            }
           
        }
        
        protected override void OnStart()
        {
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
                loggingService.Error("App Center configuration error");
                loggingService.Error(ex.Message);
                loggingService.Error(ex.StackTrace);
            }
        }
        
    }
}
