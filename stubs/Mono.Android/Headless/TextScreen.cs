// Part of the Android stand-in: the text screen that replaces the renderers and the touch screen.
// It prints the page on top (walking the Xamarin.Forms visual tree, knowing no particular page),
// any popup, dialog or alert over it, and carries out typed commands on the UI thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;

namespace Headless
{
    /// <summary>A dialog, alert, action sheet or prompt over the page, answered by label.</summary>
    internal class Dialog
    {
        public string Kind;
        public string Title;
        public string Message;
        public List<string> Buttons = new List<string>();
        public Action<string> Choose;
        /// <summary>Null when back does not cancel it.</summary>
        public Action Cancel;
        public bool Prompt;
    }

    public static class TextScreen
    {
        public const string Commands = "tap, type, pick, select, back, up, answer, file, wait, show, quit";

        class Target
        {
            public string Label;
            public VisualElement Element;
            public Action Tap;
            public Action<string> Type;
            public Action<string> Pick;
            public bool Row;
        }

        class HomeItem : global::Android.Views.IMenuItem
        {
            public int ItemId => global::Android.Resource.Id.Home;
        }

        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly List<string> notices = new List<string>();
        static readonly ConditionalWeakTable<Button, ButtonRenderer> renderers = new ConditionalWeakTable<Button, ButtonRenderer>();
        static readonly ConditionalWeakTable<object, View> itemViews = new ConditionalWeakTable<object, View>();
        static (Activity activity, Intent intent, int code)? waiting;
        static List<Target> targets = new List<Target>();
        static List<Page> shown = new List<Page>();

        public static bool HasQuit { get; internal set; }

        // MessagingCenter holds its subscribers weakly, so the subscriber lives as long as the screen.
        static readonly object subscriber = new object();

        internal static void Subscribe()
        {
            // On Android these three signals open native dialogs, but here they only queue text
            // dialogs. The "answer" and "back" commands then settle them.
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, a) => Show(new Dialog
            {
                Kind = "alert", Title = a.Title, Message = a.Message,
                Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList(),
                Choose = b => a.SetResult(b == a.Accept), Cancel = () => a.SetResult(false)
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, a) => Show(new Dialog
            {
                Kind = "action sheet", Title = a.Title,
                Buttons = new[] { a.Destruction }.Concat(a.Buttons ?? new string[0]).Concat(new[] { a.Cancel }).Where(b => b != null).ToList(),
                Choose = a.SetResult, Cancel = () => a.SetResult(a.Cancel)
            }));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, a) => Show(new Dialog
            {
                Kind = "prompt", Title = a.Title, Message = a.Message + (a.InitialValue != null ? " [" + a.InitialValue + "]" : ""),
                Buttons = new[] { a.Accept, a.Cancel }.ToList(), Prompt = true,
                Choose = a.SetResult, Cancel = () => a.SetResult(null)
            }));
            UiThread.Idle += Sync;
        }

        internal static void Show(Dialog dialog)
        {
            lock (dialogs) dialogs.Add(dialog);
        }

        internal static void Notice(string text)
        {
            lock (notices) notices.Add(text);
        }

        internal static void WaitForResult(Activity activity, Intent intent, int requestCode) => waiting = (activity, intent, requestCode);

        internal static void Quit()
        {
            foreach (var activity in Activity.Running.Reverse().ToList()) activity.Finish();
            HasQuit = true;
        }

        /// <summary>Carries out one typed command and returns its answer followed by the screen.</summary>
        public static string Do(string line)
        {
            line = (line ?? "").Trim();
            var space = line.IndexOf(' ');
            var verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string reply = null;
            try
            {
                if (verb == "wait") return Wait(rest);
                if (verb == "quit")
                {
                    UiThread.Invoke(() => { Quit(); return 0; });
                    return "bye\n";
                }
                if (verb != "" && verb != "show") reply = UiThread.Invoke(() => Run(verb, rest));
            }
            catch (Exception e)
            {
                reply = "error: " + e.Message;
            }
            Settle();
            return (reply == null ? "" : reply + "\n") + Screen();
        }

        /// <summary>The screen as text, read on the UI thread.</summary>
        public static string Screen() => UiThread.Crash != null
            ? "*** the app crashed: " + UiThread.Crash + "\n"
            : UiThread.Invoke(Render);

        static void Settle()
        {
            var until = DateTime.UtcNow.AddSeconds(3);
            Thread.Sleep(50);
            while (DateTime.UtcNow < until && UiThread.Crash == null && !UiThread.IsIdleFor(TimeSpan.FromMilliseconds(150))) Thread.Sleep(20);
        }

        static string Wait(string rest)
        {
            if (rest == "" || double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                Thread.Sleep(TimeSpan.FromSeconds(rest == "" ? 1 : double.Parse(rest, CultureInfo.InvariantCulture)));
                Settle();
                return Screen();
            }
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                var screen = UiThread.Crash != null ? "" : UiThread.Invoke(() => Render(false));
                if (screen.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0 || UiThread.Crash != null) return Screen();
                if (DateTime.UtcNow > until) return "not on the screen after 30 s: " + rest + "\n" + Screen();
                Thread.Sleep(250);
            }
        }

        /// <summary>Finds what the command names; the app's own work is posted to the UI thread like a touch event.</summary>
        static string Run(string verb, string rest)
        {
            var activity = Activity.Running.LastOrDefault();
            if (TopDialog() != null && (verb == "tap" || verb == "select" || verb == "type" || verb == "pick")) return "answer the dialog first";
            switch (verb)
            {
                case "tap":
                case "select":
                {
                    var target = Find(rest, t => t.Tap != null && (verb == "tap" || t.Row));
                    if (!target.Element.IsEnabled) return "that is disabled";
                    UiThread.Post(target.Tap);
                    return null;
                }
                case "type":
                case "pick":
                {
                    var (name, value) = Split(rest);
                    var target = Find(name, t => verb == "type" ? t.Type != null : t.Pick != null);
                    if (!target.Element.IsEnabled) return "that is disabled";
                    var act = verb == "type" ? target.Type : target.Pick;
                    UiThread.Post(() => act(value));
                    return null;
                }
                case "back":
                {
                    var dialog = TopDialog();
                    if (dialog != null)
                    {
                        if (dialog.Cancel == null) return "this dialog cannot be cancelled";
                        Close(dialog);
                        UiThread.Post(dialog.Cancel);
                        return null;
                    }
                    if (activity == null) return "no activity is running";
                    UiThread.Post(activity.OnBackPressed);
                    return null;
                }
                case "up":
                    if (activity == null) return "no activity is running";
                    UiThread.Post(() => { if (!activity.OnOptionsItemSelected(new HomeItem())) Notice("nothing to go up to"); });
                    return null;
                case "answer":
                    return Answer(rest);
                case "file":
                    return File(rest);
                default:
                    return "commands: " + Commands;
            }
        }

        static (string name, string value) Split(string rest)
        {
            if (rest.StartsWith("\""))
            {
                var end = rest.IndexOf('"', 1);
                if (end > 0) return (rest.Substring(1, end - 1), rest.Substring(end + 1).Trim());
            }
            var space = rest.IndexOf(' ');
            return space < 0 ? (rest, "") : (rest.Substring(0, space), rest.Substring(space + 1).Trim());
        }

        /// <summary>A number refers to the last screen printed; words match the labels of the screen now.</summary>
        static Target Find(string name, Func<Target, bool> fits)
        {
            if (int.TryParse(name, out var n))
            {
                if (n < 1 || n > targets.Count || !fits(targets[n - 1])) throw new InvalidOperationException("no such item: " + n);
                return targets[n - 1];
            }
            Render(false);
            var candidates = targets.Where(fits).Where(t => !string.IsNullOrEmpty(t.Label)).ToList();
            return candidates.FirstOrDefault(t => string.Equals(t.Label.Trim(), name, StringComparison.OrdinalIgnoreCase))
                   ?? candidates.FirstOrDefault(t => t.Label.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? throw new InvalidOperationException("nothing on the screen fits: " + name);
        }

        static Dialog TopDialog()
        {
            lock (dialogs) return dialogs.LastOrDefault();
        }

        static void Close(Dialog dialog)
        {
            lock (dialogs) dialogs.Remove(dialog);
        }

        static string Answer(string rest)
        {
            var dialog = TopDialog();
            if (dialog == null) return "there is nothing to answer";
            if (dialog.Prompt)
            {
                Close(dialog);
                UiThread.Post(string.Equals(rest, dialog.Buttons[1], StringComparison.OrdinalIgnoreCase) ? dialog.Cancel : () => dialog.Choose(rest));
                return null;
            }
            var button = dialog.Buttons.FirstOrDefault(b => string.Equals(b, rest, StringComparison.OrdinalIgnoreCase))
                         ?? (int.TryParse(rest, out var n) && n >= 1 && n <= dialog.Buttons.Count ? dialog.Buttons[n - 1] : null)
                         ?? dialog.Buttons.FirstOrDefault(b => b.StartsWith(rest, StringComparison.OrdinalIgnoreCase));
            if (button == null || rest == "") return "answer one of: " + string.Join(", ", dialog.Buttons);
            Close(dialog);
            UiThread.Post(() => dialog.Choose(button));
            return null;
        }

        /// <summary>Answers the activity waiting for a result with the file (or folder) named; no name cancels.</summary>
        static string File(string path)
        {
            if (waiting == null) return "nothing is waiting for a file";
            var (activity, _, code) = waiting.Value;
            if (path == "")
            {
                waiting = null;
                UiThread.Post(() => activity.SendActivityResult(code, Result.Canceled, null));
                return null;
            }
            path = Path.GetFullPath(path.Trim('"'));
            if (!System.IO.File.Exists(path) && !Directory.Exists(path)) return "no such file: " + path;
            waiting = null;
            var data = new Intent
            {
                Data = global::Android.Net.Uri.Parse(new Uri(path).AbsoluteUri),
                Flags = ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission
            };
            UiThread.Post(() => activity.SendActivityResult(code, Result.Ok, data));
            return null;
        }

        // ---- pages ----

        /// <summary>The pages from the root (or top modal page) to the page on top, following flyout details.</summary>
        static List<Page> Chain(Page page, bool withFlyout = false)
        {
            var chain = new List<Page>();
            while (page != null)
            {
                chain.Add(page);
                if (page is FlyoutPage flyout)
                {
                    if (withFlyout && flyout.IsPresented && flyout.Flyout != null) chain.AddRange(Chain(flyout.Flyout, true));
                    page = flyout.Detail;
                }
                else page = (page as IPageContainer<Page>)?.CurrentPage;
            }
            return chain;
        }

        static Page Start()
        {
            var root = Application.Current?.MainPage;
            return root?.Navigation.ModalStack.LastOrDefault() ?? root;
        }

        static IEnumerable<Page> Popups() => PopupSource?.Invoke() ?? Enumerable.Empty<Page>();

        /// <summary>The popups open over the pages, the top one last (set by Rg.Plugins.Popup.Popup.Init).</summary>
        internal static Func<IEnumerable<Page>> PopupSource { get; set; }

        /// <summary>Enables the platform for the pages shown (so their alerts arrive) and sends Appearing/Disappearing.</summary>
        static void Sync()
        {
            var start = Start();
            var now = (start == null ? new List<Page>() : Chain(start, true)).Concat(Popups()).ToList();
            foreach (var page in now) page.IsPlatformEnabled = true;
            var old = shown;
            shown = now;
            foreach (var page in old.Where(p => !now.Contains(p))) page.SendDisappearing();
            foreach (var page in now.Where(p => !old.Contains(p))) page.SendAppearing();
        }

        internal static bool SendBackButtonPressed()
        {
            if (Popups().Any())
            {
                PopPopup();
                return true;
            }
            var root = Application.Current?.MainPage;
            var modal = root?.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed()) root.Navigation.PopModalAsync();
                return true;
            }
            return root != null && root.SendBackButtonPressed();
        }

        /// <summary>Closes the top popup (set by Rg.Plugins.Popup.Popup.Init).</summary>
        internal static Action PopPopup { get; set; }

        internal static void Clear()
        {
            lock (dialogs) dialogs.Clear();
            while (Popups().Any()) PopPopup();
        }

        internal static bool NavigateUp()
        {
            var chain = Start() == null ? new List<Page>() : Chain(Start());
            var navigation = UpGoesBack(chain);
            if (navigation != null)
            {
                navigation.PopAsync();
                return true;
            }
            // Without an up arrow, the menu button of the page's title view (as its toolbar shows it).
            var menuButton = TitleMenu(chain.LastOrDefault());
            if (menuButton != null)
            {
                ((IButtonController)menuButton).SendClicked();
                return true;
            }
            var flyout = chain.OfType<FlyoutPage>().FirstOrDefault();
            if (flyout == null) return false;
            flyout.IsPresented = !flyout.IsPresented;
            return true;
        }

        /// <summary>The navigation page the up arrow pops, or null when the page on top shows no up arrow.</summary>
        static NavigationPage UpGoesBack(List<Page> chain)
        {
            var navigation = chain.OfType<NavigationPage>().LastOrDefault();
            return navigation != null && navigation.Navigation.NavigationStack.Count > 1 && NavigationPage.GetHasBackButton(chain.Last()) ? navigation : null;
        }

        static ImageButton TitleMenu(Page page)
        {
            if (page == null) return null;
            var views = new List<Element> { NavigationPage.GetTitleView(page) };
            for (var i = 0; i < views.Count; i++)
                if (views[i] != null) views.AddRange(((IElementController)views[i]).LogicalChildren);
            return views.OfType<ImageButton>().FirstOrDefault();
        }

        // ---- drawing ----

        /// <summary>Notices (toasts and the like) show once, on the first screen printed after them.</summary>
        static string Render() => Render(true);

        static string Render(bool printed)
        {
            Sync();
            targets = new List<Target>();
            var text = new StringBuilder();
            var start = Start();
            if (!Activity.Running.Any()) text.AppendLine("(no activity is running)");
            else if (start == null) text.AppendLine("(starting...)");
            else
            {
                var chain = Chain(start);
                var top = chain.Last();
                var flyout = chain.OfType<FlyoutPage>().FirstOrDefault();
                var up = UpGoesBack(chain) != null ? "  [up: back]"
                    : flyout != null ? (flyout.IsPresented ? "  [up: close menu]" : "  [up: menu]") : TitleMenu(top) != null ? "  [up: menu]" : "";
                text.AppendLine("=== " + (string.IsNullOrEmpty(top.Title) ? top.GetType().Name : top.Title) + " ===" + up);
                foreach (var tabs in chain.OfType<TabbedPage>())
                    text.AppendLine("tabs: " + string.Join("  ", tabs.Children.Select(p => Mark(new Target { Label = p.Title, Element = tabs, Tap = () => tabs.CurrentPage = p }) + p.Title + (p == tabs.CurrentPage ? " *" : ""))));
                if (flyout != null && flyout.IsPresented && flyout.Flyout != null)
                {
                    text.AppendLine("--- menu ---");
                    AppendPage(text, Chain(flyout.Flyout).Last());
                    text.AppendLine("--- page ---");
                }
                AppendPage(text, top);
            }
            foreach (var popup in Popups())
            {
                text.AppendLine("--- popup ---");
                AppendPage(text, popup);
            }
            lock (dialogs)
                foreach (var dialog in dialogs)
                {
                    text.AppendLine("*** " + dialog.Kind + (string.IsNullOrEmpty(dialog.Title) ? "" : ": " + dialog.Title) + " ***");
                    if (!string.IsNullOrEmpty(dialog.Message)) text.AppendLine(dialog.Message);
                    text.AppendLine((dialog.Prompt ? "answer <text> or " + dialog.Buttons[1] : "answer: " + string.Join(" | ", dialog.Buttons))
                                    + (dialog.Cancel == null ? "" : "  (back cancels)"));
                }
            lock (notices)
            {
                foreach (var notice in notices) text.AppendLine("(" + notice + ")");
                if (printed) notices.Clear();
            }
            if (waiting != null) text.AppendLine("(waiting for a file: " + waiting.Value.intent.Action + " " + waiting.Value.intent.Type + " -- file <path>, or file to cancel)");
            return text.ToString();
        }

        static void AppendPage(StringBuilder text, Page page)
        {
            var tools = page.ToolbarItems.Select(item => Mark(new Target { Label = item.Text, Element = page, Tap = () => ((IMenuItemController)item).Activate() }) + item.Text).ToList();
            if (tools.Count > 0) text.AppendLine("toolbar: " + string.Join("  ", tools));
            var titleView = NavigationPage.GetTitleView(page);
            if (titleView != null) foreach (var line in Lines(titleView)) text.AppendLine("title bar: " + line);
            if (page.IsBusy) text.AppendLine("(busy)");
            foreach (var line in Lines(page)) text.AppendLine(line);
        }

        static string Mark(Target target)
        {
            targets.Add(target);
            return "[" + targets.Count + "] ";
        }

        static List<string> Lines(Element element)
        {
            var lines = new List<string>();
            if (element is VisualElement visual && !visual.IsVisible) return lines;
            var view = element as View;
            var taps = view == null || view is Button ? new List<TapGestureRecognizer>() : view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            var tap = taps.Count == 0 ? null : new Target { Element = view, Tap = () => taps.ForEach(t => t.SendTapped(view)) };
            var tapMark = tap == null ? null : Mark(tap);
            switch (element)
            {
                case Label label:
                    var labelText = label.FormattedText?.ToString() ?? label.Text;
                    if (!string.IsNullOrEmpty(labelText)) lines.Add(labelText);
                    break;
                case Button button:
                    var shownText = Renderer(button)?.Control?.Shown ?? button.Text;
                    lines.Add(Mark(new Target { Label = shownText, Element = button, Tap = button.SendClicked }) + "(" + shownText + ")" + (button.IsEnabled ? "" : " disabled"));
                    break;
                case ImageButton imageButton:
                    lines.Add(Mark(new Target { Label = imageButton.Source?.ToString(), Element = imageButton, Tap = ((IButtonController)imageButton).SendClicked }) + "(image " + imageButton.Source + ")");
                    break;
                case Entry entry:
                    lines.Add(Mark(new Target { Label = entry.Placeholder ?? entry.Text, Element = entry, Type = v => { entry.Text = v; entry.SendCompleted(); } })
                              + "entry " + entry.Placeholder + ": \"" + (entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + "\"" + (entry.IsReadOnly ? " read-only" : ""));
                    break;
                case Editor editor:
                    lines.Add(Mark(new Target { Label = editor.Placeholder ?? editor.Text, Element = editor, Type = v => { editor.Text = v; editor.SendCompleted(); } })
                              + "editor " + editor.Placeholder + ": \"" + editor.Text + "\"" + (editor.IsReadOnly ? " read-only" : ""));
                    break;
                case Switch toggle:
                    lines.Add(Mark(new Target { Element = toggle, Tap = () => toggle.IsToggled = !toggle.IsToggled }) + "switch " + (toggle.IsToggled ? "on" : "off"));
                    break;
                case Picker picker:
                    lines.Add(Mark(new Target { Label = picker.Title, Element = picker, Pick = v => picker.SelectedIndex = Choose(picker.Items, v) })
                              + "picker " + picker.Title + ": " + (picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "-")
                              + " {" + string.Join("|", picker.Items) + "}");
                    break;
                case ProgressBar progress:
                    lines.Add("progress " + Math.Round(progress.Progress * 100) + "%");
                    break;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning) lines.Add("(busy)");
                    break;
                case ListView list:
                    if (list.Header is View header) lines.AddRange(Lines(header));
                    else if (list.Header != null) lines.Add(list.Header.ToString());
                    var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (var i = 0; i < cells.Count; i++)
                    {
                        var cell = cells[i];
                        var index = i;
                        lines.Add(Row(list, cell.BindingContext, Equals(cell.BindingContext, list.SelectedItem), () => CellLines(cell), () => list.NotifyRowTapped(index, cell)));
                    }
                    if (cells.Count == 0) lines.Add("(empty list)");
                    if (list.Footer is View footer) lines.AddRange(Lines(footer));
                    break;
                case ItemsView items:
                    var source = items.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
                    var selectable = items as SelectableItemsView;
                    foreach (var item in source)
                        lines.Add(Row(items, item, selectable != null && (Equals(selectable.SelectedItem, item) || selectable.SelectedItems?.Contains(item) == true),
                            () => ItemLines(items, item), () => Select(selectable, item)));
                    if (source.Count == 0 && items.EmptyView is View empty) lines.AddRange(Lines(empty));
                    else if (source.Count == 0 && items.EmptyView != null) lines.Add(items.EmptyView.ToString());
                    break;
                case Image _:
                case BoxView _:
                    break;
                case Grid grid:
                    foreach (var row in grid.Children.GroupBy(Grid.GetRow).OrderBy(r => r.Key))
                        Join(lines, row.OrderBy(Grid.GetColumn).Select(Lines).ToList(), " | ");
                    break;
                case StackLayout stack when stack.Orientation == StackOrientation.Horizontal:
                    Join(lines, stack.Children.Select(Lines).ToList(), "  ");
                    break;
                default:
                    foreach (var child in ((IElementController)element).LogicalChildren) lines.AddRange(Lines(child));
                    break;
            }
            if (tap != null)
            {
                tap.Label = lines.FirstOrDefault();
                if (lines.Count == 0) lines.Add("(tap)");
                lines[0] = tapMark + lines[0];
            }
            return lines;
        }

        /// <summary>Children side by side on one line when each takes one line.</summary>
        static void Join(List<string> lines, List<List<string>> parts, string separator)
        {
            parts = parts.Where(p => p.Count > 0).ToList();
            if (parts.Count > 0 && parts.All(p => p.Count == 1)) lines.Add(string.Join(separator, parts.Select(p => p[0])));
            else foreach (var part in parts) lines.AddRange(part);
        }

        static string Row(VisualElement list, object item, bool selected, Func<IEnumerable<string>> content, Action tap)
        {
            var target = new Target { Element = list, Tap = tap, Row = true };
            var mark = Mark(target);
            target.Label = string.Join(" | ", content());
            return mark + (selected ? "* " : "> ") + target.Label;
        }

        static IEnumerable<string> CellLines(Cell cell)
        {
            switch (cell)
            {
                case TextCell text: return new[] { text.Text + (string.IsNullOrEmpty(text.Detail) ? "" : " - " + text.Detail) };
                case ViewCell viewCell: return viewCell.View == null ? new string[0] : Lines(viewCell.View);
                default: return new[] { cell.BindingContext?.ToString() };
            }
        }

        static IEnumerable<string> ItemLines(ItemsView items, object item)
        {
            var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
            if (template == null) return new[] { item?.ToString() };
            var view = itemViews.GetValue(item, _ =>
            {
                var created = (View)template.CreateContent();
                created.BindingContext = item;
                created.Parent = items;
                return created;
            });
            return Lines(view);
        }

        static void Select(SelectableItemsView items, object item)
        {
            if (items == null || items.SelectionMode == SelectionMode.None) return;
            if (items.SelectionMode == SelectionMode.Single) items.SelectedItem = item;
            else if (!items.SelectedItems.Remove(item)) items.SelectedItems.Add(item);
        }

        static int Choose(IList<string> options, string value)
        {
            var index = options.IndexOf(options.FirstOrDefault(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase))
                                        ?? options.FirstOrDefault(o => o.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0));
            if (index < 0 && int.TryParse(value, out var n) && n >= 1 && n <= options.Count) index = n - 1;
            if (index < 0) throw new InvalidOperationException("no option fits: " + value);
            return index;
        }

        /// <summary>The renderer an [assembly: ExportRenderer] names for the button's type, if it is a ButtonRenderer.</summary>
        static ButtonRenderer Renderer(Button button) => renderers.GetValue(button, b =>
        {
            var type = Registrar.Registered.GetHandlerType(b.GetType());
            if (type == null || !typeof(ButtonRenderer).IsAssignableFrom(type)) return null;
            var renderer = (ButtonRenderer)Activator.CreateInstance(type, Forms.Context);
            renderer.SetElement(b);
            return renderer;
        });
    }
}
