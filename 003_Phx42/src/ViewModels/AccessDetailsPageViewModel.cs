/*
 * Gates access to the device details page behind a code of the day, or sends the user through the
 * EW login page instead. The device arrives in the "device" navigation parameter and is passed on
 * to whichever page opens next. A correct code opens the details page chosen by device type, and a
 * wrong one shows an error alert.
 */
using System;
using Cyvotro.Common.Devices.Services;
using Phx42.Resources;
using Phx42.Views;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace Phx42.ViewModels
{
    public class AccessDetailsPageViewModel : BaseViewModel
    {
        private readonly INavigationService navigationService;
        private readonly IPageDialogService dialogService;

        public IPhxDeviceService Device { get; protected set; }

        public DelegateCommand EWLoginCommand { get; protected set; }
        public string CodeOfTheDay { get; set; }
        public DelegateCommand SubmitCommand { get; protected set; }

        public AccessDetailsPageViewModel(INavigationService navigationService, IPageDialogService dialogService)
        {
            this.navigationService = navigationService;
            this.dialogService = dialogService;

            EWLoginCommand = new DelegateCommand(ExecuteEWLoginCommand);
            SubmitCommand = new DelegateCommand(ExecuteSubmitCommand);
        }

        async void ExecuteSubmitCommand()
        {
            // This is exact string equality, so differences in case or whitespace count as an
            // incorrect code.
            if (CodeOfTheDay == GetCodeOfTheDay())
            {
                var navigationParams = new NavigationParameters();
                navigationParams.Add("device", Device);
                string uri = KnownUris.DeviceDetails;
                // Any device that does not implement IPhx42DeviceService, a null Device included,
                // is sent to DeviceDetails21.
                if (!(Device is IPhx42DeviceService))
                    uri = KnownUris.DeviceDetails21;
                await navigationService.NavigateAsync(uri, navigationParams);
            }
            else
            {
                await dialogService.DisplayAlertAsync(AppResources.Error, AppResources.IncorrectCode, AppResources.OK);
            }
        }

        async void ExecuteEWLoginCommand()
        {
            var navigationParams = new NavigationParameters();
            string uri = KnownUris.DeviceDetails;
            if (!(Device is IPhx42DeviceService))
                uri = KnownUris.DeviceDetails21;
            navigationParams.Add("device", Device);
            // The login page receives the details page chosen here, together with the device,
            // rather than this page navigating to details itself.
            navigationParams.Add("destinationUri", uri);

            await navigationService.NavigateAsync(KnownUris.EWLogin, navigationParams);
        }

        private string GetCodeOfTheDay()
        {
            return StaticData.GetCodeOfTheDay();
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Without a "device" key, Device keeps whatever value an earlier navigation set.
            if (!parameters.ContainsKey("device"))
                return;

            Device = parameters["device"] as IPhxDeviceService;
        }
    }
}
