// Stand-in for Prism.Forms: navigation by page names on top of Xamarin.Forms pages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Prism.AppModel;
using Prism.Common;
using Prism.Mvvm;
using Xamarin.Forms;

namespace Prism.Navigation
{
    public interface INavigationParameters
    {
        /// <summary>
        /// A missing key gives null.
        /// </summary>
        object this[string key] { get; }

        bool ContainsKey(string key);
    }

    public class NavigationParameters : ParametersBase, INavigationParameters
    {
    }

    public interface INavigationAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);

        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationResult
    {
        bool Success { get; }

        Exception Exception { get; }
    }

    public interface INavigationService
    {
        /// <summary>
        /// Leaves the page for the one beneath it (in its navigation page, else the top modal page).
        /// </summary>
        Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null);

        /// <summary>
        /// name is a path of registered page names; a leading '/' replaces the main page, otherwise
        /// the path goes on from this service's page. Failures come back in the result.
        /// </summary>
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null,
            bool? useModalNavigation = null, bool animated = true);
    }

    public static class INavigationServiceExtensions
    {
        /// <summary>
        /// The names of the pages on show from the main page down, such as
        /// "/NavigationPage/LimitedReadingsPage/SettingsPage".
        /// </summary>
        public static string GetNavigationUriPath(this INavigationService navigationService)
        {
            var path = new StringBuilder();
            var main = Application.Current?.MainPage;
            if (main != null)
            {
                foreach (var page in new[] { main }.Concat(main.Navigation.ModalStack))
                    AppendPath(path, page);
            }
            return path.ToString();
        }

        private static void AppendPath(StringBuilder path, Page page)
        {
            path.Append('/').Append(PageUtilities.GetName(page));
            if (page is NavigationPage navigation)
            {
                foreach (var child in navigation.Navigation.NavigationStack)
                    AppendPath(path, child);
            }
            else if (page is MasterDetailPage master && master.Detail != null)
                AppendPath(path, master.Detail);
        }
    }

    internal class NavigationResult : INavigationResult
    {
        internal NavigationResult(Exception exception)
        {
            Exception = exception;
        }

        public bool Success => Exception == null;

        public Exception Exception { get; }
    }

    /// <summary>
    /// The navigation service a view model gets: it acts from the page of its view (or, once that
    /// page has left the screen, or for the application's own service, from the page on show).
    /// </summary>
    internal class PageNavigationService : INavigationService
    {
        private readonly Element element;
        private static bool goingBack;

        internal PageNavigationService(Element element)
        {
            this.element = element;
        }

        private Page GetPage()
        {
            var page = element;
            while (page != null && !(page is Page))
                page = page.Parent;
            return PageUtilities.IsAttached(page) ? (Page)page : PageUtilities.GetCurrentPage();
        }

        /// <summary>
        /// Pages are pushed onto the navigation page holding the current one; a navigation page or
        /// master-detail page takes the next name as its root or detail; a page not in a navigation
        /// page, a navigation page pushed on top of another page, or useModalNavigation true gives a
        /// modal page; from a master-detail page the path replaces its detail. Every page made gets
        /// OnNavigatedTo with the parameters, and the page it covers gets OnNavigatedFrom.
        /// </summary>
        public async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null,
            bool? useModalNavigation = null, bool animated = true)
        {
            try
            {
                parameters = parameters ?? new NavigationParameters();
                var types = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Registrations.GetPage).ToList();
                var from = PageUtilities.GetCurrentPage();
                var anchor = name.StartsWith("/") ? null : GetPage();
                for (var i = 0; i < types.Count;)
                {
                    var unit = CreatePage(types[i++]);
                    var made = new List<Page> { unit };
                    for (var leaf = unit; i < types.Count && (leaf is NavigationPage || leaf is MasterDetailPage);)
                    {
                        var child = CreatePage(types[i++]);
                        if (leaf is NavigationPage navigationUnit)
                            await navigationUnit.PushAsync(child, false);
                        else
                            ((MasterDetailPage)leaf).Detail = child;
                        made.Add(leaf = child);
                    }

                    if (anchor == null)
                    {
                        var main = Application.Current.MainPage;
                        while (main != null && main.Navigation.ModalStack.Count > 0)
                            await main.Navigation.PopModalAsync(false);
                        Application.Current.MainPage = unit;
                    }
                    else if (anchor is MasterDetailPage master)
                    {
                        master.Detail = unit;
                        master.IsPresented = false;
                    }
                    else if (useModalNavigation != true && anchor.Parent is NavigationPage navigation && !(unit is NavigationPage))
                        await navigation.PushAsync(unit, animated);
                    else
                        await Application.Current.MainPage.Navigation.PushModalAsync(unit, animated);

                    PageUtilities.OnNavigatedFrom(from, parameters);
                    foreach (var page in made)
                        PageUtilities.OnNavigatedTo(page, parameters);
                    from = anchor = made.Last();
                }
                return new NavigationResult(null);
            }
            catch (Exception ex)
            {
                return new NavigationResult(ex);
            }
        }

        /// <summary>
        /// The page left gets OnNavigatedFrom and the page then on show OnNavigatedTo, both with the
        /// parameters.
        /// </summary>
        public async Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null)
        {
            try
            {
                parameters = parameters ?? new NavigationParameters();
                var page = GetPage();
                var modal = Application.Current.MainPage.Navigation;
                Page left;
                if (page?.Parent is NavigationPage navigation && navigation.Navigation.NavigationStack.Count > 1)
                {
                    goingBack = true;
                    try { left = await navigation.PopAsync(); } finally { goingBack = false; }
                }
                else if (modal.ModalStack.Count > 0)
                    left = await modal.PopModalAsync();
                else
                    throw new InvalidOperationException("There is no page to go back to.");
                PageUtilities.OnNavigatedFrom(PageUtilities.Leaf(left), parameters);
                PageUtilities.OnNavigatedTo(PageUtilities.GetCurrentPage(), parameters);
                return new NavigationResult(null);
            }
            catch (Exception ex)
            {
                return new NavigationResult(ex);
            }
        }

        /// <summary>
        /// A page not wired by its XAML gets its view model here. A page the user pops from a
        /// navigation page (back, up) gets OnNavigatedFrom and the page then on show OnNavigatedTo.
        /// </summary>
        private static Page CreatePage(Type type)
        {
            var page = PageUtilities.Create<Page>(type);
            if (page is NavigationPage navigationPage)
                navigationPage.Popped += (sender, e) =>
                {
                    if (goingBack)
                        return;
                    PageUtilities.OnNavigatedFrom(e.Page, new NavigationParameters());
                    PageUtilities.OnNavigatedTo(PageUtilities.GetCurrentPage(), new NavigationParameters());
                };
            if (ViewModelLocator.GetAutowireViewModel(page) == null)
                ViewModelLocator.SetAutowireViewModel(page, true);
            return page;
        }
    }
}
