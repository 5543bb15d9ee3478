/*
 * Drives the EW login page. OnNavigatedTo records the device and the page to continue to, and the
 * email and password setters keep CanLogin and the login command's enabled state in step. The
 * constructor pre-fills stored credentials and turns RememberMe on when a saved pair exists.
 * ExecuteLoginCommand checks credentials with ewService on a worker thread behind a progress
 * dialog, then saves or clears the stored pair according to RememberMe. It also enforces the
 * certificate each device-details target needs before navigating to the stored destination with
 * the device.
 */
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Commands;
using Phx42.Exceptions;
using Phx42.PageDialogs;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using Phx42.Util;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Phx42.ViewModels
{
    public class EWLoginPageViewModel : BaseViewModel
    {
        readonly INavigationService navigationService;
        readonly IEWService ewService;
        readonly IPageDialogService pageDialogService;
        readonly IUserPassRepository userPassRepository;
        readonly IExtendedPageDialogService _extendedPageDialogService;
        readonly ILoggingService _loggingService;

        /// <summary>
        /// Relative page name taken from the "destinationUri" parameter. It decides where a
        /// successful login leads, which certificate check applies, and whether SecretCommand does
        /// anything.
        /// </summary>
        string destinationUri;

        bool canLogin;
        public IPhxDeviceService Device { get; protected set; }
        public bool CanLogin
        {
            get => canLogin;
            // Raising CanExecuteChanged keeps the login button's enabled state in step with this
            // flag. The null check matters because the constructor sets EmailAddress and Password
            // before LoginCommand exists.
            protected set
            {
                SetProperty(ref canLogin, value);
                LoginCommand?.RaiseCanExecuteChanged();
            }
        }

        string emailAddress;
        public string EmailAddress
        {
            get => emailAddress;
            set
            {
                // Trimmed on entry, so an address made only of spaces counts as empty and keeps
                // login disabled.
                emailAddress = value.Trim();
                UpdateCanLogin();
            }
        }

        string password;
        public string Password
        {
            get => password;
            set
            {
                password = value;
                UpdateCanLogin();
            }
        }

        public bool RememberMe { get; set; }

        public AsyncCommand LoginCommand { get; protected set; }
        public AsyncCommand ForgotPasswordCommand { get; protected set; }
        public AsyncCommand SecretCommand { get; protected set; }

        bool navigateToNext;

        public EWLoginPageViewModel(INavigationService navigationService,
            IEWService ewService,
            IPageDialogService pageDialogService,
            IUserPassRepository userPassRepository, IExtendedPageDialogService extendedPageDialogService, ILoggingService loggingService)
        {
            this.navigationService = navigationService;
            this.ewService = ewService;
            this.pageDialogService = pageDialogService;
            this.userPassRepository = userPassRepository;
            this._extendedPageDialogService = extendedPageDialogService;
            _loggingService = loggingService;

            // Assigning through the properties runs UpdateCanLogin, so a saved, non-empty pair
            // enables the login button straight away.
            var userPass = userPassRepository.GetUserPass();
            if(userPass != null)
            {
                EmailAddress = userPass.UserName;
                Password = userPass.Password;
                RememberMe = true;
            }

            LoginCommand = new AsyncCommand(ExecuteLoginCommand, CanExecuteLoginCommand);
            ForgotPasswordCommand = new AsyncCommand(ExecuteResetPassword);
            SecretCommand = new AsyncCommand(ExecuteSecretCommand);
        }       

        /// <summary>
        /// Counts SecretCommand taps and is never reset, so from the fifth tap on, each tap
        /// navigates.
        /// </summary>
        int secretCount;

        async Task ExecuteSecretCommand()
        {
            // Only acts when the pending destination is Ship. From the fifth tap, it navigates
            // there with the device without checking credentials.
            if (destinationUri != KnownUris.Ship)
                return;

            secretCount++;
            if (secretCount >= 5)
            {
                _loggingService.Info("Navigating from login");
                var navigationParameters = new NavigationParameters { { "device", Device } };
                await navigationService.NavigateAsync(destinationUri, navigationParameters);
                _loggingService.Info("Navigated");

                CanLogin = true;
            }
        }

        bool CanExecuteLoginCommand()
        {
            return CanLogin;
        }

        void UpdateCanLogin()
        {
            CanLogin = !string.IsNullOrEmpty(EmailAddress) && !string.IsNullOrEmpty(Password);            
        }

        async Task ExecuteResetPassword()
        {            
            await Browser.OpenAsync("https://support.example/logins/sendpasswordreset.htm");
        }

        async Task ExecuteLoginCommand()
        {
            // The button is disabled for the whole attempt. navigateToNext is reset so that an
            // earlier success cannot trigger navigation from the finally block.
            CanLogin = false;
            navigateToNext = false;

            ewService.UserName = EmailAddress.Trim();
            // ewService gets the URL-encoded password (for example "a b&c" becomes "a+b%26c"). The
            // raw Password is what RememberMe saves later.
            ewService.Password = WebUtility.UrlEncode(Password);

            UpdatableDialogViewModel dialog = null;
            _loggingService.Info("Attempting to login");

            try
            {                
                var success = false;

                dialog = new UpdatableDialogViewModel();
                dialog.Title = Resources.AppResources.SupportPortalLogin;
                dialog.MessageTop = Resources.AppResources.CheckingLoginCredentials;
                dialog.IsCancelButtonVisible = false;
                dialog.IsNegativeButtonVisible = false;
                dialog.IsPositiveButtonVisible = false;

                _extendedPageDialogService.ShowUpdatableDialog(dialog);
                var waitHelper = new WaitDialogHelper();
                waitHelper.StartWaitMessageCycle(dialog);

                // The worker catches its own exception and hands it back here. It is rethrown
                // after the dialog closes, so the catch blocks below still match on its type and
                // show their alert without the dialog in the way.
                Exception taskException = null;

                await Task.Run(() =>
                {
                    try
                    {
                        _loggingService.Info("Checking User / Pass");
                        success = ewService.CheckUserPass();
                        if (success) {
                            _loggingService.Info("Login Success.  Getting user info");
                            ewService.GetUserInfo();
                            _loggingService.Info("Login Success.  User info retrieved");
                        }
                    }
                    catch (Exception ex)
                    {
                        taskException = ex;
                    }
                });

                dialog.Close();
                // Nulled so the finally block does not close the dialog a second time.
                dialog = null;

                if (taskException != null)
                {
                    throw taskException;
                }

                if (success)
                {
                    if (RememberMe)
                    {
                        userPassRepository.SaveUserPass(ewService.UserName, Password);
                    }
                    else
                    {
                        userPassRepository.DeleteAll();
                    }

                    // A destination that needs a certificate the user lacks shows an error and
                    // goes back instead. navigateToNext stays false, so the finally block does not
                    // navigate.
                    if (destinationUri == KnownUris.DeviceDetails && !ewService.UserInfo.Phx42DiagCert)
                    {
                        await pageDialogService.DisplayAlertAsync(Resources.AppResources.Error, Resources.AppResources.MustBePhx42DiagnosticCert, Resources.AppResources.OK);
                        CanLogin = true;
                        await navigationService.GoBackAsync();
                        return;
                    }

                    if (destinationUri == KnownUris.DeviceDetails21 && !ewService.UserInfo.Phx21Lvl1Cert)
                    {
                        await pageDialogService.DisplayAlertAsync(Resources.AppResources.Error, Resources.AppResources.MustBePhx21Lvl1Cert, Resources.AppResources.OK);
                        CanLogin = true;
                        await navigationService.GoBackAsync();
                        return;
                    }
                    _loggingService.Info("Navigating to " + destinationUri);
                    // Navigation waits until the finally block, after the dialog has been closed
                    // on every path.
                    navigateToNext = true;
                }
                else
                {
                    await pageDialogService.DisplayAlertAsync(Resources.AppResources.Error, Resources.AppResources.InvalidLoginCredentials, Resources.AppResources.OK);
                }
            }
            catch (NoInternetConnectionException noInternetEx)
            {
                _loggingService.Error("No Internet connection");
                _loggingService.Error(noInternetEx.GetBaseException().Message, noInternetEx);
                await pageDialogService.DisplayAlertAsync(Resources.AppResources.Error, Resources.AppResources.NoInternetConnection, Resources.AppResources.OK);
            }
            catch (Exception ex)
            {
                _loggingService.Error("Generic Exception");
                _loggingService.Error(ex.GetBaseException().Message, ex);
                await pageDialogService.DisplayAlertAsync(Resources.AppResources.Error, ex.Message, Resources.AppResources.OK);
            }
            finally
            {
                try
                {
                    // Closes the dialog only when an exception skipped the normal close; any error
                    // while closing is logged rather than allowed to mask the original outcome.
                    if (dialog != null && !dialog.IsClosed)
                    {
                        dialog.Close();
                    }
                }
                catch (Exception ex)
                {
                    _loggingService.Error("Exception disposing of dialog");
                    _loggingService.Error(ex.GetBaseException().Message, ex);
                }
                
                if (navigateToNext)
                {
                    _loggingService.Info("Navigating from login");
                    var navigationParameters = new NavigationParameters { { "device", Device } };
                    await navigationService.NavigateAsync(destinationUri, navigationParameters);
                    _loggingService.Info("Navigated");
                    CanLogin = true;
                }
            }

            // Re-enables login after a failed check or a caught exception; the certificate
            // branches re-enable it before their early return.
            CanLogin = true;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Nothing changes without a "device" parameter. When one is present, "destinationUri"
            // is expected too, as the device menu supplies it together with the device.
            if (!parameters.ContainsKey("device"))
                return;

            Device = parameters["device"] as IPhxDeviceService;
            destinationUri = parameters["destinationUri"].ToString();
        }
    }
}
