/*
 * A dialog that closes itself about one second after it opens. It waits on a background task and
 * then raises RequestClose with empty parameters.
 */
using System;
using System.Threading.Tasks;
using Phx42.Services;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace Phx42.ViewModels
{
	public class BlankDialogViewModel : BindableBase, IDialogAware
	{
		#region Methods
		public BlankDialogViewModel(IMainThreadInvoker mainThreadInvoker)
		{
			this.mainThreadInvoker = mainThreadInvoker;
		}

		public bool CanCloseDialog() => true;

		public void OnDialogClosed()
		{
		}

		public void OnDialogOpened(IDialogParameters parameters)
		{
			Task.Run(() =>
			{
				Task.Delay(1000).Wait();
				// The wait runs on a pool thread, so the close request is sent back through the
				// main thread invoker. With no subscriber, nothing is raised.
				mainThreadInvoker.BeginInvoke(() =>
				{
					RequestClose?.Invoke(new DialogParameters());
				});
			});
		}
		#endregion

		#region Properties
		public event Action<IDialogParameters> RequestClose;
		#endregion Properties

		#region Fields
		private readonly IMainThreadInvoker mainThreadInvoker;
		#endregion Fields
	}
}
