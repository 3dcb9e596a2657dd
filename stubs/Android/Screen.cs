// Stand-in for the Android device's screen and touch: after each change it prints the visible page as
// text, gives pages Appearing/Disappearing as the visible page changes, shows alerts, and takes typed
// commands (one a line) that wait until their target is on screen:
//   type <id> <text>     type into an entry or editor
//   tap <id|text|row>    tap a button, a tappable label or image, or a list row by number
//   switch <row>         tap the switch or tri-state control of a list row
//   longpress <id|text>  long press a view (its LongPressedEffect command)
//   toolbar              tap the toolbar item
//   menu                 open the side menu
//   back                 the hardware back button
//   answer <button>      answer the alert
//   wait <text>          wait until the text is on screen
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;
using OxyPlot.Series;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public static class Screen
    {
        public static TimeSpan Timeout = TimeSpan.FromSeconds(double.Parse(Environment.GetEnvironmentVariable("SCREEN_TIMEOUT") ?? "20"));

        private static readonly List<AlertArguments> _Alerts = new List<AlertArguments>();
        private static Page _Current;
        private static string _Printed = "";
        private static DateTime _Changed = DateTime.Now;
        private static List<(string Kind, string Key, object Target)> _Targets = new List<(string, string, object)>();

        public static Application Application { get; private set; }

        public static void Load(Application application)
        {
            Application = application;
            // On a device Forms shows an alert dialog for this message. Here alerts are queued
            // until an "answer" command resolves them, and while one is queued, every command
            // except answer and wait fails.
            MessagingCenter.Subscribe<Page, AlertArguments>(application, Page.AlertSignalName, (page, args) =>
            {
                lock (_Alerts) _Alerts.Add(args);
            });
            application.SendStart();
        }

        /// <summary>
        /// Runs on the UI thread when it is idle: page lifecycle, then the screen printed if it changed.
        /// </summary>
        internal static void Refresh()
        {
            if (Application?.MainPage == null) return;
            // On a device the page renderers mark pages platform-enabled. Here only the pages from
            // MainPage down to the visible one are marked, and only on an idle refresh.
            foreach (Page p in Chain()) p.IsPlatformEnabled = true;
            Page current = Visible(false);
            // Appearing and Disappearing are given here only when an idle refresh finds a
            // different last page in the chain, leaving out an open side menu. On a device they
            // follow the native page being shown.
            if (current != _Current)
            {
                _Current?.SendDisappearing();
                _Current = current;
                current?.SendAppearing();
            }
            var targets = new List<(string, string, object)>();
            string text = Render(targets);
            _Targets = targets;
            if (text != _Printed)
            {
                _Printed = text;
                _Changed = DateTime.Now;
                Console.WriteLine("------------------------------------------------------------");
                Console.Write(text);
            }
        }

        /// <summary>
        /// Reads commands until the input ends, then waits for the screen to settle.
        /// </summary>
        public static void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                string[] parts = line.Split(new[] { ' ' }, 2);
                if (!Execute(parts[0], parts.Length > 1 ? parts[1] : "")) Console.WriteLine("!! not on screen: " + line);
            }
            DateTime end = DateTime.Now + Timeout;
            while (DateTime.Now - _Changed < TimeSpan.FromSeconds(1.5) && DateTime.Now < end) Thread.Sleep(100);
        }

        private static bool Execute(string verb, string arg)
        {
            DateTime end = DateTime.Now + Timeout;
            while (true)
            {
                if (UiThread.Run(() => { Refresh(); return Act(verb, arg); }, end - DateTime.Now)) return true;
                if (DateTime.Now > end) return false;
                Thread.Sleep(50);
            }
        }

        private static bool Act(string verb, string arg)
        {
            AlertArguments alert;
            lock (_Alerts) alert = _Alerts.FirstOrDefault();
            if (verb == "answer")
            {
                if (alert == null || (arg != alert.Accept && arg != alert.Cancel)) return false;
                lock (_Alerts) _Alerts.Remove(alert);
                alert.SetResult(arg == alert.Accept);
                return true;
            }
            if (verb == "wait") return _Printed.Contains(arg);
            if (alert != null) return false;

            switch (verb)
            {
                case "type":
                    string[] parts = arg.Split(new[] { ' ' }, 2);
                    if (!(Find("entry", parts[0]) is InputView input)) return false;
                    input.Text = parts.Length > 1 ? parts[1] : "";
                    return true;
                case "tap":
                    object target = Find("tap", arg) ?? Find("row", arg);
                    if (target is Button button) button.SendClicked();
                    else if (target is View view) foreach (TapGestureRecognizer g in view.GestureRecognizers.OfType<TapGestureRecognizer>()) g.SendTapped(view);
                    else if (target is Cell cell)
                    {
                        ListView list = (ListView)cell.Parent;
                        list.NotifyRowTapped(list.TemplatedItems.GetGlobalIndexOfItem(cell.BindingContext), cell);
                    }
                    return target != null;
                case "switch":
                    View control = (Find("row", arg) as ViewCell)?.View?.LogicalChildrenDescendants().OfType<View>().FirstOrDefault(v => v is Switch || v is Button);
                    if (control is Switch sw) sw.IsToggled = !sw.IsToggled;
                    else if (control is Button b) b.SendClicked();
                    return control != null;
                case "longpress":
                    if (!(Find("tap", arg) is View pressed)) return false;
                    foreach (Effect effect in pressed.Effects)
                    {
                        var property = effect.GetType().GetField("CommandProperty", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as BindableProperty;
                        if (property != null) (pressed.GetValue(property) as ICommand)?.Execute(null);
                    }
                    return true;
                case "toolbar":
                    ToolbarItem item = Chain().SelectMany(p => p.ToolbarItems).FirstOrDefault();
                    ((IMenuItemController)item)?.Activate();
                    return item != null;
                case "menu":
                    FlyoutPage flyout = Chain().OfType<FlyoutPage>().FirstOrDefault();
                    if (flyout != null) flyout.IsPresented = true;
                    return flyout != null;
                case "back":
                    Back();
                    return true;
            }
            Console.WriteLine("!! unknown command: " + verb);
            return true;
        }

        private static void Back()
        {
            var modals = Application.MainPage.Navigation.ModalStack;
            if (modals.Count > 0)
            {
                if (!modals.Last().SendBackButtonPressed()) Application.MainPage.Navigation.PopModalAsync();
                return;
            }
            FlyoutPage flyout = Chain().OfType<FlyoutPage>().FirstOrDefault();
            if (flyout != null && flyout.IsPresented) flyout.IsPresented = false;
            else Application.MainPage.SendBackButtonPressed();
        }

        private static object Find(string kind, string key)
        {
            return _Targets.FirstOrDefault(t => t.Kind == kind && string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)).Target;
        }

        /// <summary>
        /// The pages from MainPage down to the visible one.
        /// </summary>
        private static List<Page> Chain(bool withMenu = true)
        {
            var chain = new List<Page>();
            var modals = Application.MainPage.Navigation.ModalStack;
            Page p = modals.Count > 0 ? modals.Last() : Application.MainPage;
            while (p != null)
            {
                chain.Add(p);
                if (p is NavigationPage nav) p = nav.CurrentPage;
                else if (p is FlyoutPage flyout) p = withMenu && flyout.IsPresented ? flyout.Flyout : flyout.Detail;
                else p = null;
            }
            return chain;
        }

        /// <summary>
        /// The page whose Appearing the device gives (the side menu opens over it), or the page shown.
        /// </summary>
        private static Page Visible(bool withMenu)
        {
            return Chain(withMenu).Last();
        }

        private static string Render(List<(string, string, object)> targets)
        {
            var lines = new List<string>();
            string toolbar = string.Join(" ", Chain().SelectMany(p => p.ToolbarItems).Select(i => "{" + (i.IconImageSource as FileImageSource)?.File + "}"));
            if (toolbar != "") lines.Add("toolbar " + toolbar);
            if (Visible(true) is ContentPage page) Render(page.Content, lines, targets, null);
            lock (_Alerts)
            {
                foreach (AlertArguments a in _Alerts.Take(1))
                    lines.Add("ALERT " + a.Title + ": " + OneLine(a.Message) + (a.Accept != null ? "  [" + a.Accept + "]" : "") + "  [" + a.Cancel + "]");
            }
            return string.Join(Environment.NewLine, lines) + Environment.NewLine;
        }

        private static void Render(View v, List<string> lines, List<(string, string, object)> targets, object owner)
        {
            if (v == null || !v.IsVisible) return;
            string id = v.AutomationId;
            switch (v)
            {
                case Label label:
                    string text = OneLine(label.Text);
                    if (text == "" && owner != null && ColourName(label.BackgroundColor) is string colour) text = colour;
                    if (text == "") return;
                    if (label.GestureRecognizers.Count > 0) { Tap(targets, v, id, label.Text); text = "<" + (id ?? label.Text) + "> " + text; }
                    lines.Add(text);
                    return;
                case Image image:
                    if (image.GestureRecognizers.Count == 0) return;
                    Tap(targets, v, id, null);
                    lines.Add("<" + id + "> " + image.Source);
                    return;
                case Button button:
                    Tap(targets, v, id, button.Text);
                    lines.Add("[" + (id ?? button.Text) + "] " + button.Text);
                    return;
                case InputView input:
                    targets.Add(("entry", id, v));
                    string value = input is Entry e && e.IsPassword ? new string('*', (input.Text ?? "").Length) : input.Text;
                    lines.Add(id + " = " + OneLine(value));
                    return;
                case Switch sw:
                    lines.Add(sw.IsToggled ? "(on)" : "(off)");
                    return;
                case ProgressBar bar:
                    lines.Add("progress " + Math.Round(bar.Progress * 100) + "%");
                    return;
                case OxyPlot.Xamarin.Forms.PlotView plot:
                    foreach (PieSlice s in plot.Model?.Series.OfType<PieSeries>().SelectMany(p => p.Slices) ?? Enumerable.Empty<PieSlice>())
                        lines.Add("slice " + s.Label + " = " + s.Value);
                    return;
                case ListView list:
                    for (int i = 0; i < list.TemplatedItems.Count; i++)
                    {
                        Cell cell = list.TemplatedItems[i];
                        var row = new List<string>();
                        if (cell is ViewCell vc) Render(vc.View, row, targets, list);
                        string number = (targets.Where(t => t.Item1 == "row").Select(t => t.Item3).Distinct().Count() + 1).ToString();
                        targets.Add(("row", number, cell));
                        string first = (cell as ViewCell)?.View?.LogicalChildrenDescendants().OfType<Label>().Select(l => l.Text).FirstOrDefault(t => !string.IsNullOrEmpty(t));
                        if (first != null) targets.Add(("row", first, cell));
                        lines.Add(number + ". " + string.Join("  ", row));
                    }
                    return;
                case ScrollView scroll:
                    Render(scroll.Content, lines, targets, owner);
                    return;
                case ContentView content:
                    Render(content.Content, lines, targets, owner);
                    return;
                case Grid grid:
                    foreach (var cells in grid.Children.GroupBy(c => Grid.GetRow(c)).OrderBy(g => g.Key))
                        Join(cells, lines, targets, owner);
                    return;
                case StackLayout stack when stack.Orientation == StackOrientation.Horizontal:
                    Join(stack.Children, lines, targets, owner);
                    return;
                case Layout<View> layout:
                    foreach (View child in layout.Children) Render(child, lines, targets, owner);
                    return;
            }
        }

        private static void Join(IEnumerable<View> views, List<string> lines, List<(string, string, object)> targets, object owner)
        {
            var row = new List<string>();
            foreach (View child in views) Render(child, row, targets, owner);
            if (row.Count > 0) lines.Add(string.Join("  ", row));
        }

        private static void Tap(List<(string, string, object)> targets, View v, string id, string text)
        {
            if (id != null) targets.Add(("tap", id, v));
            if (text != null) targets.Add(("tap", text, v));
        }

        private static string OneLine(string text)
        {
            return Regex.Replace(text ?? "", @"\s*[\r\n]+\s*", " / ").Trim(' ', '/');
        }

        private static string ColourName(Color c)
        {
            return typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.FieldType == typeof(Color) && f.Name != "Default" && f.Name != "Transparent" && (Color)f.GetValue(null) == c)?.Name;
        }
    }

    internal static class ElementExtensions
    {
        public static IEnumerable<Element> LogicalChildrenDescendants(this Element e)
        {
            yield return e;
            foreach (Element child in ((IElementController)e).LogicalChildren)
                foreach (Element d in child.LogicalChildrenDescendants()) yield return d;
        }
    }
}
