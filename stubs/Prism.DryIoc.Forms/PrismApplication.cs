// Stand-in for Prism.DryIoc.Forms: the application base that fills the container (the platform's
// registrations, then the app's) and then calls OnInitialized.
using System;
using DryIoc;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using Prism.Services.Dialogs;
using Xamarin.Forms;

namespace Prism.DryIoc
{
    public abstract class PrismApplication : Application
    {
        protected PrismApplication(IPlatformInitializer initializer)
        {
            var registry = new DryIocContainerExtension();
            ContainerLocator.Current = registry;
            NavigationService = new PageNavigationService(null);
            registry.RegisterInstance(NavigationService);
            // Prism also registers further required services here, such as IEventAggregator; this
            // stub registers only the navigation service and these two dialog services.
            registry.Register<IPageDialogService, PageDialogService>();
            registry.Register<IDialogService, DialogService>();
            initializer?.RegisterTypes(registry);
            RegisterTypes(registry);
            OnInitialized();
        }

        /// <summary>
        /// Navigates from the page on show; from the start it sets the main page.
        /// </summary>
        protected INavigationService NavigationService { get; set; }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }

    internal class DryIocContainerExtension : IContainerRegistry, IContainerProvider
    {
        internal readonly Container Instance = new Container();

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom
        {
            Instance.Register(typeof(TFrom), typeof(TTo), false);
            return this;
        }

        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            Instance.Register(typeof(TFrom), typeof(TTo), true);
            return this;
        }

        public IContainerRegistry RegisterInstance<TInterface>(TInterface instance)
        {
            Instance.RegisterInstance(typeof(TInterface), instance);
            return this;
        }

        public object Resolve(Type type, params (Type Type, object Instance)[] parameters) => Instance.Resolve(type, parameters);
    }
}

namespace Prism.Ioc
{
    public static class PrismIocExtensions
    {
        public static IContainer GetContainer(this IContainerRegistry containerRegistry) =>
            ((Prism.DryIoc.DryIocContainerExtension)containerRegistry).Instance;
    }
}
