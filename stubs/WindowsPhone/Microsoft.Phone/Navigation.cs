// Stand-in for the phone's page frame: PhoneApplicationFrame (navigation on the dispatcher, back stack, back key) and PhoneApplicationPage.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }
        public PageOrientation Orientation { get; set; }

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        internal void BackKeyPress(CancelEventArgs e)
        {
            OnBackKeyPress(e);
        }
    }

    // The screen (480x800); Content is the current page; "/X.xaml?k=v" shows a new instance of the x:Class of the app's embedded X.xaml.
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<KeyValuePair<Page, Uri>> backStack = new Stack<KeyValuePair<Page, Uri>>();
        private readonly NavigationService service;

        public PhoneApplicationFrame()
        {
            service = new NavigationService(this);
            Width = 480;
            Height = 800;
        }

        public Uri CurrentSource { get; private set; }

        public bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        public event EventHandler<NavigationEventArgs> Navigated;

        // The frame loads each page itself, after OnNavigatedTo.
        internal override bool LoadsChildren
        {
            get { return false; }
        }

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() =>
            {
                Page page = CreatePage(source);
                if (Content is Page old)
                {
                    backStack.Push(new KeyValuePair<Page, Uri>(old, CurrentSource));
                }
                Show(page, source, NavigationMode.New);
            });
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
            {
                throw new InvalidOperationException("Cannot go back.");
            }
            Dispatcher.BeginInvoke(() =>
            {
                KeyValuePair<Page, Uri> entry = backStack.Pop();
                Show(entry.Key, entry.Value, NavigationMode.Back);
            });
        }

        // Host: the hardware back key; false when nothing is left to go back to (the app is left).
        public bool PressBackKey()
        {
            CancelEventArgs e = new CancelEventArgs();
            (Content as PhoneApplicationPage)?.BackKeyPress(e);
            if (e.Cancel)
            {
                return true;
            }
            if (!CanGoBack)
            {
                return false;
            }
            GoBack();
            return true;
        }

        /// <summary>
        /// No Navigating step runs before the switch, so a page cannot cancel a navigation here as
        /// it can on the phone through OnNavigatingFrom; the old page only gets NavigatedFrom.
        /// </summary>
        private void Show(Page page, Uri source, NavigationMode mode)
        {
            Page old = Content as Page;
            old?.NavigatedFrom(new NavigationEventArgs(page, source, mode));
            Content = page;
            CurrentSource = source;
            NavigationEventArgs e = new NavigationEventArgs(page, source, mode);
            Navigated?.Invoke(this, e);
            page.NavigatedTo(e);
            page.RaiseLoaded();
        }

        private Page CreatePage(Uri source)
        {
            string s = source.OriginalString;
            int q = s.IndexOf('?');
            string path = (q < 0 ? s : s.Substring(0, q)).TrimStart('/');
            Dictionary<string, string> query = new Dictionary<string, string>();
            if (q >= 0)
            {
                foreach (string pair in s.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }
            Assembly asm = Application.Current.GetType().Assembly;
            string typeName;
            using (Stream st = asm.GetManifestResourceStream(path))
            {
                if (st == null)
                {
                    // A path with no embedded XAML throws out of the dispatcher callback, before
                    // the back stack is touched; the phone's frame reports a failed navigation
                    // through its NavigationFailed event instead.
                    throw new InvalidOperationException("No XAML resource " + path + " to navigate to.");
                }
                typeName = (string)XDocument.Load(st).Root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
            }
            Page page = Activator.CreateInstance(asm.GetType(typeName, true)) as Page;
            if (page == null)
            {
                throw new InvalidOperationException(path + " is not a page.");
            }
            page.NavigationService = service;
            page.NavigationContext = new NavigationContext(query);
            return page;
        }
    }
}
