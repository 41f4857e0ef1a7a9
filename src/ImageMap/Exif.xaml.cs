/*
 * Code-behind for a phone page that shows a JPEG's EXIF data, lets the user edit its location and
 * text tags, and saves the result as a new picture. A picture arrives through the query string or
 * through OpenPhoto; LoadExifData then fills the image views, the map pin and the view model, and
 * copies the current EXIF into _jpegNew. Text edits, map taps, GPS fixes and geocode searches
 * change only _jpegNew and set changesMade. Save copies _jpegNew back into _jpeg.Exif through
 * UpdateToExif and hands off to the SelectPicture popup, which calls back into SaveFile,
 * SaveToTempFile, ConfirmSave or NavigateToNewPicture. The application bar's button order (zoom
 * out, choose, save, zoom in) is fixed by BuildApplicationBar, and later code enables buttons by
 * those indexes.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.ServiceModel;
using Coding4Fun.Phone.Controls;
using ExifLib;
using ImageMap.BingMapsGeocode;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Controls.Maps.Core;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Media;

namespace ImageMap
{
    public partial class Exif : PhoneApplicationPage
    {

        /// <summary>
        /// Static, so it outlives this page instance; it holds the bitmap last set by LoadExifData.
        /// </summary>
        public static ImageSource CurrentImage = null;
        /// <summary>
        /// Passed as the album name when a bare stream is opened through OpenPhoto, because such a
        /// stream has no album.
        /// </summary>
        public static String NA = AppResources.NA;
        /// <summary>
        /// Lookup table for ColorToHexString; index n gives the uppercase hex digit for the nibble
        /// value n.
        /// </summary>
        private static char[] hexDigits = 
        {
            '0', '1', '2', '3', '4', '5', '6', '7',
            '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
        };

        /// <summary>
        /// Set by edits (UpdateLocation, UpdateExif) and cleared by ConfirmSave or by loading an
        /// unreadable picture; when true, going to the main page asks for confirmation first.
        /// </summary>
        private bool changesMade = false;
        /// <summary>
        /// The picture on display, with its parsed EXIF; null until a picture is opened.
        /// </summary>
        private JpegRuntimeInfo _jpeg = null;
        /// <summary>
        /// Pending edits. UpdateFromExif rebuilds it as a copy of _jpeg.Exif, edit handlers change
        /// it, and UpdateToExif writes it back before saving.
        /// </summary>
        private JpegUserInfo _jpegNew = null;
        /// <summary>
        /// True only between the constructor and the first OnNavigatedTo, so settings are read from
        /// storage once per page instance.
        /// </summary>
        private bool _isNewPageInstance = false;
        private AdControl adControl = null;
        /// <summary>
        /// Long-running watcher whose positions only feed the ad control; it is created by
        /// CreateWatcher.
        /// </summary>
        private GeoCoordinateWatcher watcher = null;
        /// <summary>
        /// Short-lived watcher created for each "current location" request; it is replaced on each
        /// new request.
        /// </summary>
        private GeoCoordinateWatcher localWatcher = null;
        private ProgressIndicator _progressIndicator;
        private Popup selectPicture = null;
        private bool loaded = false;
        /// <summary>
        /// Created on first use and reused afterward; code that must not create the popup reads the
        /// selectPicture field directly instead.
        /// </summary>
        private Popup SelectPicture
        {
            get
            {
                if (selectPicture == null)
                {
                    selectPicture = new Popup();
                    selectPicture.Child = new SelectPicture(this);
                    selectPicture.Margin = new Thickness(0, 0, 0, 0);
                    // Fixed 480 by 728 size, placed at the page's top-left corner, and created
                    // closed.
                    selectPicture.Width = 480;
                    selectPicture.Height = 728;
                    selectPicture.HorizontalAlignment = HorizontalAlignment.Left;
                    selectPicture.VerticalAlignment = VerticalAlignment.Top;
                    selectPicture.Opacity = 1;
                    selectPicture.IsOpen = false;
                }
                return selectPicture;
            }
        }

        /// <summary>
        /// Builds the bar in code. The add order gives Buttons[0]=zoom out, [1]=choose, [2]=save,
        /// [3]=zoom in, and MenuItems[0]=view mode; RestoreButtons, Save, Pivot_SelectionChanged,
        /// OpenSelectPictureForOpen and setMode depend on these indexes.
        /// </summary>
        private void BuildApplicationBar()
        {
            ApplicationBar = new ApplicationBar();
            ApplicationBar.IsVisible = true;
            ApplicationBar.IsMenuEnabled = true;

            ApplicationBarIconButton appBarZoomOutButton = new ApplicationBarIconButton(new Uri("/gui/minus.png", UriKind.Relative));
            // Every button starts disabled; RestoreButtons or OpenSelectPictureForOpen enables the
            // right ones once the page knows what it shows.
            appBarZoomOutButton.IsEnabled = false;
            appBarZoomOutButton.Text = AppResources.ZoomOut;
            appBarZoomOutButton.Click += new EventHandler(ZoomOut);
            ApplicationBarIconButton appBarChooseButton = new ApplicationBarIconButton(new Uri("/gui/buttons/white/camera.png", UriKind.Relative));
            appBarChooseButton.IsEnabled = false;
            appBarChooseButton.Text = AppResources.Choose;
            appBarChooseButton.Click += new EventHandler(ChoosePicture);
            ApplicationBarIconButton appBarSaveButton = new ApplicationBarIconButton(new Uri("/gui/save.png", UriKind.Relative));
            appBarSaveButton.IsEnabled = false;
            appBarSaveButton.Text = AppResources.Save;
            appBarSaveButton.Click += new EventHandler(Save);
            ApplicationBarIconButton appBarZoomInButton = new ApplicationBarIconButton(new Uri("/gui/plus.png", UriKind.Relative));
            appBarZoomInButton.IsEnabled = false;
            appBarZoomInButton.Text = AppResources.ZoomIn;
            appBarZoomInButton.Click += new EventHandler(ZoomIn);
            ApplicationBar.Buttons.Add(appBarZoomOutButton);
            ApplicationBar.Buttons.Add(appBarChooseButton);
            ApplicationBar.Buttons.Add(appBarSaveButton);
            ApplicationBar.Buttons.Add(appBarZoomInButton);

            // This item's text is rewritten by setMode to name the current map mode, so it must
            // stay at index 0.
            ApplicationBarMenuItem appBarMenuItemChangeView = new ApplicationBarMenuItem(AppResources.ViewModeRoad);
            appBarMenuItemChangeView.Click += new EventHandler(ChangeView);
            ApplicationBarMenuItem appBarMenuItemChangeSettings = new ApplicationBarMenuItem(AppResources.Settings);
            appBarMenuItemChangeSettings.Click += new EventHandler(Settings);
            ApplicationBarMenuItem appBarMenuItemChangeAbout = new ApplicationBarMenuItem(AppResources.About);
            appBarMenuItemChangeAbout.Click += new EventHandler(About);
            ApplicationBarMenuItem appBarMenuItemReview = new ApplicationBarMenuItem(AppResources.Review);
            appBarMenuItemReview.Click += new EventHandler(RateAndReview);
            ApplicationBarMenuItem appBarMenuStart = new ApplicationBarMenuItem(AppResources.Start);
            appBarMenuStart.Click += new EventHandler(mainPageMenuItem_Click);
            ApplicationBar.MenuItems.Add(appBarMenuItemChangeView);
            ApplicationBar.MenuItems.Add(appBarMenuItemChangeSettings);
            ApplicationBar.MenuItems.Add(appBarMenuItemReview);
            ApplicationBar.MenuItems.Add(appBarMenuStart);
            ApplicationBar.MenuItems.Add(appBarMenuItemChangeAbout);
        }

        private void RateAndReview(object sender, EventArgs e)
        {
            MainPage.LeaveFeedback();
        }

        private void mainPageMenuItem_Click(object sender, EventArgs e)
        {
            // Unsaved edits lead to an OK/Cancel prompt; Cancel keeps the user on this page.
            if (changesMade)
            {
                if (MessageBox.Show(AppResources.ConfirmLeavingPage, AppResources.Warning, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
                }
            }
            else
            {
                NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Runs only for ad-supported builds. It creates the control once, adds it to LayoutRoot
        /// only if it is not already there (so repeated calls from OpenPhoto and ExifPage_Loaded
        /// add no duplicates), and then starts the ad location watcher.
        /// </summary>
        private void AddAdControl()
        {
            if ((Application.Current as App).IsAdSupported())
            {
                if (adControl == null)
                {
                    adControl = new AdControl();
                    adControl.AdUnitId = "YOUR_AD_UNIT_ID";
                    adControl.ApplicationId = "YOUR_AD_APPLICATION_ID";
                    adControl.Height = 80;
                    adControl.HorizontalAlignment = HorizontalAlignment.Left;
                    adControl.VerticalAlignment = VerticalAlignment.Top;
                    adControl.Width = 480;
                }
                if (!LayoutRoot.Children.Contains(adControl))
                {
                    LayoutRoot.Children.Add(adControl);
                }
                CreateWatcher();
            }
        }



        /// <summary>
        /// Binds the page to the shared view model and shows an indeterminate "loading" indicator;
        /// ExifPage_Loaded or ClosePopup hides it later.
        /// </summary>
        public Exif()
        {
            InitializeComponent();
            BuildApplicationBar();
            DataContext = App.ViewModel;
            _progressIndicator = new ProgressIndicator()
            {
                IsVisible = true,
                IsIndeterminate = true,
                Text = AppResources.loading,
            };
            SystemTray.SetProgressIndicator(this, _progressIndicator);
            Loaded += new RoutedEventHandler(ExifPage_Loaded);
            _isNewPageInstance = true;
        }

        /// <summary>
        /// A single pin reused for every new location (GPS, tap, search, typed coordinates). A UI
        /// element can have only one parent, so callers run ClearMap before adding it to the map
        /// again.
        /// </summary>
        private Pushpin _newLocationPin = new Pushpin();

        /// <summary>
        /// Builds a key that identifies a library picture as "name-filetime(album)". For example,
        /// name "a.jpg" in album "Saved" gives "a.jpg-&lt;UTC file time&gt;(Saved)";
        /// ExifPage_Loaded compares this key to the imagename query value.
        /// </summary>
        public static string GetPictureTag(Picture picture)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}-{1}({2})", picture.Name, picture.Date.ToFileTimeUtc(),picture.Album.Name);
        }

        /// <summary>
        /// Converts degrees, minutes and seconds to decimal degrees. For example, {48, 51, 30}
        /// gives 48 + (51*60 + 30)/3600 = 48 + 3090/3600 ≈ 48.8583, and flip turns it into
        /// -48.8583. The array must have at least three entries.
        /// </summary>
        public static double GetDecimal(double[] coordinates, bool flip)
        {
            var result = ((coordinates[0] + ((coordinates[1] * 60) + coordinates[2]) / 3600));
            if (flip)
                result *= -1;
            return result;
        }


        /// <summary>
        /// Shown for pictures without readable EXIF; hides the pivot and leaves only the Choose
        /// button enabled, since _jpeg.IsValid is false.
        /// </summary>
        private void SetNoInfoPage()
        {
            Pivot.Visibility = System.Windows.Visibility.Collapsed;
            NoInfo.Visibility = System.Windows.Visibility.Visible;
            RestoreButtons();
        }

        private void SetExifPage()
        {
            // Goes back to the first pivot item, so RestoreButtons sees a non-map pivot and
            // enables only Choose and Save.
            Pivot.SelectedIndex = 0;

            Pivot.Visibility = System.Windows.Visibility.Visible;
            NoInfo.Visibility = System.Windows.Visibility.Collapsed;
            RestoreButtons();
        }

        /// <summary>
        /// Settings are reloaded from storage only for a fresh instance; on later visits the
        /// in-memory copy saved by OnNavigatedFrom is used. The map mode is reapplied each time,
        /// because the settings page may have changed it.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (_isNewPageInstance)
            {
                ApplicationSettings.Instance.ReadFromMemoryOrDisk();
            }
            setMode((MapMode)ApplicationSettings.Instance.Settings.View);
            _isNewPageInstance = false;
        }

        private object locationSearchLockObject = new object();
        private object locationLocalSearchLockObject = new object();

        /// <summary>
        /// Gets a one-off GPS fix and places the new-location pin there. The button's enabled state
        /// is checked before and inside the lock, and the button is disabled while a search runs,
        /// so a second tap during a search does nothing.
        /// </summary>
        private void GetCurrentLocation(object sender, RoutedEventArgs e)
        {
            if (GetCurrentLocationButton.IsEnabled)
            {
                lock (locationLocalSearchLockObject)
                {
                    if (GetCurrentLocationButton.IsEnabled)
                    {
                        // If GPS is not yet allowed, the user is asked first; the message text
                        // differs between ad-supported and other builds. Accepting stores the
                        // permission and also starts the ad watcher.
                        if (!ApplicationSettings.Instance.Settings.AllowGps)
                        {
                            if (MessageBox.Show((Application.Current as App).IsAdSupported() ? string.Format(System.Globalization.CultureInfo.CurrentCulture,AppResources.AllowLocation,App.VersionString) + "\r\n" + AppResources.AllowLocationAdSupported : string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.AllowLocation, App.VersionString) + "\r\n" + AppResources.AllowLocationNotAdSupported, AppResources.Location, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                            {
                                ApplicationSettings.Instance.Settings.AllowGps = true;
                                CreateWatcher();
                            }
                        }
                        if (ApplicationSettings.Instance.Settings.AllowGps)
                        {
                            SearchStatus.Text = AppResources.SearchingForYourCurrentLocation;
                            GetCurrentLocationButton.IsEnabled = false;
                            // Any previous request's watcher is stopped and disposed before a new
                            // one replaces it, so at most one such watcher exists.
                            if (localWatcher != null)
                            {
                                localWatcher.Stop();
                                localWatcher.Dispose();
                                localWatcher = null;
                            }
                            localWatcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
                            localWatcher.MovementThreshold = 20;

                            // Status events can arrive off the UI thread, so each case marshals
                            // its UI work through the dispatcher. Disabled and NoData re-enable
                            // the button so the user can try again.
                            localWatcher.StatusChanged += new EventHandler<GeoPositionStatusChangedEventArgs>(delegate(object watcherObject, GeoPositionStatusChangedEventArgs status)
                            {
                                if (watcherObject != null)
                                {
                                    // This local shadows the watcher field; it refers to the
                                    // watcher that raised the event, which is localWatcher.
                                    GeoCoordinateWatcher watcher = (watcherObject as GeoCoordinateWatcher);
                                    switch (status.Status)
                                    {
                                        case GeoPositionStatus.Disabled:
                                            Deployment.Current.Dispatcher.BeginInvoke(delegate()
                                            {
                                                MessageBox.Show(AppResources.GPSServiceDisabled, AppResources.Error, MessageBoxButton.OK);
                                                SearchStatus.Text = AppResources.GPSDisabled;
                                                GetCurrentLocationButton.IsEnabled = true;
                                            });
                                            break;

                                        case GeoPositionStatus.Initializing:
                                            Deployment.Current.Dispatcher.BeginInvoke(delegate()
                                            {
                                                SearchStatus.Text = AppResources.GPSInit;
                                            });
                                            break;

                                        case GeoPositionStatus.NoData:
                                            Deployment.Current.Dispatcher.BeginInvoke(delegate()
                                            {
                                                SearchStatus.Text = AppResources.PoorSignal;
                                                GetCurrentLocationButton.IsEnabled = true;
                                            });
                                            break;

                                        case GeoPositionStatus.Ready:
                                            Deployment.Current.Dispatcher.BeginInvoke(delegate()
                                            {
                                                // Altitude is passed as 0 here; MovePin's reverse
                                                // geocode reply can later replace it with the
                                                // service's altitude.
                                                ClearMap();
                                                _newLocationPin.Content = AppResources.CurrentLocation;
                                                _newLocationPin.Location = watcher.Position.Location;
                                                UpdateLocation(_newLocationPin.Location.Latitude, _newLocationPin.Location.Longitude, 0);
                                                MovePin(true);
                                                SearchStatus.Text = AppResources.TapToSetNewLocation;
                                                GetCurrentLocationButton.IsEnabled = true;
                                                // A one-off search: the position is taken, so the GPS stops.
                                                watcher.Stop();
                                            });
                                            break;

                                        default:
                                            break;
                                    }
                                }
                            });
                            // The true argument suppresses the platform's own permission prompt,
                            // since permission was handled above through the AllowGps setting.
                            localWatcher.Start(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the ad location watcher only when ads are supported and GPS is allowed. The null
        /// check is repeated inside the lock so concurrent callers create no more than one watcher.
        /// </summary>
        private void CreateWatcher()
        {
            if (watcher == null)
            {
                lock (locationSearchLockObject)
                {
                    if (watcher == null)
                    {
                        if ((Application.Current as App).IsAdSupported())
                        {
                            if (ApplicationSettings.Instance.Settings.AllowGps)
                            {
                                if (watcher == null)
                                {
                                    watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
                                    watcher.MovementThreshold = 20;
                                    watcher.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(Watcher_PositionChanged);
                                    watcher.Start();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Position events may come off the UI thread, so the ad control update runs on the
        /// dispatcher.
        /// </summary>
        private void Watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                ChangePosition(e);
            });
        }

        /// <summary>
        /// Requires adControl to be non-null; ChangePosition checks this before calling.
        /// </summary>
        private void SetLocationForAds(GeoCoordinate location)
        {
            adControl.Latitude = location.Latitude;
            adControl.Longitude = location.Longitude;
        }

        /// <summary>
        /// AllowGps is checked again for each position, so turning the setting off stops ad
        /// location updates even while the watcher keeps running.
        /// </summary>
        private void ChangePosition(GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            if (ApplicationSettings.Instance.Settings.AllowGps)
            {
                if (adControl != null)
                {
                    SetLocationForAds(e.Position.Location);
                }
            }
        }
    
 
        /// <summary>
        /// The popup is closed and the progress indicator hidden on any navigation away. For
        /// forward navigation the settings are kept in memory, so OnNavigatedTo on return sees the
        /// same values.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            ClosePopup();
            if (e.NavigationMode != NavigationMode.Back)
            {
                ApplicationSettings.Instance.SaveInMemory();
            }
            else
            {
                // Going back leaves this page for good, so its GPS watchers stop with it.
                if (localWatcher != null)
                {
                    localWatcher.Stop();
                    localWatcher.Dispose();
                    localWatcher = null;
                }
                if (watcher != null)
                {
                    watcher.Stop();
                    watcher.Dispose();
                    watcher = null;
                }
            }
        }

        private object loadedLock = new object();
        /// <summary>
        /// Opens a picture from a raw stream with the NA album name and DateTime.MinValue as its
        /// date, then runs the full load. Any open popup is closed first.
        /// </summary>
        public void OpenPhoto(System.IO.Stream stream, string fileName)
        {
            ClosePopup();
            AddAdControl();
            _jpeg = new JpegRuntimeInfo(stream, fileName, NA, System.DateTime.MinValue);
            LoadExifData();
        }

        /// <summary>
        /// Opens the picture chooser, with only the Choose button enabled while it is shown.
        /// Calling it while the chooser is already open does nothing.
        /// </summary>
        public void OpenSelectPictureForOpen()
        {
            if (this.SelectPicture != null)
            {
                if (!((SelectPicture)this.SelectPicture.Child).IsOpen)
                {
                    if (ApplicationBar != null)
                    {
                        if (ApplicationBar.Buttons != null)
                        {
                            for (int i = 0; i < ApplicationBar.Buttons.Count; i++)
                            {
                                if (i == 1)
                                {
                                    ((ApplicationBarIconButton)ApplicationBar.Buttons[i]).IsEnabled = true;
                                }
                                else
                                {
                                    ((ApplicationBarIconButton)ApplicationBar.Buttons[i]).IsEnabled = false;
                                }
                            }
                        }
                    }
                    ((SelectPicture)this.SelectPicture.Child).OpenForOpen();
                }
            }
        }

        /// <summary>
        /// When the chooser popup is open, Back closes it and cancels the page navigation instead
        /// of leaving the page.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            if ((selectPicture != null) && (((SelectPicture)selectPicture.Child).IsOpen))
            {
                ClosePopup();
                e.Cancel = true;
            }
            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Runs once per page instance; the flag is checked before and inside the lock so a
        /// repeated Loaded event does nothing. The query keys are tried in order imagename,
        /// imagetoken, choosepicture, and only the first one present with a non-blank value is
        /// used.
        /// </summary>
        void ExifPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                lock (loadedLock)
                {
                    if (!loaded)
                    {
                        if (_jpeg == null)
                        {
                            string fileTagString;
                            if (NavigationContext.QueryString.TryGetValue("imagename", out fileTagString) && !string.IsNullOrWhiteSpace(fileTagString))
                            {
                                using (MediaLibrary library = new MediaLibrary())
                                {
                                    PictureCollection collection = library.Pictures;
                                    // Linear scan of the whole library for the picture whose
                                    // GetPictureTag key matches. With no match nothing is loaded
                                    // and the page keeps its initial state.
                                    foreach (Picture item in collection)
                                    {
                                        if (GetPictureTag(item) == fileTagString)
                                        {
                                            AddAdControl();
                                            _jpeg = new JpegRuntimeInfo(item.GetImage(), item.Name, item.Album.Name, item.Date);
                                            LoadExifData();
                                            break;
                                        }
                                    }
                                }
                            }
                            else if (NavigationContext.QueryString.TryGetValue("imagetoken", out fileTagString) && !string.IsNullOrWhiteSpace(fileTagString))
                            {
                                using (MediaLibrary library = new MediaLibrary())
                                {
                                    AddAdControl();
                                    Picture picture = library.GetPictureFromToken(fileTagString);
                                    _jpeg = new JpegRuntimeInfo(picture.GetImage(), picture.Name, picture.Album.Name, picture.Date);
                                    LoadExifData();
                                }
                            }
                            else if (NavigationContext.QueryString.TryGetValue("choosepicture", out fileTagString) && !string.IsNullOrWhiteSpace(fileTagString))
                            {
                                ChoosePicture(null, null);
                            }
                        }
                        else
                        {
                            // Here _jpeg was set before the page loaded, so only the camera view
                            // and the coordinate formatting are refreshed instead of reloading
                            // everything.
                            AddAdControl();
                            DisplayCamera();
                            // A picture without valid EXIF has no pending edits to reformat.
                            if (_jpeg.IsValid)
                            {
                                UpdateRuntimeData();
                            }
                        }
                        // The indicator is hidden whichever branch ran, including when no picture
                        // was found.
                        StopProgress();
                        loaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the Latitude and Longitude entries in the view model using the current
        /// Settings.Format, so a format change made elsewhere shows on return. Only entries whose
        /// Key matches are touched, and null coordinates leave their entries as they are.
        /// </summary>
        private void UpdateRuntimeData()
        {
            if (_jpegNew.Latitude.HasValue)
            {
                GPSCalculator.Latitude lat_value = new GPSCalculator.Latitude(_jpegNew.Latitude.Value, (GPSCalculator.GPSLocation.EntryType)ApplicationSettings.Instance.Settings.Format);
                for (int i = 0; i < App.ViewModel.Location.Count; i++)
                {
                    if (App.ViewModel.Location[i].Key == MainViewModel.LatitudeKey)
                    {
                        App.ViewModel.Location[i].Value = lat_value.ToString();
                    }
                }
            }
            if (_jpegNew.Longitude.HasValue)
            {
                GPSCalculator.Longitude lon_value = new GPSCalculator.Longitude(_jpegNew.Longitude.Value, (GPSCalculator.GPSLocation.EntryType)ApplicationSettings.Instance.Settings.Format);
                for (int i = 0; i < App.ViewModel.Location.Count; i++)
                {
                    if (App.ViewModel.Location[i].Key == MainViewModel.LongitudeKey)
                    {
                        App.ViewModel.Location[i].Value = lon_value.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Removes every map child whose exact type is Pushpin, both the photo pin and
        /// _newLocationPin. The items are collected first because removing from Children while
        /// enumerating it would throw; subclasses of Pushpin are not removed.
        /// </summary>
        private void ClearMap()
        {
            if (exifMap.Children != null)
            {
                List<UIElement> removeList = new List<UIElement>(1);
                foreach (UIElement item in exifMap.Children)
                {
                    if (item.GetType() == typeof(Pushpin))
                    {
                        removeList.Add(item);
                    }
                }
                foreach (UIElement item in removeList)
                {
                    exifMap.Children.Remove(item);
                }
            }
        }

        /// <summary>
        /// Full refresh for a newly opened _jpeg: the title, the photo and its six thumbnails, the
        /// map pin, the camera search, the view model lists, and a reset of _jpegNew to the
        /// picture's current EXIF. Any pending edits are therefore discarded.
        /// </summary>
        private void LoadExifData()
        {
            ClearMap();
            Pivot.Title = string.Format(System.Globalization.CultureInfo.InvariantCulture, AppResources.EXIF + " '{0}'", _jpeg.Name);
            Pivot.SelectedIndex = 0;

            Photo.Source = _jpeg.Bitmap;
            Thumbnail01.Source = _jpeg.Bitmap;
            Thumbnail02.Source = _jpeg.Bitmap;
            Thumbnail03.Source = _jpeg.Bitmap;
            Thumbnail04.Source = _jpeg.Bitmap;
            Thumbnail05.Source = _jpeg.Bitmap;
            Thumbnail06.Source = _jpeg.Bitmap;
            CurrentImage = _jpeg.Bitmap;

            // Pictures without valid EXIF skip the map and the lists and show the "no info" page
            // instead.
            if (_jpeg.IsValid)
            {
                bool validLocation = _jpeg.Exif.ExifLatitude.HasValue && _jpeg.Exif.ExifLongitude.HasValue;
                // A pin is drawn when the EXIF has both coordinates, or, if DisplayUnknown is set,
                // at App.KremlinLatitude/App.KremlinLongitude. When neither holds, the map is left
                // empty.
                if (validLocation || ApplicationSettings.Instance.Settings.DisplayUnknown)
                {
                    double latitude = App.KremlinLatitude;
                    double longitude = App.KremlinLongitude;
                    if (validLocation)
                    {
                        latitude = _jpeg.Exif.ExifLatitude.Value;
                        longitude = _jpeg.Exif.ExifLongitude.Value;
                    }
                        var location = new GeoCoordinate(latitude, longitude);
                        var pushpin = new Pushpin();
                        pushpin.Location = location;
                        pushpin.Content = _jpeg.Name;
                        exifMap.Children.Add(pushpin);
                        exifMap.SetView(location, 15);
                }
                
                DisplayCamera();

                App.ViewModel.LoadData(_jpeg);
                // The ScrollForMore hint appears only when a list has more rows than its fixed
                // threshold: 15 for Graphics, 14 for Description, 6 for Camera and 15 for Full.
                if (App.ViewModel.Graphics.Count > 15)
                {
                    More03.Text = AppResources.ScrollForMore;
                }
                else
                {
                    More03.Text = string.Empty;
                }
                if (App.ViewModel.Description.Count > 14)
                {
                    More04.Text = AppResources.ScrollForMore;
                }
                else
                {
                    More04.Text = string.Empty;
                }
                if (App.ViewModel.Camera.Count > 6)
                {
                    More05.Text = AppResources.ScrollForMore;
                }
                else
                {
                    More05.Text = string.Empty;
                }
                if (App.ViewModel.Full.Count > 15)
                {
                    More06.Text = AppResources.ScrollForMore;
                }
                else
                {
                    More06.Text = string.Empty;
                }
                // This must run after LoadData, because it replaces _jpegNew with a fresh copy of
                // the EXIF just shown.
                UpdateFromExif();
                SearchInput.IsEnabled = true;

                SetExifPage();
            }
            else
            {
                SetNoInfoPage();
                DisplayCamera();

                App.ViewModel.Clear(_jpeg);
                SearchInput.IsEnabled = false;
                // An unreadable picture cannot be edited, so no pending changes remain.
                changesMade = false;
            }
        }

        /// <summary>
        /// Formats the RGB channels as six uppercase hex digits and drops alpha. For example,
        /// R=255, G=128, B=0 gives 255&gt;&gt;4=15→'F', 255&amp;0xF=15→'F', 128&gt;&gt;4=8→'8',
        /// 128&amp;0xF=0→'0', 0→"00", so the result is "FF8000".
        /// </summary>
        public static String ColorToHexString(Color color)
        {
            byte[] bytes = new byte[3];
            bytes[0] = color.R;
            bytes[1] = color.G;
            bytes[2] = color.B;
            char[] chars = new char[bytes.Length * 2];

            for (int i = 0; i < bytes.Length; i++)
            {
                int b = bytes[i];
                chars[i * 2] = hexDigits[b >> 4];
                chars[i * 2 + 1] = hexDigits[b & 0xF];
            }
            return new String(chars);
        }

        /// <summary>
        /// With a camera make or model present, the browser loads a web search for "make model".
        /// For example, make "X " and a null model give the trimmed, escaped query "X". Otherwise
        /// the browser shows a local HTML message in the theme's background and foreground colors.
        /// </summary>
        private void DisplayCamera()
        {
            if (_jpeg.IsValid)
            {
                if (_jpeg.Exif.ExifMake != null || _jpeg.Exif.ExifModel != null)
                {
                    cameraBrowser.Navigate(new Uri(string.Format(System.Globalization.CultureInfo.InvariantCulture, "http://www.bing.com/search?q={0}", Uri.EscapeDataString(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", (_jpeg.Exif.ExifMake ?? string.Empty).Trim(), (_jpeg.Exif.ExifModel ?? string.Empty).Trim()).Trim()))));
                    return;
                }
            }
            Color background = (Color)Application.Current.Resources["PhoneBackgroundColor"];
            Color foreground = (Color)Application.Current.Resources["PhoneForegroundColor"];
            cameraBrowser.NavigateToString(string.Format(System.Globalization.CultureInfo.CurrentCulture, "<html><head><meta http-equiv='Content-Type' content='text/html; charset=utf-8' /></head><body bgcolor='#{0}' text='#{1}'><b>{2}</b></body></html>", ColorToHexString(background), ColorToHexString(foreground), AppResources.SorryNoCameraInfo));
        }

        /// <summary>
        /// True only when both hemisphere refs are known and neither coordinate triple is all
        /// zeros. For example, a latitude of {0, 0, 0} counts as missing even though it is a real
        /// position.
        /// </summary>
        public static bool IsValidLocation(ExifLib.JpegInfo info)
        {
            return ((info.GpsLatitudeRef != ExifLib.ExifGpsLatitudeRef.Unknown) && (info.GpsLongitudeRef != ExifLib.ExifGpsLongitudeRef.Unknown) && ((info.GpsLatitude[0] != 0 || info.GpsLatitude[1] != 0 || info.GpsLatitude[2] != 0) && ((info.GpsLongitude[0] != 0 || info.GpsLongitude[1] != 0 || info.GpsLongitude[2] != 0))));
        }

        /// <summary>
        /// Applies the map mode and relabels menu item 0 to match. Any value other than Road or
        /// Aerial falls back to Road.
        /// </summary>
        private void setMode(MapMode mode)
        {
            ApplicationBarMenuItem item = (ApplicationBarMenuItem)ApplicationBar.MenuItems[0];
            switch (mode)
            {
                case MapMode.Road:
                    exifMap.Mode = new RoadMode();
                    item.Text = AppResources.ViewModeRoad;
                    break;
                case MapMode.Aerial:
                    exifMap.Mode = new AerialMode();
                    item.Text = AppResources.ViewModeAerial;
                    break;
                default:
                    exifMap.Mode = new RoadMode();
                    item.Text = AppResources.ViewModeRoad;
                    break;
            }
        }

        private void ChoosePicture(object sender, EventArgs e)
        {
            OpenSelectPictureForOpen();
        }

        private void ChangeView(object sender, EventArgs e)
        {
            // Adding 1 and taking the remainder by 2 flips the stored value between 0 and 1 before
            // it is applied.
            ApplicationSettings.Instance.Settings.View = (ApplicationSettings.Instance.Settings.View + 1) % 2;
            setMode((MapMode)ApplicationSettings.Instance.Settings.View);
        }

        private void About(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/About.xaml", UriKind.Relative));
        }

        private void Settings(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Settings.xaml", UriKind.Relative));
        }

        private void OpenFullScreen(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/FullScreen.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Zooming changes the map only when the map pivot item (index 1) is selected; the buttons
        /// are enabled only there as well.
        /// </summary>
        private void ZoomOut(object sender, EventArgs e)
        {
            if (Pivot.SelectedIndex == 1)
            {
                exifMap.ZoomLevel--;
            }
        }

        private void ZoomIn(object sender, EventArgs e)
        {
            if (Pivot.SelectedIndex == 1)
            {
                exifMap.ZoomLevel++;
            }
        }

        /// <summary>
        /// Zoom buttons (indexes 0 and 3) are enabled only on the map pivot item; Choose and Save
        /// are left unchanged.
        /// </summary>
        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (Pivot.SelectedIndex == 1)
            {
                ApplicationBarIconButton appBarZoomOutButton = (ApplicationBarIconButton)ApplicationBar.Buttons[0];
                appBarZoomOutButton.IsEnabled = true;
                ApplicationBarIconButton appBarZoomInButton = (ApplicationBarIconButton)ApplicationBar.Buttons[3];
                appBarZoomInButton.IsEnabled = true;
            }
            else
            {
                ApplicationBarIconButton appBarZoomOutButton = (ApplicationBarIconButton)ApplicationBar.Buttons[0];
                appBarZoomOutButton.IsEnabled = false;
                ApplicationBarIconButton appBarZoomInButton = (ApplicationBarIconButton)ApplicationBar.Buttons[3];
                appBarZoomInButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns false when every tag in _jpegNew equals _jpeg.Exif and the new name is blank or
        /// differs only in letter case. Otherwise it copies the eight tags into _jpeg.Exif and
        /// returns true. The name is not written into the EXIF; Save uses it only as the target
        /// file name.
        /// </summary>
        private bool UpdateToExif()
        {
            if (!((_jpeg.Exif.ExifLatitude == _jpegNew.Latitude)
                && (_jpeg.Exif.ExifLongitude == _jpegNew.Longitude)
                && (_jpeg.Exif.ExifAltitude == _jpegNew.Altitude)
                && (_jpeg.Exif.ExifArtist == _jpegNew.Artist)
                && (_jpeg.Exif.ExifSoftware == _jpegNew.Software)
                && (_jpeg.Exif.ExifCopyright == _jpegNew.Copyright)
                && (_jpeg.Exif.ExifDescription == _jpegNew.Description)
                && (_jpeg.Exif.ExifUserComment == _jpegNew.Comment)
                && ((string.IsNullOrWhiteSpace(_jpegNew.Name)) || (string.Compare(_jpegNew.Name, _jpeg.Name, StringComparison.OrdinalIgnoreCase) == 0))))
            {
                _jpeg.Exif.ExifLatitude = _jpegNew.Latitude;
                _jpeg.Exif.ExifLongitude = _jpegNew.Longitude;
                _jpeg.Exif.ExifAltitude = _jpegNew.Altitude;
                _jpeg.Exif.ExifArtist = _jpegNew.Artist;
                _jpeg.Exif.ExifSoftware = _jpegNew.Software;
                _jpeg.Exif.ExifCopyright = _jpegNew.Copyright;
                _jpeg.Exif.ExifDescription = _jpegNew.Description;
                _jpeg.Exif.ExifUserComment = _jpegNew.Comment;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Resets the pending edits to match the picture's current EXIF; _jpegNew.Name is left
        /// unset, which Save treats as keeping the original name.
        /// </summary>
        private void UpdateFromExif()
        {
            _jpegNew = new JpegUserInfo();
            _jpegNew.Latitude = _jpeg.Exif.ExifLatitude;
            _jpegNew.Longitude = _jpeg.Exif.ExifLongitude;
            _jpegNew.Altitude = _jpeg.Exif.ExifAltitude;
            _jpegNew.Artist = _jpeg.Exif.ExifArtist;
            _jpegNew.Software = _jpeg.Exif.ExifSoftware;
            _jpegNew.Copyright = _jpeg.Exif.ExifCopyright;
            _jpegNew.Description = _jpeg.Exif.ExifDescription;
            _jpegNew.Comment = _jpeg.Exif.ExifUserComment;
        }

        /// <summary>
        /// Does nothing while the chooser is open. Free and trial builds allow at most 7 saves: for
        /// example, with NumberOfSaves at 6 a warning is shown and the save may proceed, and at 7
        /// or more the save is refused. The count rises only in ConfirmSave.
        /// </summary>
        private void Save(object sender, EventArgs e)
        {
            if (_jpeg != null)
            {
                if (this.SelectPicture == null || !((SelectPicture)this.SelectPicture.Child).IsOpen)
                {
                    if (App.IsFree || (Application.Current as App).IsTrial)
                    {
                        int numberOfWrites = ApplicationSettings.Instance.Settings.NumberOfSaves;
                        int maxWrites = 7;
                        string typeString = App.IsFree ? AppResources.free : AppResources.trial;
                        if (numberOfWrites >= maxWrites)
                        {
                            MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.MaxSavesLimitReached, typeString, App.VersionString, maxWrites, numberOfWrites), AppResources.Sorry, MessageBoxButton.OK);
                            return;
                        }
                        else
                        {
                            if (MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.MaxSavesLimitWarning, typeString, App.VersionString, maxWrites, numberOfWrites), AppResources.Warning, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                            {
                                return;
                            }
                        }
                    }
                    // The edits are written into _jpeg.Exif before the save popup opens, so the
                    // file it writes includes them; only the Save button (index 2) stays enabled
                    // meanwhile.
                    if (_jpeg.IsValid)
                    {
                        UpdateToExif();
                        if (ApplicationBar != null)
                        {
                            if (ApplicationBar.Buttons != null)
                            {
                                for (int i = 0; i < ApplicationBar.Buttons.Count; i++)
                                {
                                    if (i == 2)
                                    {
                                        ((ApplicationBarIconButton)ApplicationBar.Buttons[i]).IsEnabled = true;
                                    }
                                    else
                                    {
                                        ((ApplicationBarIconButton)ApplicationBar.Buttons[i]).IsEnabled = false;
                                    }
                                }
                            }
                        }
                        // A blank name or one differing only in case saves under the original
                        // name; any other name is passed on as given.
                        if (string.IsNullOrWhiteSpace(_jpegNew.Name) || (string.Compare(_jpegNew.Name, _jpeg.Name, StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            ((SelectPicture)this.SelectPicture.Child).OpenForSave(_jpeg.Name, ApplicationSettings.Instance.Settings.SaveTo);
                        }
                        else
                        {
                            ((SelectPicture)this.SelectPicture.Child).OpenForSave(_jpegNew.Name, ApplicationSettings.Instance.Settings.SaveTo);
                        }
                    }
                    else
                    {
                        MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.ErrorExifFile, _jpeg.Name), AppResources.Error, MessageBoxButton.OK);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes _jpeg.File into an isolated-storage file, rewinds the stream so the library
        /// reads it from the start, and stores it in saved pictures or the camera roll. The
        /// temporary file is deleted after its stream is closed.
        /// </summary>
        public Picture SaveFile(string jpegName, bool savedPictures)
        {
            Picture picture;
            using (Stream outputStream = Storage.IsoStore.CreateFile(jpegName))
            {
                _jpeg.File.Save(outputStream);
                outputStream.Seek(0, SeekOrigin.Begin);

                using (MediaLibrary library = new MediaLibrary())
                {
                    if (savedPictures)
                    {
                        picture = library.SavePicture(jpegName, outputStream);
                    }
                    else
                    {
                        picture = library.SavePictureToCameraRoll(jpegName, outputStream);
                    }
                }
            }
            Storage.IsoStore.DeleteFile(jpegName);
            return picture;
        }

        /// <summary>
        /// Any old tmp.jpg is deleted with errors ignored, then a new one is written and rewound.
        /// The stream is returned still open and positioned at its start, and the caller must
        /// dispose it.
        /// </summary>
        public Stream SaveToTempFile()
        {
            try
            {
                if (Storage.IsoStore.FileExists("tmp.jpg"))
                {
                    Storage.IsoStore.DeleteFile("tmp.jpg");
                }
            }
            catch (Exception)
            {
            }
            Stream outputStream = Storage.IsoStore.CreateFile("tmp.jpg");
            _jpeg.File.Save(outputStream);
            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;
        }

        /// <summary>
        /// Counts a completed save toward the free/trial limit and clears the unsaved-changes flag.
        /// </summary>
        public void ConfirmSave()
        {
            ApplicationSettings.Instance.Settings.NumberOfSaves++;
            changesMade = false;
        }

        public void NavigateToNewPicture(Picture pic)
        {
            ConfirmSave();
            MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.ImageSaved, pic.Name, pic.Album.Name), AppResources.Information, MessageBoxButton.OK);
            // Reopens this page on the saved picture through its imagename key. The extra dateTime
            // value makes each URI differ, and ExifPage_Loaded ignores it.
            NavigationService.Navigate(new Uri(string.Format(System.Globalization.CultureInfo.InvariantCulture, "/Exif.xaml?imagename={0}&dateTime={1}", System.Net.HttpUtility.UrlEncode(GetPictureTag(pic)),DateTime.UtcNow.ToFileTimeUtc()), UriKind.Relative));
        }

        /// <summary>
        /// Shows the coordinates in the view model in the configured format, then stores each value
        /// in _jpegNew when it differs from the original EXIF or the original is missing. Latitude
        /// and longitude are narrowed to float here.
        /// </summary>
        private void UpdateLocation(double latitude, double longitude, float altitude)
        {
            if (_jpeg.IsValid)
            {
                GPSCalculator.GPSLocation location = new GPSCalculator.GPSLocation(latitude, (GPSCalculator.GPSLocation.EntryType)ApplicationSettings.Instance.Settings.Format, longitude, (GPSCalculator.GPSLocation.EntryType)ApplicationSettings.Instance.Settings.Format);

                App.ViewModel.UpdateLocation(location, altitude);
                bool changed = false;
                if (_jpeg.Exif.ExifLatitude != latitude || !_jpeg.Exif.ExifLatitude.HasValue)
                {
                    _jpegNew.Latitude = (float)latitude;
                    changed = true;
                }
                if (_jpeg.Exif.ExifLongitude != longitude || !_jpeg.Exif.ExifLongitude.HasValue)
                {
                    _jpegNew.Longitude = (float)longitude;
                    changed = true;
                }
                if (_jpeg.Exif.ExifAltitude != altitude || !_jpeg.Exif.ExifAltitude.HasValue)
                {
                    _jpegNew.Altitude = altitude;
                    changed = true;
                }
                if (changed)
                {
                    changesMade = true;
                }
            }
        }

        /// <summary>
        /// Converts the tap's screen point to a map coordinate and moves the new-location pin there
        /// without recentering; altitude starts at 0 until the reverse geocode reply arrives.
        /// </summary>
        private void exifMap_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (_jpeg != null)
            {
                if (_jpeg.IsValid)
                {
                    ClearMap();
                    Point point = e.GetPosition(exifMap);

                    _newLocationPin.Location = exifMap.ViewportPointToLocation(point);

                    UpdateLocation(_newLocationPin.Location.Latitude, _newLocationPin.Location.Longitude, 0);
                    MovePin(false);
                }
            }
        }

        /// <summary>
        /// Adds _newLocationPin in red, optionally centers the map on it at zoom 15, and starts an
        /// async reverse geocode whose reply relabels the pin. The caller must have removed the pin
        /// from the map already.
        /// </summary>
        private void MovePin(bool center)
        {
            _newLocationPin.Content = AppResources.NewLocation;
            _newLocationPin.Background = new SolidColorBrush(Colors.Red);
            exifMap.Children.Add(_newLocationPin);
            if (center)
            {
                exifMap.SetView(_newLocationPin.Location, 15);
            }

            // Make a reverse geocode request.
            ReverseGeocodeRequest request = new ReverseGeocodeRequest();
            request.Location = _newLocationPin.Location;
            request.Credentials = new Microsoft.Phone.Controls.Maps.Credentials()
            {
                ApplicationId = "YOUR_BING_MAPS_KEY"
            };

            // A new client is created for each request, so replies to earlier requests can still
            // arrive and update the same pin.
            GeocodeServiceClient serviceClient = new GeocodeServiceClient(new BasicHttpBinding(BasicHttpSecurityMode.Transport), new EndpointAddress("https://dev.virtualearth.net/webservices/v1/geocodeservice/geocodeservice.svc"));
            serviceClient.ReverseGeocodeCompleted += new EventHandler<ReverseGeocodeCompletedEventArgs>(service_ReverseGeocodeCompleted);
            serviceClient.ReverseGeocodeAsync(request);
        }

        /// <summary>
        /// Reading e.Result on a failed call throws, and the catch reports that failure to the
        /// user. A match relabels the pin and records the service's altitude; no match labels it
        /// with the coordinates in the configured format.
        /// </summary>
        private void service_ReverseGeocodeCompleted(object sender, ReverseGeocodeCompletedEventArgs e)
        {
            try
            {
                if (e.Result.Results.Count > 0)
                {
                    _newLocationPin.Content = AppResources.NewLocatioNear + " " + e.Result.Results[0].Address.FormattedAddress;
                    UpdateLocation(_newLocationPin.Location.Latitude, _newLocationPin.Location.Longitude, (float)e.Result.Results[0].Locations[0].Altitude);
                }
                else
                {
                    GPSCalculator.GPSLocation location = new GPSCalculator.GPSLocation(_newLocationPin.Location.Latitude, (GPSCalculator.GPSLocation.EntryType)ApplicationSettings.Instance.Settings.Format, _newLocationPin.Location.Longitude, (GPSCalculator.GPSLocation.EntryType)ApplicationSettings.Instance.Settings.Format);
                    _newLocationPin.Content = string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.NewLocationAt, location.Latitude.ToString() + ", " + location.Longitude.ToString());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.ReverseGeocodeFailed, ex.Message), AppResources.Error, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Starts an async forward geocode of the search text. It does nothing for a missing or
        /// invalid picture or for blank text.
        /// </summary>
        private void Search(object sender, RoutedEventArgs e)
        {
            if (_jpeg != null)
            {
                if (_jpeg.IsValid)
                {
                    if (!string.IsNullOrWhiteSpace(SearchInput.Text))
                    {
                        SearchStatus.Text = AppResources.Searching;
                        GeocodeRequest request = new GeocodeRequest();
                        request.Query = SearchInput.Text;
                        request.Credentials = new Microsoft.Phone.Controls.Maps.Credentials()
                        {
                            ApplicationId = "YOUR_BING_MAPS_KEY"
                        };

                        GeocodeServiceClient serviceClient = new GeocodeServiceClient(new BasicHttpBinding(BasicHttpSecurityMode.Transport), new EndpointAddress("https://dev.virtualearth.net/webservices/v1/geocodeservice/geocodeservice.svc"));
                        serviceClient.GeocodeCompleted += new EventHandler<GeocodeCompletedEventArgs>(service_SearchCompleted);
                        serviceClient.GeocodeAsync(request);
                    }
                }
            }
        }

        /// <summary>
        /// Uses only the first result's first location: it replaces the pin, centers the map at
        /// zoom 15 and records that location's altitude. No result or an error leaves the map
        /// unchanged and tells the user to tap instead.
        /// </summary>
        private void service_SearchCompleted(object sender, GeocodeCompletedEventArgs e)
        {
            try
            {
                if (e.Result != null && e.Result.Results.Count > 0)
                {
                    ClearMap();
                    _newLocationPin.Location = e.Result.Results[0].Locations[0];
                    _newLocationPin.Content = AppResources.NewLocatioNear + " " + e.Result.Results[0].Address.FormattedAddress;
                    _newLocationPin.Background = new SolidColorBrush(Colors.Red);
                    exifMap.Children.Add(_newLocationPin);
                    exifMap.SetView(_newLocationPin.Location, 15);
                    UpdateLocation(_newLocationPin.Location.Latitude, _newLocationPin.Location.Longitude, (float)_newLocationPin.Location.Altitude);
                    SearchStatus.Text = AppResources.TapToSetNewLocation;
                }
                else
                {
                    SearchStatus.Text = AppResources.NotFound + " " + AppResources.TapToSetNewLocation;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.GeoSearchFailed, ex.Message), AppResources.Error, MessageBoxButton.OK);
                SearchStatus.Text = AppResources.NotFound + " " + AppResources.TapToSetNewLocation;
            }
        }

        /// <summary>
        /// Stores one text box's value into _jpegNew, chosen by the box's Tag. While text is still
        /// changing (onTextChangedLocation true), latitude and longitude are skipped and committed
        /// only by ReadNewValue, but the other tags are processed on each change. changesMade is
        /// set when the value differs from the original EXIF, never cleared here, and any exception
        /// is shown in a message box.
        /// </summary>
        private void UpdateExif(object sender, bool onTextChangedLocation)
        {
            try
            {
                if (_jpeg.IsValid)
                {
                    bool changed = false;

                    TextBox textbox = sender as TextBox;
                    String Tag = textbox.Tag as String;
                    if (String.Equals(Tag, MainViewModel.FileNameKey))
                    {
                        if (textbox.Text != _jpeg.Name)
                        {
                            _jpegNew.Name = textbox.Text;
                            changed = true;
                        }
                    }
                    else if (String.Equals(Tag, MainViewModel.LatitudeKey))
                    {
                        if (!onTextChangedLocation)
                        {
                            // GPSCalculator parses the typed text; when it is invalid, blank text
                            // clears the value and any other text shows an error.
                            GPSCalculator.Latitude lat_value = new GPSCalculator.Latitude(textbox.Text);
                            if (lat_value.isValid)
                            {
                                if (_jpegNew.Latitude != (float)lat_value.Degrees || !_jpegNew.Latitude.HasValue)
                                {
                                    _jpegNew.Latitude = (float)lat_value.Degrees;
                                    // The pin moves only when both coordinates are known. MovePin
                                    // centers the map and also triggers a reverse geocode.
                                    if (_jpegNew.Longitude.HasValue)
                                    {
                                        ClearMap();
                                        _newLocationPin.Location = new GeoCoordinate(lat_value.Degrees, _jpegNew.Longitude.Value);
                                        MovePin(true);
                                    }
                                    if (_jpeg.Exif.ExifLatitude != (float)lat_value.Degrees || !_jpeg.Exif.ExifLatitude.HasValue)
                                    {
                                        changed = true;
                                    }
                                }
                            }
                            else if (string.IsNullOrWhiteSpace(textbox.Text))
                            {
                                // Blank text removes the latitude and the pin, and counts as a
                                // change only if the original picture had a latitude.
                                if (_jpegNew.Latitude.HasValue)
                                {
                                    _jpegNew.Latitude = null;
                                    ClearMap();
                                    if (_jpeg.Exif.ExifLatitude.HasValue)
                                    {
                                        changed = true;
                                    }
                                }
                            }
                            else
                            {
                                MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.NotValidLatitude, textbox.Text), AppResources.Error, MessageBoxButton.OK);
                            }
                        }
                    }
                    else if (String.Equals(Tag, MainViewModel.LongitudeKey))
                    {
                        if (!onTextChangedLocation)
                        {
                            GPSCalculator.Longitude lon_value = new GPSCalculator.Longitude(textbox.Text);
                            if (lon_value.isValid)
                            {
                                if (_jpegNew.Longitude != (float)lon_value.Degrees || !_jpegNew.Longitude.HasValue)
                                {
                                    _jpegNew.Longitude = (float)lon_value.Degrees;
                                    if (_jpegNew.Latitude.HasValue)
                                    {
                                        ClearMap();
                                        _newLocationPin.Location = new GeoCoordinate(_jpegNew.Latitude.Value, lon_value.Degrees);
                                        MovePin(true);
                                    }
                                    if (_jpeg.Exif.ExifLongitude != (float)lon_value.Degrees || !_jpeg.Exif.ExifLongitude.HasValue)
                                    {
                                        changed = true;
                                    }
                                }
                            }
                            else if (string.IsNullOrWhiteSpace(textbox.Text))
                            {
                                if (_jpegNew.Longitude.HasValue)
                                {
                                    _jpegNew.Longitude = null;
                                    ClearMap();
                                    if (_jpeg.Exif.ExifLongitude.HasValue)
                                    {
                                        changed = true;
                                    }
                                }
                            }
                            else
                            {
                                MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.NotValidLongitude, textbox.Text), AppResources.Error, MessageBoxButton.OK);
                            }
                        }
                    }
                    else if (String.Equals(Tag, MainViewModel.AltitudeKey))
                    {
                        float result = 0;
                        // Parsed with the current culture. Blank text removes the altitude only
                        // when the original had one; other unparsable text shows an error.
                        if (float.TryParse(textbox.Text, out result))
                        {
                            if (_jpeg.Exif.ExifAltitude != result || !_jpeg.Exif.ExifAltitude.HasValue)
                            {

                                _jpegNew.Altitude = result;
                                changed = true;
                            }
                        }
                        else if (string.IsNullOrWhiteSpace(textbox.Text))
                        {
                            if (_jpeg.Exif.ExifAltitude.HasValue)
                            {
                                _jpegNew.Altitude = null;
                                changed = true;
                            }
                        }
                        else
                        {
                            MessageBox.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.NotValidAltitude, textbox.Text), AppResources.Error, MessageBoxButton.OK);
                        }
                    }
                    else if (String.Equals(Tag, MainViewModel.DescriptionKey))
                    {
                        // For the string tags, blank text is stored as null so that the tag is
                        // removed rather than saved empty.
                        if (_jpeg.Exif.ExifDescription != textbox.Text)
                        {
                            _jpegNew.Description = (string.IsNullOrWhiteSpace(textbox.Text)) ? null : textbox.Text;
                            changed = true;
                        }
                    }
                    else if (String.Equals(Tag, MainViewModel.SoftwareKey))
                    {
                        if (_jpeg.Exif.ExifSoftware != textbox.Text)
                        {
                            _jpegNew.Software = (string.IsNullOrWhiteSpace(textbox.Text)) ? null : textbox.Text;
                            changed = true;
                        }
                    }
                    else if (String.Equals(Tag, MainViewModel.ArtistKey))
                    {
                        if (_jpeg.Exif.ExifArtist != textbox.Text)
                        {
                            _jpegNew.Artist = (string.IsNullOrWhiteSpace(textbox.Text)) ? null : textbox.Text;
                            changed = true;
                        }
                    }
                    else if (String.Equals(Tag, MainViewModel.CopyrightKey))
                    {
                        if (_jpeg.Exif.ExifCopyright != textbox.Text)
                        {
                            _jpegNew.Copyright = (string.IsNullOrWhiteSpace(textbox.Text)) ? null : textbox.Text;
                            changed = true;
                        }
                    }
                    else if (String.Equals(Tag, MainViewModel.CommentKey))
                    {
                        if (_jpeg.Exif.ExifUserComment != textbox.Text)
                        {
                            _jpegNew.Comment = (string.IsNullOrWhiteSpace(textbox.Text)) ? null : textbox.Text;
                            changed = true;
                        }
                    }
                    if (changed)
                    {
                        changesMade = true;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(AppResources.Error + ": " + e.Message, AppResources.Error, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Commit handler: sends the latitude and longitude boxes through full parsing and
        /// validation.
        /// </summary>
        private void ReadNewValue(object sender, RoutedEventArgs e)
        {
            UpdateExif(sender, false);
        }

        private void ScrollUp(object sender, RoutedEventArgs e)
        {
            if (((ListBox)sender).Items.Count > 0)
            {
                ((ListBox)sender).ScrollIntoView(((ListBox)sender).Items[0]);
            }
        }

        /// <summary>
        /// Per-keystroke handler: sends the location boxes through with parsing skipped, so partial
        /// text raises no errors.
        /// </summary>
        private void ReadNewValueTextChangedLocation(object sender, TextChangedEventArgs e)
        {
            UpdateExif(sender, true);
        }

        /// <summary>
        /// Depth-first search of the visual tree that collects children of exactly type T; a
        /// matching node is added and not searched further, so T elements nested inside another T
        /// are missed.
        /// </summary>
        private void GetChildren<T>(DependencyObject obj, List<T> items) where T : DependencyObject
        {
            DependencyObject child = null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child.GetType() == typeof(T))
                {
                    items.Add(child as T);
                }
                else if (child != null)
                {
                    GetChildren(child, items);
                }
            }
        }

        /// <summary>
        /// Finds every Grid in the list box's visual tree, then sets the keyboard layout of its
        /// text boxes by Tag: latitude and longitude get PostalCode, altitude gets Number, and
        /// other boxes are left alone. It only finds items that are already realized in the visual
        /// tree.
        /// </summary>
        private void UpdateInput(object sender)
        {
            List<Grid> grids = new List<Grid>(1);
            GetChildren(sender as ListBox, grids);
            foreach (var item in grids)
            {
                List<TextBox> textboxes = new List<TextBox>(3);
                GetChildren(item, textboxes);
                foreach (var textbox in textboxes)
                {
                    if (textbox != null)
                    {
                        string tag = textbox.Tag as string;
                        if (String.Equals(tag, MainViewModel.LatitudeKey) || String.Equals(tag, MainViewModel.LongitudeKey))
                        {
                            textbox.InputScope = new InputScope() {
                Names = { new InputScopeName()
                {
                    NameValue = InputScopeNameValue.PostalCode
                }}};
                        }
                        else if (String.Equals(tag, MainViewModel.AltitudeKey))
                        {
                            textbox.InputScope = new InputScope() {
                Names = { new InputScopeName()
                {
                    NameValue = InputScopeNameValue.Number
                }}}; 
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scrolls back to the first item and then reapplies the input scopes to the list's text
        /// boxes.
        /// </summary>
        private void ScrollUpAndUpdateInputScopes(object sender, RoutedEventArgs e)
        {
            if (((ListBox)sender).Items.Count > 0)
            {
                ((ListBox)sender).ScrollIntoView(((ListBox)sender).Items[0]);
            }
            UpdateInput(sender);
        }

        /// <summary>
        /// Exceptions are swallowed so that a failure while setting keyboard layouts cannot stop
        /// the page from loading.
        /// </summary>
        private void LocationTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateInput(LocationListBox);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the chooser only if it was ever created, so this never creates the popup, and
        /// always hides the progress indicator.
        /// </summary>
        private void ClosePopup()
        {
            if (selectPicture != null)
            {
                ((SelectPicture)this.selectPicture.Child).Close();
            }
            if (_progressIndicator != null)
            {
                _progressIndicator.IsVisible = false;
            }
        }

        public void StopProgress()
        {
            _progressIndicator.IsVisible = false;
        }

        /// <summary>
        /// For a valid picture with the chooser closed, all four buttons are enabled on the map
        /// pivot and only Choose and Save elsewhere. In every other case, including no picture or
        /// an invalid one, only Choose is enabled.
        /// </summary>
        public void RestoreButtons()
        {
            if (ApplicationBar != null)
            {
                if (ApplicationBar.Buttons != null)
                {
                    if (_jpeg != null)
                    {
                        if (_jpeg.IsValid)
                        {
                            if (this.selectPicture == null || !((SelectPicture)this.selectPicture.Child).IsOpen)
                            {
                                for (int i = 0; i < ApplicationBar.Buttons.Count; i++)
                                {
                                    if (Pivot.SelectedIndex == 1)
                                    {
                                        ((ApplicationBarIconButton)ApplicationBar.Buttons[i]).IsEnabled = true;
                                    }
                                    else
                                    {
                                        if (i == 1 || i == 2)
                                        {
                                            ((ApplicationBarIconButton)ApplicationBar.Buttons[i]).IsEnabled = true;
                                        }
                                        else
                                        {
                                            ((ApplicationBarIconButton)ApplicationBar.Buttons[i]).IsEnabled = false;
                                        }
                                    }
                                }
                                return;
                            }
                        }
                    }
                    for (int i = 0; i < ApplicationBar.Buttons.Count; i++)
                    {
                        if (i == 1)
                        {
                            ((ApplicationBarIconButton)ApplicationBar.Buttons[i]).IsEnabled = true;
                        }
                        else
                        {
                            ((ApplicationBarIconButton)ApplicationBar.Buttons[i]).IsEnabled = false;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Shows the indicator again; StopProgress and ClosePopup hide it.
        /// </summary>
        public void StartProgress()
        {
            _progressIndicator.IsVisible = true;
        }
    }
}
