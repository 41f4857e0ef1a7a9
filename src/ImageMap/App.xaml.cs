using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;

namespace ImageMap
{
    public partial class App : Application
    {
        // This build is the free, ad-supported edition; ImageMap+ is the paid one.
        public static readonly bool IsFree = true;
        public const string VersionString = "Image Map 1.0";

        // The default coordinate of pictures without GPS data; also the "no position" mark in the cache.
        public const double KremlinLatitude = 55.7520;
        public const double KremlinLongitude = 37.6175;

        private static MainViewModel viewModel = null;

        public static MainViewModel ViewModel
        {
            get
            {
                if (viewModel == null)
                {
                    viewModel = new MainViewModel();
                }
                return viewModel;
            }
        }

        public PhoneApplicationFrame RootFrame { get; private set; }

        // An unpaid copy from the Marketplace.
        public bool IsTrial
        {
            get
            {
                return new LicenseInformation().IsTrial();
            }
        }

        // Ads are shown to whoever has not paid: the free edition and a trial.
        public bool IsAdSupported()
        {
            return IsFree || IsTrial;
        }

        public App()
        {
            UnhandledException += Application_UnhandledException;

            InitializeComponent();

            RootFrame = new PhoneApplicationFrame();
            RootVisual = RootFrame;
        }

        // Settings and cache come from the isolated storage at a fresh start...
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            ApplicationSettings.Instance.ReadFromMemoryOrDisk();
            ApplicationCache.Instance.ReadFromMemoryOrDisk();
        }

        // ...and from PhoneApplicationService.State (else the storage) when coming back from tombstoning.
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            ApplicationSettings.Instance.ReadFromMemoryOrDisk();
            ApplicationCache.Instance.ReadFromMemoryOrDisk();
        }

        // A deactivated app may never come back, so both copies are written.
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            ApplicationSettings.Instance.SaveInMemory();
            ApplicationCache.Instance.SaveInMemory();
            ApplicationSettings.Instance.Save();
            ApplicationCache.Instance.Save();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            ApplicationSettings.Instance.Save();
            ApplicationCache.Instance.Save();
        }

        // The crash is kept for LittleWatson to offer at the next start; the app then closes as on the phone.
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            LittleWatson.ReportException(e.ExceptionObject, "Application_UnhandledException");
        }
    }
}
