// Stand-in for the phone itself: starts ImageMap's App, navigates to the manifest's start page, pumps the
// dispatcher and runs the user's actions read from standard input, one a line, printing the screen after each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Shell;

namespace PhoneHost
{
    public class Phone
    {
        public ImageMap.App App { get; private set; }
        public bool Running { get; private set; }
        readonly TextWriter _out;

        public Phone(TextWriter output)
        {
            _out = output;
        }

        public PhoneApplicationPage Page
        {
            get { return App.RootFrame.Content as PhoneApplicationPage; }
        }

        // Creates App, raises Launching and navigates to the start page that the manifest names.
        public void Start()
        {
            App = new ImageMap.App();
            Running = true;
            PhoneApplicationService.Current.RaiseLaunching();
            string manifest = Path.Combine(AppContext.BaseDirectory, "Properties", "WMAppManifest.xml");
            string start = XDocument.Load(manifest).Descendants("DefaultTask").First().Attribute("NavigationPage").Value;
            App.RootFrame.Navigate(new Uri("/" + start, UriKind.Relative));
            Pump();
        }

        // Runs queued work until nothing arrives for a while and no splash screen is up, as a user would wait
        // (the app's worker threads post their results here).
        public int QuietMilliseconds { get; set; } = 700;

        public void Pump()
        {
            var dispatcher = Deployment.Current.Dispatcher;
            // Unlike the phone, whose dispatcher runs as long as the app does, pumping gives up
            // after one minute even while work keeps arriving, so a page that never goes quiet
            // still hands control back for the next action.
            DateTime limit = DateTime.UtcNow.AddMinutes(1);
            while (Running && DateTime.UtcNow < limit)
            {
                try
                {
                    // Work that arrives more than QuietMilliseconds after the last item, with no
                    // splash open, waits for the next action's pump, whereas the phone would run
                    // it as soon as it arrived.
                    if (!dispatcher.WaitAndRun(TimeSpan.FromMilliseconds(QuietMilliseconds))
                        && !Popup.OpenPopups.Any(p => p.Child is ImageMap.PopupSplash))
                        break;
                }
                catch (Exception e)
                {
                    Crash(e);
                }
            }
        }

        void Crash(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            if (!App.RaiseUnhandledException(e))
            {
                _out.WriteLine("Unhandled: " + e);
                Running = false;
            }
        }

        // Runs one action line; returns false once the app is left.
        public bool Run(string line)
        {
            string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
                return Running;
            string rest = w.Length > 1 ? w[1] : "";
            try
            {
                switch (w[0])
                {
                    case "screen": break;
                    case "tap": Tap(rest); break;
                    case "doubletap": { var t = Find(rest.Trim()); t.RaiseDoubleTap(Centre(t)); break; }
                    case "type": Type(rest); break;
                    case "select": Select(rest); break;
                    case "appbar": Click(Entry((IList)Page.ApplicationBar.Buttons, rest)); break;
                    case "menu": Click(Entry((IList)Page.ApplicationBar.MenuItems, rest)); break;
                    case "back":
                        if (!App.RootFrame.PressBackKey())
                            Quit();
                        break;
                    // The answer is queued before the message box that takes it exists, whereas
                    // the phone would wait for the user to press a button.
                    case "answer": MessageBox.Answers.Enqueue(rest.Trim() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel); return Running;
                    case "choose": Microsoft.Phone.Tasks.PhotoChooserTask.NextFile = Path.GetFullPath(rest.Trim()); return Running;
                    case "quit": Quit(); return false;
                    default: _out.WriteLine("Unknown action: " + w[0]); return Running;
                }
            }
            catch (HostError e)
            {
                _out.WriteLine("Error: " + e.Message);
                return Running;
            }
            catch (Exception e)
            {
                Crash(e);
            }
            Pump();
            if (Running)
                PrintScreen();
            return Running;
        }

        public void Quit()
        {
            if (!Running)
                return;
            // This class itself raises only Launching and Closing, never Activated or Deactivated,
            // so leaving the app here is always a full close.
            PhoneApplicationService.Current.RaiseClosing();
            Running = false;
        }

        // All elements on the screen: the page's tree, then the open popups' trees.
        IEnumerable<DependencyObject> Roots()
        {
            yield return Page;
            foreach (Popup p in Popup.OpenPopups.Where(p => p.Parent == null).ToList())
                yield return p;
        }

        static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            yield return root;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                foreach (var d in Descendants(VisualTreeHelper.GetChild(root, i)))
                    yield return d;
        }

        public FrameworkElement Find(string name)
        {
            foreach (var root in Roots().Reverse())
                foreach (var d in Descendants(root))
                    if (d is FrameworkElement fe && fe.Name == name)
                        return fe;
            throw new HostError("No element named " + name);
        }

        // The N-th pin of a map (over its layers), item of a list, or child of a panel.
        static DependencyObject Item(FrameworkElement e, int n)
        {
            if (n < 0 || n >= (e is Map m ? Pins(m).Count() : Math.Max(VisualTreeHelper.GetChildrenCount(e), (e as ItemsControl)?.Items.Count ?? 0)))
                throw new HostError("No item " + n + " in " + e.Name);
            if (e is Map map)
                return Pins(map).ElementAt(n);
            if (e is ItemsControl list && list.Items.Count > n && VisualTreeHelper.GetChildrenCount(list) <= n)
                return list.Items[n] as DependencyObject;
            return VisualTreeHelper.GetChild(e, n);
        }

        static IEnumerable<UIElement> Pins(Map map)
        {
            foreach (UIElement child in map.Children)
            {
                if (child is MapLayer layer)
                    foreach (UIElement c in layer.Children)
                        yield return c;
                else
                    yield return child;
            }
        }

        static string Label(DependencyObject d)
        {
            foreach (string p in new[] { "Text", "Content", "Header", "Title" })
            {
                object v = d.GetType().GetProperty(p)?.GetValue(d);
                if (v is string || v is ValueType)
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
            return null;
        }

        void Tap(string args)
        {
            string[] a = args.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            DependencyObject target = Find(a[0]);
            if (a.Length == 2 && a[1].Contains(','))
            {
                // A point X,Y in the element (e.g. a spot on a map).
                double[] xy = a[1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                ((UIElement)target).RaiseTap(new Point(xy[0], xy[1]));
                return;
            }
            if (a.Length > 1)
            {
                var owner = (FrameworkElement)target;
                int n = Number(a[1]);
                if (owner is Selector selector && a.Length == 2)
                {
                    // Tapping a list item selects it, as the phone does.
                    selector.SelectedIndex = n;
                    return;
                }
                target = Item(owner, n);
                if (a.Length > 2)
                    target = Descendants(target).FirstOrDefault(d => Label(d) == a[2] || d.GetType().Name == a[2]) ?? throw new HostError("No " + a[2] + " in item " + n);
            }
            Click(target);
        }

        static void Click(object target)
        {
            MethodInfo click = target.GetType().GetMethod("PerformClick", System.Type.EmptyTypes);
            if (click != null)
                click.Invoke(target, null);
            else
                ((UIElement)target).RaiseTap(Centre(target as FrameworkElement));
        }

        static Point Centre(FrameworkElement e)
        {
            return e == null ? new Point() : new Point(e.RenderSize.Width / 2, e.RenderSize.Height / 2);
        }

        void Type(string args)
        {
            string[] a = args.Split(' ', 3);
            if (a.Length == 2 && Find(a[0]) is DatePicker date)
            {
                // The date is set directly, without the picker page that the toolkit's DatePicker
                // opens on the phone.
                date.Value = DateTime.TryParseExact(a[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day) ? day : throw new HostError("Not a date: " + a[1]);
                return;
            }
            TextBox box;
            string text;
            if (a.Length >= 2 && !(Find(a[0]) is TextBox) && int.TryParse(a[1], out int n))
            {
                // `type NAME N` alone empties the text box of item N.
                box = Descendants(Item(Find(a[0]), n)).OfType<TextBox>().FirstOrDefault() ?? throw new HostError("No text box in item " + n);
                text = a.Length == 3 ? a[2] : "";
            }
            else
            {
                box = (TextBox)Find(a[0]);
                text = args.Length > a[0].Length ? args.Substring(a[0].Length + 1) : "";
            }
            var typed = new StringBuilder();
            foreach (char c in text)
                if (!box.RaiseKeyDown(KeyOf(c)))
                    typed.Append(c);
            // The text is assigned in one step after all the key presses, not character by
            // character as the phone would type it.
            box.Text = typed.ToString();
            // Focus is only taken away: no GotFocus is raised first, unlike a tap into the box on
            // the phone.
            box.RaiseLostFocus();
        }

        static Key KeyOf(char c)
        {
            if (c >= '0' && c <= '9')
                return Key.D0 + (c - '0');
            if (char.IsLetter(c) && Enum.TryParse(char.ToUpperInvariant(c).ToString(), out Key k))
                return k;
            return Key.Unknown;
        }

        void Select(string args)
        {
            string[] a = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            FrameworkElement e = Find(a[0]);
            if (e is RangeBase range)
                range.Value = Number(a[1]);
            else
            {
                int n = Number(a[1]);
                if (e is ItemsControl list && (n < -1 || n >= list.Items.Count))
                    throw new HostError("No item " + n + " in " + e.Name);
                // Any control with a SelectedIndex property is set through reflection; -1 clears a
                // list's selection, and a control that is not an ItemsControl gets no range check.
                e.GetType().GetProperty("SelectedIndex").SetValue(e, n);
            }
        }

        static int Number(string text)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : throw new HostError("Not a number: " + text);
        }

        static object Entry(IList list, string index)
        {
            int n = Number(index.Trim());
            return n >= 0 && n < list.Count ? list[n] : throw new HostError("No entry " + n);
        }

        public void PrintScreen()
        {
            _out.WriteLine("== " + Page.GetType().Name + " ==");
            foreach (var root in Roots())
            {
                if (root is Popup)
                    _out.WriteLine("[popup]");
                Print(root, 0);
            }
            IApplicationBar bar = Page.ApplicationBar;
            if (bar != null && bar.IsVisible)
            {
                int i = 0;
                foreach (ApplicationBarIconButton b in bar.Buttons)
                    _out.WriteLine("appbar " + i++ + ": " + b.Text + (b.IsEnabled ? "" : " (disabled)"));
                i = 0;
                foreach (ApplicationBarMenuItem m in bar.MenuItems)
                    _out.WriteLine("menu " + i++ + ": " + m.Text + (m.IsEnabled ? "" : " (disabled)"));
            }
            _out.WriteLine("==");
        }

        void Print(DependencyObject d, int depth)
        {
            string line = Describe(d);
            if (line != null)
                _out.WriteLine(new string(' ', 2 * depth++) + line);
            if ((d is UIElement u && u.Visibility == Visibility.Collapsed) || (d is Popup p && !p.IsOpen))
                return;
            if (d is Map map)
            {
                int i = 0;
                foreach (UIElement pin in Pins(map))
                {
                    GeoPoint(MapLayer.GetPosition(pin), out string at);
                    _out.WriteLine(new string(' ', 2 * depth) + "pin " + i++ + ": " + pin.GetType().Name + " at " + at + (Label(pin) is string l ? " \"" + l + "\"" : ""));
                }
                return;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
                Print(VisualTreeHelper.GetChild(d, i), depth);
        }

        static void GeoPoint(System.Device.Location.GeoCoordinate g, out string text)
        {
            text = g == null ? "?" : g.Latitude.ToString("0.#####", CultureInfo.InvariantCulture) + "," + g.Longitude.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        static string Describe(DependencyObject d)
        {
            var fe = d as FrameworkElement;
            string label = Label(d);
            if (fe == null || (string.IsNullOrEmpty(fe.Name) && label == null && !(d is ToggleButton)))
                return null;
            var s = new StringBuilder(string.IsNullOrEmpty(fe.Name) ? "-" : fe.Name);
            s.Append(' ').Append(d.GetType().Name);
            if (label != null)
                s.Append(" \"").Append(label.Replace("\r", "").Replace("\n", "\\n")).Append('"');
            foreach (string p in new[] { "IsChecked", "SelectedIndex", "Value", "IsFrozen" })
            {
                object v = d.GetType().GetProperty(p)?.GetValue(d);
                if (v != null && (v is string || v is ValueType))
                    s.Append(' ').Append(p).Append('=').Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            if (d is ItemsControl items)
                s.Append(" items=").Append(items.Items.Count);
            if (d is WebBrowser web)
                s.Append(web.Source != null ? " Source=" + web.Source : web.Html != null ? " Html=" + web.Html : "");
            if (d is ScrollViewer sv && sv.Content is FrameworkElement content)
                s.Append(FormattableString.Invariant($" Offset={sv.HorizontalOffset:0.##},{sv.VerticalOffset:0.##} Extent={content.ActualWidth:0.##}x{content.ActualHeight:0.##}"));
            if (d is Map map)
            {
                GeoPoint(map.Center, out string c);
                s.Append(" Mode=").Append(map.Mode?.GetType().Name).Append(" Zoom=").Append(map.ZoomLevel.ToString("0.##", CultureInfo.InvariantCulture)).Append(" Center=").Append(c);
            }
            if (d is Control c2 && !c2.IsEnabled)
                s.Append(" (disabled)");
            if (fe.Visibility == Visibility.Collapsed)
                s.Append(" (collapsed)");
            if (d is Popup popup && !popup.IsOpen)
                s.Append(" (closed)");
            return s.ToString();
        }
    }

    // A user action the screen can't carry out (no such element, item or number): reported, not an app crash.
    public class HostError : Exception
    {
        public HostError(string message) : base(message)
        {
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--pictures": Microsoft.Xna.Framework.Media.MediaLibrary.Folder = Path.GetFullPath(args[i + 1]); break;
                    case "--skydrive": Microsoft.Live.LiveConnectClient.Folder = Path.GetFullPath(args[i + 1]); break;
                    case "--location":
                        string[] ll = args[i + 1].Split(',');
                        System.Device.Location.GeoCoordinateWatcher.HostLocation = new System.Device.Location.GeoCoordinate(
                            double.Parse(ll[0], CultureInfo.InvariantCulture), double.Parse(ll[1], CultureInfo.InvariantCulture));
                        break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }
            var phone = new Phone(Console.Out);
            // Piped answers before any other action are for the message boxes of the start.
            string line = null;
            while (Console.IsInputRedirected && (line = Console.ReadLine()) != null && line.Trim().StartsWith("answer "))
                phone.Run(line);
            phone.Start();
            if (phone.Running)
                phone.PrintScreen();
            if (line != null && phone.Running)
                phone.Run(line);
            while (phone.Running && (line = Console.ReadLine()) != null)
                phone.Run(line);
            phone.Quit();
            return 0;
        }
    }
}
