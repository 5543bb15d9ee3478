/*
 * Starts the running app, then uses reflection to find every concrete Page or View with a
 * parameterless constructor in the app's view and dialog namespaces. Each one is built on the UI
 * thread, pushed modally over the main page, checked for a page header on the text screen, popped
 * again and checked for a UI thread crash. Every view is popped before the next is pushed, so each
 * pass starts from the same modal stack.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Headless;
using Xamarin.Forms;
using Xunit;

namespace Phx42.Tests
{
    public class PagesTests
    {
        [Fact]
        public async Task EveryPageAndDialogViewBuildsAndShowsInTheRunningApp()
        {
            RunningApp.Home();
            var views = typeof(App).Assembly.GetTypes()
                .Where(t => t.Namespace != null && (t.Namespace.StartsWith("Phx42.Views") || t.Namespace == "Phx42.PageDialogs"))
                .Where(t => !t.IsAbstract && (typeof(Page).IsAssignableFrom(t) || typeof(View).IsAssignableFrom(t)) && t.GetConstructor(Type.EmptyTypes) != null)
                .ToList();
            // Superset fails when any listed name is missing from the types found, so renaming one
            // of these views or moving it out of the namespaces fails the test instead of dropping
            // the view from the loop.
            Assert.Superset(new[] { "MainPage", "DeviceDiscoveryPage", "DeviceDetailsPage", "ImportSurveyPage", "MenuDialog", "BlankDialog", "TitleBarView",
                "UpdatableDialogView", "SurveyImportDialog", "SurveyTechFileDialog" }.ToHashSet(), views.Select(t => t.Name).ToHashSet());

            foreach (var type in views)
            {
                // A XAML page missing a StaticResource or binding a path of the wrong type throws here.
                var page = UiThread.Invoke(() =>
                {
                    var view = Activator.CreateInstance(type);
                    var shown = view as Page ?? new ContentPage { Content = (View)view };
                    if (shown is MasterDetailPage master) master.Detail = new ContentPage(); // as navigation gives it
                    Application.Current.MainPage.Navigation.PushModalAsync(shown);
                    return shown;
                });
                Assert.Matches("^=== .+ ===", TextScreen.Screen());
                Assert.Same(page, await UiThread.Invoke(() => Application.Current.MainPage.Navigation.PopModalAsync()));
                Assert.Null(UiThread.Crash);
            }
        }
    }
}
