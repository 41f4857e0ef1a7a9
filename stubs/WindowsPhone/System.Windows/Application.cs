// Stand-in for Silverlight's System.Windows application model: Application (phone theme resources), Deployment, MessageBox, Style.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public partial class Application
    {
        public Application()
        {
            Current = this;
            // Each new Application resets the shared dispatcher and the Popup state, so a host can
            // run one app after another in one process; on the phone a process holds a single
            // Application.
            Deployment.Current.Dispatcher.Reset();
            System.Windows.Controls.Primitives.Popup.Reset();
            // The theme is fixed: a dark background, a white foreground and one accent colour,
            // where the phone takes them from the user's theme settings. The four text styles are
            // empty Style objects with no setters, unlike the phone's, which set fonts and sizes.
            Color accent = Color.FromArgb(255, 27, 161, 226);
            Resources = new ResourceDictionary
            {
                { "PhoneDarkThemeVisibility", Visibility.Visible },
                { "PhoneLightThemeVisibility", Visibility.Collapsed },
                { "PhoneBackgroundColor", Colors.Black },
                { "PhoneForegroundColor", Colors.White },
                { "PhoneAccentColor", accent },
                { "PhoneAccentBrush", new SolidColorBrush(accent) },
                { "PhoneChromeBrush", new SolidColorBrush(Color.FromArgb(255, 31, 31, 31)) },
                { "PhoneForegroundBrush", new SolidColorBrush(Colors.White) },
                { "PhoneBackgroundBrush", new SolidColorBrush(Colors.Black) },
                { "PhoneFontFamilyNormal", new FontFamily("Segoe WP") },
                { "PhoneFontSizeNormal", 20.0 },
                { "PhoneTextNormalStyle", new Style() },
                { "PhoneTextSubtleStyle", new Style() },
                { "PhoneTextLargeStyle", new Style() },
                { "PhoneTextTitle1Style", new Style() }
            };
        }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; }
        public UIElement RootVisual { get; set; }
        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        // Host: reports an exception nobody caught; returns whether the app handled it.
        public bool RaiseUnhandledException(Exception e)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(e);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception e)
        {
            ExceptionObject = e;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    // Keys and values; a page's dictionary falls back to the application's (the phone theme).
    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get
            {
                object o;
                if (TryGetValue(key, out o))
                {
                    return o;
                }
                Application app = Application.Current;
                return app == null || app.Resources == this || app.Resources == null ? null : app.Resources[key];
            }
            set { base[key] = value; }
        }
    }

    public class Style
    {
        public Type TargetType { get; set; }
        public List<Setter> Setters { get; } = new List<Setter>();
    }

    public class Setter
    {
        public string Property { get; set; }
        public object Value { get; set; }
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    // Prints the message and answers with the next queued answer (OK when none is queued).
    public static class MessageBox
    {
        public static Queue<MessageBoxResult> Answers { get; } = new Queue<MessageBoxResult>();

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, null, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.Out.WriteLine("MessageBox: " + (string.IsNullOrEmpty(caption) ? "" : caption + ": ") + messageBoxText);
            MessageBoxResult answer = button == MessageBoxButton.OK || Answers.Count == 0 ? MessageBoxResult.OK : Answers.Dequeue();
            Console.Out.WriteLine(" -> " + answer);
            return answer;
        }
    }
}
