/*
 * Shows the title-bar menu as a dialog and turns the chosen entry into a navigation.
 * OnOpenMenuCommand picks one of two string arrays by StaticData.IsPhx42 and passes it to
 * "MenuDialog". The dialog callback compares the returned "action" string with AppResources values
 * to choose a page, most of them under /NavigationPage/LimitedReadingsPage. The command and the
 * callback share the menuShown flag. Self check and ship mode, and report issue when not logged
 * in, route through the EW login page, which is given the real target as "destinationUri".
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Cyvotro.Common;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;

using Phx42.Models;
using Phx42.Resources;
using Phx42.Services;

using Prism;
using Prism.AppModel;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace Phx42.ViewModels
{
    /// <summary>
    /// Bound to the title bar only through OpenMenuCommand. It never raises property changes
    /// itself, so BindableBase adds nothing observable here.
    /// </summary>
    public class TitleBarViewModel : BindableBase
    {
        private readonly IPageDialogService pageDialogService;
        private readonly IDialogService dialogService;
        private readonly INavigationService navigationService;
        private readonly ILoggingService loggingService;
        private readonly IEWService ewService;
        private readonly IFileManager fileManager;
        /// <summary>
        /// True from the moment the menu dialog is requested until its callback runs. A tap in
        /// between returns without opening a second dialog.
        /// </summary>
        private bool menuShown = false;
        public DelegateCommand OpenMenuCommand { get; protected set; }

        public TitleBarViewModel(IPageDialogService pageDialogService, IDialogService dialogService, INavigationService navigationService,
            ILoggingService loggingService, IEWService ewService, IFileManager fileManager
            )
        {
            this.pageDialogService = pageDialogService;
            this.dialogService = dialogService;
            this.navigationService = navigationService;
            this.loggingService = loggingService;

            this.ewService = ewService;
            this.fileManager = fileManager;

            OpenMenuCommand = new DelegateCommand(OnOpenMenuCommand);
        }

        /// <summary>
        /// Returns as soon as the dialog is shown, because ShowDialog takes a callback. All
        /// handling of the chosen entry happens later inside that callback.
        /// </summary>
        private async void OnOpenMenuCommand()
        {
            // Read once, before the dialog opens. Every branch of the callback, and
            // NavigateToUpdateFirmware, uses this captured value.
            var device = StaticData.CurrentDevice;

            // The 21 menu has eight entries. It lacks UpdateFirmware, FifteenSecondSurvey,
            // Settings and ReportAppIssue, so those branches are reachable only from the
            // twelve-entry menu42.
            string[] menu21 = new string[] { AppResources.Calibrate, AppResources.SelfCheck, AppResources.DeviceDetails,
                                              AppResources.PrepareToShip, AppResources.SurveyComponents,
                                              AppResources.TenSecondSurvey, AppResources.Disconnect, AppResources.About};

            string[] menu42 = new string[]  { AppResources.Calibrate, AppResources.SelfCheck, AppResources.DeviceDetails,
                                              AppResources.UpdateFirmware, AppResources.PrepareToShip,
                                              AppResources.SurveyComponents, AppResources.FifteenSecondSurvey,
                                              AppResources.TenSecondSurvey, AppResources.Settings, AppResources.ReportAppIssue,
                                              AppResources.Disconnect, AppResources.About}; 

            // The menu is chosen by StaticData.IsPhx42. The callback branches instead test whether
            // the device is an IPhx42DeviceService to pick between the 42 and 21 pages.
            var menu = StaticData.IsPhx42 ? menu42 : menu21;
            var dialogParameters = new DialogParameters();
            dialogParameters.Add("menu", menu);
            // menuShown stops a second tap from stacking another dialog. It is set before
            // ShowDialog and cleared in the dialog callback.
            if (menuShown)
                return;
            menuShown = true;
            // menuShown is cleared before anything else, so every outcome lets the menu open
            // again, even a dismissal with no "action". A result without an "action" key does
            // nothing further.
            dialogService.ShowDialog("MenuDialog", dialogParameters, async r => {
                menuShown = false;
                if (r.Parameters.ContainsKey("action"))
                {
                    var pushedItem = r.Parameters.GetValue<String>("action");
                    loggingService.Info($"Menu action {pushedItem} pressed");
                    // Entries are matched by their localized text. The dialog must hand back
                    // exactly the same AppResources string, or no branch runs.
                    if (pushedItem == AppResources.Calibrate)
                    {
                        NavigationParameters navParams = new NavigationParameters();
                        navParams.Add("device", device);
                        try
                        {
                            // Calibrate goes straight to its page with the device. It has no login
                            // or connection check.
                            await navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{KnownUris.Calibrate}", navParams);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                    else if (pushedItem == AppResources.SelfCheck)
                    {
                        // The version is read before the internet check, so it is fetched even
                        // when the alert ends the flow.
                        var firmwareVersion =
                            device.GetFirmwareVersion();
                        if (!StaticData.InternetConnection)
                        {
                            await pageDialogService.DisplayAlertAsync("No Internet Connection", "You must have an internet connection to do self check.", "OK");
                        }
                        else
                        {
                            // An update is forced only if at least one known version is both
                            // mandatory and later than the device's. A null FirmwareVersions list
                            // skips the check and goes on to self check.
                            if (StaticData.FirmwareVersions != null && StaticData.FirmwareVersions.Any(f => f.IsLaterThan(firmwareVersion) && f.Mandatory))
                            {
                                if (await pageDialogService.DisplayAlertAsync("Firmware Update", 
                                                                              "A firmware update is required before self check can be performed, would you like to proceed?",
                                                                              "YES", "NO"))
                                {
                                    // The offered version is the newest by ReleaseDate across all
                                    // versions, not necessarily the mandatory one. For example,
                                    // with 2.0 mandatory and 2.1 newer but optional, 2.1 is passed
                                    // as "chosenFirmware".
                                    var chosenFirmware = new[] { new ValueTuple<string, object>("chosenFirmware", 
                                        StaticData.FirmwareVersions.OrderByDescending(f => f.ReleaseDate).First())};
                                    NavigateToUpdateFirmware(device, chosenFirmware);
                                }
                            }
                            else
                            {
                                NavigationParameters navParams = new NavigationParameters();
                                navParams.Add("device", device);
                                // EWLogin is the default page. When logged in, the self-check page
                                // is opened directly. In both cases the self-check page is also
                                // passed as "destinationUri".
                                var destination = KnownUris.EWLogin;
                                var destinationUri = device is IPhx42DeviceService ? KnownUris.SelfCheck : KnownUris.SelfCheck21;
                                if (ewService.IsLoggedIn)
                                {
                                    // our controller will redirect us to the appropriate page for selfcheck;
                                    destination = destinationUri;
                                }
                                navParams.Add("destinationUri", destinationUri);
                                await navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{destination}", navParams);
                                
                            }
                        }
                    }
                    else if (pushedItem == AppResources.DeviceDetails)
                    {
                        NavigationParameters navParams = new NavigationParameters();
                        navParams.Add("device", device);
                        if (device is IPhx42DeviceService)
                        {
                            var destination = KnownUris.AccessDetails;
                            // Details are shown only if the user is logged in with the
                            // Phx42DiagCert flag or the bypass file exists. Otherwise the
                            // AccessDetails page opens. The else branch applies the same rule and
                            // differs only in using DeviceDetails21.
                            if ((ewService.IsLoggedIn && ewService.UserInfo.Phx42DiagCert) || fileManager.FileExists(KnownFilePaths.GetLDARBypassFilePath(fileManager)))
                            {
                                destination = KnownUris.DeviceDetails;
                            }
                            
                            await navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{destination}", navParams);
                        }
                        else
                        {
                            var destination = KnownUris.AccessDetails;
                            if ((ewService.IsLoggedIn && ewService.UserInfo.Phx42DiagCert) || fileManager.FileExists(KnownFilePaths.GetLDARBypassFilePath(fileManager)))
                            {
                                destination = KnownUris.DeviceDetails21;
                            }
                            await navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{destination}", navParams);
                        }
                    }

                    else if (pushedItem == AppResources.UpdateFirmware)
                        NavigateToUpdateFirmware(device);
                    else if (pushedItem == AppResources.PrepareToShip)
                    {
                        NavigationParameters navParams = new NavigationParameters();
                        navParams.Add("device", device);

                        // When logged in, the path keeps the login page and appends the ship page
                        // as a further segment. For a Phx42 device that gives
                        // ".../LimitedReadingsPage/{EWLogin}/{Ship}". When not logged in, only
                        // EWLogin is opened, with the target in "destinationUri".
                        var destination = KnownUris.EWLogin;
                        var destinationUri = device is IPhx42DeviceService ? KnownUris.Ship : KnownUris.Ship21;
                        if (ewService.IsLoggedIn)
                        {
                            // our controller will redirect us to the appropriate page for ship mode
                            destination = $"{destination}/{destinationUri}";
                        }
                        navParams.Add("destinationUri", destinationUri);
                        await navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{destination}", navParams);
                    }
                    else if (pushedItem == AppResources.SurveyComponents)
                    {
                        NavigationParameters navParams = new NavigationParameters();
                        navParams.Add("device", device);
                        // The three survey entries open the same page and differ only in the
                        // SurveyCompType stored in StaticData before navigating. The navigation
                        // task is not awaited.
                        StaticData.SurveyCompType = SurveyCompType.Normal;
                        navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{KnownUris.SurveyComponents}", navParams);
                    }
                    else if (pushedItem == AppResources.FifteenSecondSurvey)
                    {
                        NavigationParameters navParams = new NavigationParameters();
                        navParams.Add("device", device);
                        StaticData.SurveyCompType = SurveyCompType.FifteenSec;
                        navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{KnownUris.SurveyComponents}", navParams);
                    }
                    else if (pushedItem == AppResources.TenSecondSurvey)
                    {
                        NavigationParameters navParams = new NavigationParameters();
                        navParams.Add("device", device);
                        StaticData.SurveyCompType = SurveyCompType.TenSec;
                        navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{KnownUris.SurveyComponents}", navParams);
                    }
                    else if (pushedItem == AppResources.Settings)
                    {
                        //for now when here you don't have to be logged in to change settings, 
                        //so while we don't require connection we also don't require wiping out the current connection
                        //if we do that then we lose the connection because we are not tracking current instrument local
                        NavigationParameters navParams = new NavigationParameters();
                        navParams.Add("device", device);
                        await navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{KnownUris.Settings}", navParams, false, true);
                    }                    
                    else if (pushedItem == AppResources.ReportAppIssue)
                    {
                        NavigationParameters navParams = new NavigationParameters();
                        navParams.Add("device", device);
                        // On Continue, a logged-in user goes straight to ReportIssue. Otherwise
                        // EWLogin opens and receives ReportIssue as "destinationUri". No
                        // "destinationUri" is added in the logged-in case.
                        string destination = KnownUris.EWLogin;
                        // The flow continues only on Continue; Cancel or a dismissed sheet
                        // (null) stops it.
                        if (await pageDialogService.DisplayActionSheetAsync(
                                                       AppResources.ReportAppDialogCheck, 
                                                       AppResources.Cancel,
                                                       AppResources.Continue
                                                      ) == AppResources.Continue)
                        {
                            if (ewService.IsLoggedIn)
                            {
                                destination = KnownUris.ReportIssue;
                            }
                            else
                            {
                                navParams.Add("destinationUri", KnownUris.ReportIssue);
                            }
                            await navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{destination}", navParams);
                        }
                    }
                    else if (pushedItem == AppResources.Disconnect)
                    {
                        try
                        {
                            // Disconnect runs on a worker thread, and any exception it throws is
                            // discarded. The return to device discovery therefore happens whether
                            // or not the disconnect succeeded.
                            await Task.Run(() => device.Disconnect());
                        }
                        catch (Exception)
                        {

                        }
                        // An absolute path that leaves out LimitedReadingsPage and passes no
                        // device. It is not awaited.
                        navigationService.NavigateAsync($"/NavigationPage/{KnownUris.DeviceDiscovery}");
                    }
                    else if (pushedItem == AppResources.About)
                    {
                        NavigationParameters navParams = new NavigationParameters();
                        navParams.Add("device", device);
                        // Like the other pages, About receives the captured device as "device".
                        // The navigation task is not awaited.
                        navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{KnownUris.About}", navParams);
                    }
                }
            });
        }
        /// <summary>
        /// Builds the parameters from the device plus each (name, value) tuple, then opens the
        /// firmware page. The menu entry calls it with no extras, and self check passes
        /// "chosenFirmware". Callers do not wait for the navigation to finish.
        /// </summary>
        private async void NavigateToUpdateFirmware(IPhxDeviceService device, params (string, object)[] otherNavParams)
        {
            NavigationParameters navParams = new NavigationParameters();
            navParams.Add("device", device);
            otherNavParams.ForEach(p => navParams.Add(p.Item1, p.Item2));
            await navigationService.NavigateAsync($"/NavigationPage/LimitedReadingsPage/{KnownUris.UpdateFirmware}", navParams);
        }
    }
}
