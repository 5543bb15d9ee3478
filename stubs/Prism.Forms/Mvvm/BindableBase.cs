// Stand-in for Prism.Forms: the base of the app's view models and models, and the view model
// locator that gives a view its view model from the container.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Prism.AppModel;
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when the value differs.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// An empty name tells listeners that every property changed.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => OnPropertyChanged(propertyName);

        protected virtual void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty =
            BindableProperty.CreateAttached("AutowireViewModel", typeof(bool?), typeof(ViewModelLocator), null,
                propertyChanged: OnAutowireViewModelChanged);

        public static bool? GetAutowireViewModel(BindableObject bindable) => (bool?)bindable.GetValue(AutowireViewModelProperty);

        public static void SetAutowireViewModel(BindableObject bindable, bool? value) => bindable.SetValue(AutowireViewModelProperty, value);

        /// <summary>
        /// Setting true makes the view model at once (so it is there while InitializeComponent runs):
        /// the one registered for the view, or else by name, Views[.Sub].XPage giving
        /// ViewModels[.Sub].XPageViewModel and XView giving XViewModel. Its navigation service acts
        /// from the view's page. A view with no such view model keeps its binding context.
        /// </summary>
        private static void OnAutowireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(newValue is bool wire) || !wire)
                return;
            var viewType = bindable.GetType();
            if (!Registrations.ViewModels.TryGetValue(viewType, out var viewModelType))
            {
                var name = viewType.FullName.Replace(".Views.", ".ViewModels.");
                viewModelType = viewType.Assembly.GetType(name + (name.EndsWith("View") ? "Model" : "ViewModel"));
            }
            if (viewModelType != null)
                bindable.BindingContext = ContainerLocator.Resolve(viewModelType,
                    (typeof(INavigationService), new PageNavigationService(bindable as Element)));
        }
    }
}
