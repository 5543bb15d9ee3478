/*
 * Registers Android versions of the app's services in the Prism DryIoc container, creates the data
 * folders and database file, and sends process-wide exception events to the log. RegisterTypes
 * runs once at startup. The logging service it resolves is kept in a field because all three
 * exception handlers write through it, so those handlers rely on RegisterTypes having run first.
 * If location services fail to start, the failure is logged and startup carries on.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Widget;
using DryIoc;
using Cyvotro.Common;
using Cyvotro.Common.Android.IO;
using Cyvotro.Common.Android.Services;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Phx42.Droid.Services;
using Phx42.Models;
using Phx42.Services;
using Phx42.Views;
using Prism.DryIoc;
using Prism.Ioc;
using Xamarin.Forms;

namespace Phx42.Droid
{
    public class AndroidInitializer : Prism.IPlatformInitializer
    {
        /// <summary>
        /// Kept so that the object registered as IFileManager is the same one used below to create
        /// directories and the database file.
        /// </summary>
        private AndroidFileManager androidFileManager;
        /// <summary>
        /// Set in RegisterTypes and read by each exception handler.
        /// </summary>
        private LoggingService loggingService;

        public void RegisterTypes(IContainerRegistry container)
        {
            container.RegisterInstance(Forms.Context);
            container.RegisterSingleton<IBluetoothService, AndroidBluetoothService>();
            // Registers a factory that resolves the Bluetooth service from the container when
            // called, so consumers can take a Func instead of the service itself; because the
            // service is a singleton, each call returns the same instance.
            container.RegisterInstance((Func<IBluetoothService>)(() => container.GetContainer().Resolve<IBluetoothService>()));
            androidFileManager = new AndroidFileManager();
            container.RegisterInstance<IFileManager>(androidFileManager);
            var locationService = new LocationService();
            var soundPlayerService = new SoundPlayerService();
            container.RegisterInstance<ILocationService>(locationService);
            container.RegisterInstance<ISoundPlayerService>(soundPlayerService);
            container.RegisterInstance<IAppInfoService>(new AndroidAppInfoService(Forms.Context));
            container.RegisterSingleton<IFilePicker, FilePicker>();
            container.RegisterSingleton<ILoggingService, LoggingService>();
            container.RegisterSingleton<IWifiConnector, WifiConnector>();
            container.Register<IAnalyzerBackgroundService, StartAnalyzerAndroidService>();
            // Resolved at this point so that startup steps can be logged; the same singleton
            // instance is then also registered as IAppLogger.
            loggingService = container.GetContainer().Resolve<ILoggingService>() as LoggingService;
            loggingService.Info("App Start");
            container.RegisterInstance<IAppLogger>(loggingService);

            // A failure is logged with its message and stack trace, plus one level of inner
            // exception, and then startup continues.
            try
            {
                loggingService.Info("Starting location services");
                locationService.Init();
                loggingService.Info("Location services started");
            }
            catch (Exception ex)
            {
                loggingService.Error("Location services failed to start");
                loggingService.Error(ex.Message);
                loggingService.Error(ex.StackTrace);

                if (ex.InnerException != null)
                {
                    loggingService.Error(ex.InnerException.Message);
                    loggingService.Error(ex.InnerException.StackTrace);
                }
            }

            // Missing directories and an empty database file are created before DatabaseSettings
            // is registered, so the database layer finds its path already in place.
            var cyvoTroDirectory = System.IO.Path.Combine(androidFileManager.DataDirectory, "CyvoTro");
            var databaseFilePath = System.IO.Path.Combine(androidFileManager.LocalAppDatabaseDirectory, "phx42db.sqlite");
            
            if (!androidFileManager.DirectoryExists(cyvoTroDirectory))
            {
                androidFileManager.CreateDirectory(cyvoTroDirectory);
            }
            if(!androidFileManager.DirectoryExists(androidFileManager.LocalAppDatabaseDirectory)){
                androidFileManager.CreateDirectory(androidFileManager.LocalAppDatabaseDirectory);
            }
             
            var scImportDirectory = KnownFilePaths.GetSurveyComponentsImportDirectory(androidFileManager);
            if (!androidFileManager.DirectoryExists(scImportDirectory)){
                androidFileManager.CreateDirectory(scImportDirectory);
            }
            if (!androidFileManager.FileExists(databaseFilePath)){
                androidFileManager.CreateFile(databaseFilePath);
            }
            
            container.RegisterInstance(new DatabaseSettings() { DatabasePath = databaseFilePath });
            // The handlers are attached after the logger exists; each one writes the exception's
            // message, source or stack trace through loggingService.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironmentOnUnhandledExceptionRaiser;

            loggingService.Flush();
        }

        private void AndroidEnvironmentOnUnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs args)
        {
            loggingService.Error(args.Exception.Message);
            loggingService.Error(args.Exception.Source);
            loggingService.Error(args.Exception.StackTrace);
        }

        private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            loggingService.Error(args.Exception.Message);
            loggingService.Error(args.Exception.Source);
            loggingService.Error(args.Exception.StackTrace);
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            loggingService.Error("Unhandled Exception: ");
            // ExceptionObject need not be an Exception; in that case the cast gives null, reading
            // Message throws, and the catch logs the object's ToString instead.
            var exception = args.ExceptionObject as Exception;
            try
            {
                loggingService.Error(exception.Message);
                loggingService.Error(exception.StackTrace);
            }
            catch (Exception ex)
            {
                loggingService.Error("Could not get exception details from object: " +
                                     args.ExceptionObject.ToString());
            }

            loggingService.Error(args.ToString());
        }
    }
}
