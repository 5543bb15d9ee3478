/*
 * Empty bindable view model with no state or commands.
 */
using Prism.Mvvm;

namespace Phx42.ViewModels
{
	public class MainPageViewModel : BindableBase
	{
		public MainPageViewModel()
		{

		}
	}
}
