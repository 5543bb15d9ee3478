// Stand-in for Prism.Forms: the key/value parameters passed to pages on navigation and to dialogs,
// and the page walking shared by navigation and the dialog services.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Prism.AppModel;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism.Common
{
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// A missing key gives null.
        /// </summary>
        public object this[string key] => entries.FirstOrDefault(e => e.Key == key).Value;

        public void Add(string key, object value) => entries.Add(new KeyValuePair<string, object>(key, value));

        public bool ContainsKey(string key) => entries.Any(e => e.Key == key);

        public T GetValue<T>(string key) => (T)this[key];

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal static class PageUtilities
    {
        /// <summary>
        /// The page on show: the top modal page, or else the main page, followed down through
        /// master-detail pages to their detail and navigation pages to their current page.
        /// </summary>
        internal static Page GetCurrentPage()
        {
            var main = Application.Current?.MainPage;
            return main == null ? null : Leaf(main.Navigation.ModalStack.LastOrDefault() ?? main);
        }

        internal static Page Leaf(Page page)
        {
            while (true)
            {
                if (page is MasterDetailPage master && master.Detail != null)
                    page = master.Detail;
                else if (page is NavigationPage navigation && navigation.CurrentPage != null)
                    page = navigation.CurrentPage;
                else
                    return page;
            }
        }

        /// <summary>
        /// Pages and dialog views are made with their parameterless constructor; an exception there
        /// comes out as it is.
        /// </summary>
        internal static T Create<T>(Type type)
        {
            try
            {
                return (T)Activator.CreateInstance(type);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        internal static bool IsAttached(Element element)
        {
            for (; element != null; element = element.Parent)
            {
                if (element is Application)
                    return true;
            }
            return false;
        }

        internal static void OnNavigatedFrom(Page page, INavigationParameters parameters) =>
            Invoke(page, aware => aware.OnNavigatedFrom(parameters));

        internal static void OnNavigatedTo(Page page, INavigationParameters parameters) =>
            Invoke(page, aware => aware.OnNavigatedTo(parameters));

        /// <summary>
        /// Calls the page and its view model; a binding context merely inherited from the parent
        /// page is left to that page.
        /// </summary>
        private static void Invoke(Page page, Action<INavigationAware> action)
        {
            if (page == null)
                return;
            if (page is INavigationAware awarePage)
                action(awarePage);
            if (page.BindingContext is INavigationAware awareModel && !ReferenceEquals(awareModel, page.Parent?.BindingContext))
                action(awareModel);
        }

        /// <summary>
        /// The registered name of the page's type, or the type's name.
        /// </summary>
        internal static string GetName(Page page) =>
            Registrations.Pages.FirstOrDefault(p => p.Value == page.GetType()).Key ?? page.GetType().Name;
    }
}
