/*
 * Listens for a device's CommandError event and shows each error as an alert on the main thread.
 * No alert is shown while reporting is disabled or when the message matches an ignored substring.
 * Repeats of the probe tip filter message are held back by time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Phx42.Resources;
using Prism.Navigation;
using Prism.Services;
using Device = Xamarin.Forms.Device;

namespace Phx42.Services
{
	public class ErrorReportingService : IErrorReportingService
	{
		private IPageDialogService dialogService;
		private readonly IMainThreadInvoker mainThreadInvoker;
		private readonly ILoggingService loggingService;
		private bool enabled;
		/// <summary>
		/// Holds the time each error key was last shown, keyed by type plus message; entries are
		/// never removed.
		/// </summary>
		private Dictionary<string, DateTime> errors = new Dictionary<string, DateTime>();
		/// <summary>
		/// Matched against the message case-insensitively; Remove drops only the first copy if the
		/// same text was added twice.
		/// </summary>
		private List<string> ignoreErrorContains = new List<string>();

		public ErrorReportingService(IPageDialogService dialogService, IMainThreadInvoker mainThreadInvoker, ILoggingService loggingService)
		{
			this.dialogService = dialogService;
			this.mainThreadInvoker = mainThreadInvoker;
			this.loggingService = loggingService;
			this.enabled = true;
		}

		public bool Enabled
		{
			get { return this.enabled; }
		}

		public void RegisterDevice(IPhx42DeviceService phx42DeviceService)
		{
			phx42DeviceService.CommandError += Phx42DeviceServiceOnCommandError;
		}

		public void Disable()
		{
			this.enabled = false;
		}

		public void Enable()
		{
			this.enabled = true;
		}

		public void DisableError(string errorContains)
		{
			this.ignoreErrorContains.Add(errorContains);
		}

		public void EnableError(string errorContains)
		{
			this.ignoreErrorContains.Remove(errorContains);
		}



		private void Phx42DeviceServiceOnCommandError(object sender, CommandErrorEventArgs errorEventArgs)
		{
			loggingService.Info($"ErrorReportingService recieved {errorEventArgs.ErrorType} {errorEventArgs.Error}");
			if (!this.enabled)
			{
				return;
			}
			if (errorEventArgs.Error.ToLower().Contains("bats") || errorEventArgs.Error.ToLower().Contains("code=19") || ignoreErrorContains.Any(e => errorEventArgs.Error.ToLower().Contains(e.ToLower())))
			{
				//don't show this one
				return;
			}
			var errorKey = errorEventArgs.ErrorType + errorEventArgs.Error;
			// Only keys containing "remove probe tip filter" are throttled: a repeat within 10
			// seconds of the last shown one is dropped, while other errors show every time.
			if (errors.ContainsKey(errorKey) && errorKey.ToLower().Contains("remove probe tip filter"))
			{
				//if it is the same error then don't spam
				if ((DateTime.Now - errors[errorKey]).TotalSeconds < 10)
				{
					return;
				}
			}
			errors[errorKey] = DateTime.Now;

			loggingService.Info($"ErrorReportingService showing dialog for {errorEventArgs.ErrorType} {errorEventArgs.Error}");
			mainThreadInvoker.BeginInvoke(() =>
			{
				var message = errorEventArgs.Error;
				var title = AppResources.Error;
				// The title's "Error" becomes "Attention", then those words and colons are
				// stripped from the message; for example, "Error: Pump stalled" shows as "Pump
				// stalled".
				title = title.Replace("Error", "Attention");
				message = message.Replace("Attention", "");
				message = message.Replace("Error", "");
				message = message.Replace(":", "");
				message = message.Trim();

				loggingService.Info($"Inside main thread invoker");
				dialogService.DisplayAlertAsync(title, message, AppResources.OK);
			});
		}
	}
}
