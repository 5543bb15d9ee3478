// Stand-in for Prism.Forms: the platform initializer and the container registry the app and the
// Android head register their services with, plus page and dialog registration by name.
using System;
using System.Collections.Generic;
using Prism.AppModel;
using Prism.Ioc;
using Xamarin.Forms;

namespace Prism
{
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry RegisterInstance<TInterface>(TInterface instance);
    }

    public interface IContainerProvider
    {
        /// <summary>
        /// Each (Type, Instance) pair is handed to the constructor parameter of that type.
        /// </summary>
        object Resolve(Type type, params (Type Type, object Instance)[] parameters);
    }

    public static class IContainerRegistryExtensions
    {
        /// <summary>
        /// The page is reached by navigation under the name given, or its class name.
        /// </summary>
        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string name = null)
            where TView : Page
        {
            Registrations.Pages[name ?? typeof(TView).Name] = typeof(TView);
            return containerRegistry;
        }

        /// <summary>
        /// IDialogService.ShowDialog shows the view under the name given, or its class name, bound to
        /// the view model given.
        /// </summary>
        public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry containerRegistry, string name = null)
            where TView : View
        {
            Registrations.Dialogs[name ?? typeof(TView).Name] = typeof(TView);
            Registrations.ViewModels[typeof(TView)] = typeof(TViewModel);
            return containerRegistry;
        }
    }

    /// <summary>
    /// The running application's container; set by PrismApplication.
    /// </summary>
    internal static class ContainerLocator
    {
        internal static IContainerProvider Current { get; set; }

        internal static object Resolve(Type type, params (Type Type, object Instance)[] parameters)
        {
            if (Current == null)
                throw new InvalidOperationException("No PrismApplication has been created.");
            return Current.Resolve(type, parameters);
        }
    }
}

namespace Prism.AppModel
{
    /// <summary>
    /// Pages and dialogs registered by name, and view models registered for a view.
    /// </summary>
    internal static class Registrations
    {
        internal static readonly Dictionary<string, Type> Pages = new Dictionary<string, Type>();
        internal static readonly Dictionary<string, Type> Dialogs = new Dictionary<string, Type>();
        internal static readonly Dictionary<Type, Type> ViewModels = new Dictionary<Type, Type>();

        internal static Type GetPage(string name)
        {
            if (!Pages.TryGetValue(name, out var type))
                throw new ArgumentException($"No page is registered for navigation under '{name}'.");
            return type;
        }
    }
}
