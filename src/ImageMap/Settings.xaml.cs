/*
 * Code-behind for a settings page. It shows the map and coordinate-format choices, a theme-matched
 * save icon and a location policy text. It copies settings between the page and
 * ApplicationSettings: the page is filled from stored data on the first navigation to a new
 * instance, and the data is updated from the page each time the user leaves. Leaving also saves
 * those values unless the navigation goes back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;

namespace ImageMap
{
    public partial class Settings : PhoneApplicationPage
    {
        public static List<string> Maps = new List<string> { AppResources.Road, AppResources.Aerial };
        public static List<string> Formats = new List<string> { AppResources.DDDMMSS, AppResources.DDDMMMMMM, AppResources.DDDDDDD };
        
        /// <summary>
        /// True only between the constructor and the first OnNavigatedTo, so returning to the same
        /// page instance does not overwrite the values already in its controls.
        /// </summary>
        private bool _isNewPageInstance = false;

        public Settings()
        {
            InitializeComponent();

            SettingsPivot.Title = App.VersionString;

            Uri uri;
            // Reads the platform's theme resource to choose between the dark-theme and light-theme
            // save icon.
            if ((Visibility)Application.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible)
                uri = new Uri("/Gui/save_dark.png", UriKind.Relative);
            else
                uri = new Uri("/Gui/save_light.png", UriKind.Relative);
            saveImage.Source = new BitmapImage(uri);

            LocationFormat.ItemsSource = Formats;
            DefaultView.ItemsSource = Maps;

            // The policy text depends on whether the app reports itself as ad-supported.
            Policy.Text = (Application.Current as App).IsAdSupported() ? AppResources.LocationPolicyADSupported : AppResources.LocationPolicy;

            _isNewPageInstance = true;
        }

        private void Back(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (_isNewPageInstance)
            {
                ApplicationSettings.Instance.UpdatePageFromData(this);
            }

            _isNewPageInstance = false;
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            ApplicationSettings.Instance.UpdateDataFromPage(this);
            // Page values are always copied into ApplicationSettings, but SaveInMemory is skipped
            // on back navigation.
            if (e.NavigationMode != NavigationMode.Back)
                ApplicationSettings.Instance.SaveInMemory();
        }

        private void ClearCache(object sender, RoutedEventArgs e)
        {
            // The cache is emptied only when MainPage.isStarting is false and the user confirms.
            // Tags, longitudes and latitudes are cleared together and then saved; otherwise a
            // NoCache error is shown.
            if (MainPage.isStarting == false)
            {
                if (MessageBox.Show(AppResources.AreYouSureYouWantToEmtpyCache,
                    AppResources.Confirm,
                    MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                        ApplicationCache.Instance.Data.Tags.Clear();
                        ApplicationCache.Instance.Data.Longitudes.Clear();
                        ApplicationCache.Instance.Data.Latitudes.Clear();
                        ApplicationCache.Instance.Save();
                        MessageBox.Show(AppResources.CacheEmptied, AppResources.Information, MessageBoxButton.OK);
                }
            }
            else
            {
                MessageBox.Show(AppResources.NoCache, AppResources.Error, MessageBoxButton.OK);
            }
        }
    }
}
