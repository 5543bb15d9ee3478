/*
 * Base for the view models, giving property change notification through BindableBase and empty
 * navigation hooks that subclasses override as needed. Only subclasses can set IsBusy.
 */
using Prism.Mvvm;
using Prism.Navigation;

namespace Phx42.ViewModels
{
	public class BaseViewModel : BindableBase, INavigationAware
	{			
		private bool isBusy = false;

		public bool IsBusy
		{
			get { return isBusy; }
			protected set { SetProperty(ref isBusy, value); }
		}

		public virtual void OnNavigatedFrom(INavigationParameters parameters)
		{
		}

		public virtual void OnNavigatedTo(INavigationParameters parameters)
		{
		}

		public virtual void OnNavigatingTo(INavigationParameters parameters)
		{
		}
	}
}
