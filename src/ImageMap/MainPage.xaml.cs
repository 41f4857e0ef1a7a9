/*
 * Shows the phone's photo library on a map, placing each picture that has GPS data in its EXIF
 * header at its location, either as a thumbnail or as a numbered pushpin. LoadPictures() runs on
 * the UI thread: it clears the old map layer, reads the count limit and date range from the
 * refresh panel, and passes them in a LoadPicturesParameters object to a thread-pool worker. The
 * worker sorts the pictures newest first and looks each one up in ApplicationCache, reading its
 * EXIF only on a miss. It adds map elements through Invoke and waits for each UI-thread step
 * before going on; at the end it rewrites the cache and re-enables the refresh button. Taps are
 * hit-tested so that overlapping pictures open a chooser, and the preset list, slider and date
 * pickers keep each other in step through handlers that detach themselves during programmatic
 * changes. A GeoCoordinateWatcher, created after the first load if GPS is allowed, recentres the
 * map until the user zooms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Device.Location;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Controls.Maps.Core;
using Microsoft.Phone.Controls.Maps.Platform;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Tasks;
using Microsoft.Advertising.Mobile.UI;


namespace ImageMap
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// While false, every position change and every picture added by the worker recentres the
        /// map. ZoomIn and ZoomOut set it so the user's zoom is not undone, and StartRefresh clears
        /// it. It is volatile because the worker thread and the UI thread both use it.
        /// </summary>
        public volatile bool stopAnimation;
        /// <summary>
        /// Lets the worker add the GPS position to the list of points the map view is fitted to at
        /// most once. Nothing in this class sets it back to false, so a reload does not add the
        /// position again.
        /// </summary>
        public volatile bool currentLocationAdded;
        /// <summary>
        /// Guards MainPage_Loaded. The Loaded event can fire again when the page is shown again,
        /// and only the first firing starts a load.
        /// </summary>
        private bool imageLoadStarted = false;
        /// <summary>
        /// True only between the constructor and the end of the first OnNavigatedTo, so settings
        /// are read, the run counter is bumped and the map mode and ad are set up once per page
        /// instance.
        /// </summary>
        private bool _isNewPageInstance;

        /// <summary>
        /// Count of pictures in the current load that had a usable GPS position. LoadPictures()
        /// resets it, the worker increments it, and the final status line reports it.
        /// </summary>
        private long _totalNumOfImages;
        private Popup _splashScreen;

        private AdControl adControl;

        private GeoCoordinateWatcher watcher;
        private GeoCoordinate currentLocation;

        /// <summary>
        /// Set once the first-run prompts and watcher creation in MainPage_Loaded are done. It is
        /// checked again inside the lock on _loadedLock.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Cleared in OnNavigatedFrom and set again in OnNavigatedTo. The worker's progress step
        /// reopens and updates the splash popup only while it is true.
        /// </summary>
        private bool _onScreen;

        /// <summary>
        /// The dispatcher of the application's UI thread. It is held in a static field so the
        /// static Invoke helper can marshal work from the thread-pool worker.
        /// </summary>
        private static Dispatcher Dispatcher = Deployment.Current.Dispatcher;

        /// <summary>
        /// The order of the buttons and menu items matters, because other methods find them by
        /// index. Buttons[2] is the refresh button, enabled and disabled by EnableReloadButton and
        /// DisableReloadButton. MenuItems[0] is the view item, whose text setMode changes.
        /// </summary>
        private void BuildApplicationBar()
        {
            ApplicationBar = new ApplicationBar();
            ApplicationBar.IsVisible = true;
            ApplicationBar.IsMenuEnabled = true;

            ApplicationBarIconButton appBarZoomOutIconButton = new ApplicationBarIconButton(new Uri("/gui/minus.png", UriKind.Relative));
            appBarZoomOutIconButton.Text = AppResources.ZoomOut;
            appBarZoomOutIconButton.Click += new EventHandler(ZoomOut);
            ApplicationBarIconButton appBarChooseIconButton = new ApplicationBarIconButton(new Uri("/gui/buttons/white/camera.png", UriKind.Relative));
            appBarChooseIconButton.Text = AppResources.Choose;
            appBarChooseIconButton.Click += new EventHandler(ChoosePicture);
            ApplicationBarIconButton appBarRefreshIconButton = new ApplicationBarIconButton(new Uri("/gui/refresh.png", UriKind.Relative));
            appBarRefreshIconButton.Text = AppResources.Filter;
            // The refresh button starts disabled and is enabled by EnableReloadButton only after
            // the worker has finished a load.
            appBarRefreshIconButton.IsEnabled = false;
            appBarRefreshIconButton.Click += new EventHandler(Refresh);
            ApplicationBarIconButton appBarZoomInIconButton = new ApplicationBarIconButton(new Uri("/gui/plus.png", UriKind.Relative));
            appBarZoomInIconButton.Text = AppResources.ZoomIn;
            appBarZoomInIconButton.Click += new EventHandler(ZoomIn);

            ApplicationBar.Buttons.Add(appBarZoomOutIconButton);
            ApplicationBar.Buttons.Add(appBarChooseIconButton);
            ApplicationBar.Buttons.Add(appBarRefreshIconButton);
            ApplicationBar.Buttons.Add(appBarZoomInIconButton);

            ApplicationBarMenuItem appBarChangeViewMenuItem = new ApplicationBarMenuItem(AppResources.ViewModeRoad);
            appBarChangeViewMenuItem.Click += new EventHandler(ChangeView);
            ApplicationBarMenuItem appBarSettingsMenuItem = new ApplicationBarMenuItem(AppResources.Settings);
            appBarSettingsMenuItem.Click += new EventHandler(Settings);
            ApplicationBarMenuItem appBarAboutMenuItem = new ApplicationBarMenuItem(AppResources.About);
            appBarAboutMenuItem.Click += new EventHandler(About);
            ApplicationBarMenuItem reviewMenuItem = new ApplicationBarMenuItem(AppResources.Review);
            reviewMenuItem.Click += new EventHandler(RateAndReview);

            ApplicationBarMenuItem mainPageMenuItem = new ApplicationBarMenuItem(AppResources.Start);
            mainPageMenuItem.IsEnabled = false;
            mainPageMenuItem.Click += new EventHandler(mainPageMenuItem_Click);

            ApplicationBar.MenuItems.Add(appBarChangeViewMenuItem);
            ApplicationBar.MenuItems.Add(appBarSettingsMenuItem);
            ApplicationBar.MenuItems.Add(reviewMenuItem);
            ApplicationBar.MenuItems.Add(mainPageMenuItem);
            ApplicationBar.MenuItems.Add(appBarAboutMenuItem);
        }

        private void skydriveMenuItem_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Sky.xaml", UriKind.Relative));
        }

        private void RateAndReview(object sender, EventArgs e)
        {
            LeaveFeedback();
        }

        private void mainPageMenuItem_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Does nothing unless the App reports ad support. The AdControl is created once and kept
        /// in the field. It is added to MapPanel only if it is not already there, and when it is
        /// added the map height and the Status margin are changed to make room for it.
        /// </summary>
        private void AddAdControl()
        {
            if ((Application.Current as App).IsAdSupported())
            {
                if (adControl == null)
                {
                    adControl = new AdControl();
                    adControl.AdUnitId = "YOUR_AD_UNIT_ID";
                    adControl.ApplicationId = "YOUR_APPLICATION_ID";
                    adControl.Height = 80;
                    adControl.HorizontalAlignment = HorizontalAlignment.Left;
                    adControl.VerticalAlignment = VerticalAlignment.Bottom;
                    adControl.Width = 480;
                    adControl.Margin = new Thickness(0, 0, 0, 0);
                }

                if (!MapPanel.Children.Contains(adControl))
                {
                    photoMap.Height = 648;
                    Status.Margin = new Thickness(462, 567, -685, 183);
                    MapPanel.Children.Add(adControl);
                }
            }
        }

        /// <summary>
        /// A handy class to transfer all the params to the thread function that uses them in the background.
        /// </summary>
        public class LoadPicturesParameters
        {
            public MapLayer layer;
            public bool pins;
            /// <summary>
            /// max caps the number of pictures that pass the date filter. from and to bound
            /// Picture.Date inclusively, and the worker compares them only when showall is false.
            /// </summary>
            public int max;
            public DateTime from;
            public DateTime to;
            public bool showall;
        }

        /// <summary>
        /// Set at the start of LoadPictures() and cleared when the worker finishes, including when
        /// it gets no parameters.
        /// </summary>
        public static volatile bool isStarting = false;

        /// <summary>
        /// Runs the action at once when already on the UI thread. Otherwise it only queues the
        /// action with BeginInvoke and returns without waiting, which is why the worker pairs
        /// Invoke with an AutoResetEvent when it needs the step to be done.
        /// </summary>
        public static void Invoke(Action action)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(action);
            }
            else
            {
                action.Invoke();
            }
        }

        /// <summary>
        /// Any mode other than Road or Aerial falls back to Road. The menu item is taken as
        /// MenuItems[0], so this depends on the order set in BuildApplicationBar.
        /// </summary>
        private void setMode(MapMode mode)
        {
            ApplicationBarMenuItem changeViewMenuItem = (ApplicationBarMenuItem)ApplicationBar.MenuItems[0];

            switch (mode)
            {
                case MapMode.Road:
                    photoMap.Mode = new RoadMode();
                    changeViewMenuItem.Text = AppResources.ViewModeRoad;
                    break;
                case MapMode.Aerial:
                    photoMap.Mode = new AerialMode();
                    changeViewMenuItem.Text = AppResources.ViewModeAerial;
                    break;
                default:
                    photoMap.Mode = new RoadMode();
                    changeViewMenuItem.Text = AppResources.ViewModeRoad;
                    break;
            }
        }

        /// <summary>
        /// Sorts in reverse order
        /// </summary>
        public class ReversePictures : IComparer<Picture>
        {
            int IComparer<Picture>.Compare(Picture x, Picture y)
            {
                // Arguments swapped so the newer picture sorts first. Pictures with equal dates
                // compare as 0.
                return DateTime.Compare(y.Date, x.Date);//reverse
            }
        }


        private Object _loadedLock = new Object();
        private Object locationSearchLockObject = new Object();

        public MainPage()
        {
            InitializeComponent();
            
            BuildApplicationBar();
            DisableReloadButton();

            Presets.ItemsSource = PresetSources;
            // Entering the slider turns off hit testing on the map and leaving turns it back on,
            // so dragging the slider does not also pan the map.
            Slider.MouseEnter += mySlider_MouseEnter;
            Slider.MouseLeave += mySlider_MouseLeave;
            this.Loaded += new RoutedEventHandler(MainPage_Loaded);

            _isNewPageInstance = true;
        }

        private void mySlider_MouseLeave(object sender, MouseEventArgs e)
        {
            photoMap.IsHitTestVisible = true;
        }

        private void mySlider_MouseEnter(object sender, MouseEventArgs e)
        {
            photoMap.IsHitTestVisible=false;
        }

        private void CloseRefreshPopup()
        {
            MapGrid.Visibility = Visibility.Visible;
            RefreshPopup.Visibility = Visibility.Collapsed;
            ApplicationBar.IsVisible = true;
        }

        /// <summary>
        /// Hides the map grid and the application bar while the refresh panel is shown.
        /// CloseRefreshPopup undoes all three changes.
        /// </summary>
        private void OpenRefreshPopup()
        {
            ApplicationBar.IsVisible = false;
            MapGrid.Visibility = Visibility.Collapsed;            
            RefreshPopup.Visibility = Visibility.Visible;
        }

        private void DisableReloadButton()
        {
            // Goes through Invoke so that the worker thread can also call it.
            Invoke(delegate
            {
                ApplicationBarIconButton appBarRefreshIconButton = (ApplicationBarIconButton)ApplicationBar.Buttons[2];
                appBarRefreshIconButton.IsEnabled = false;
            });
        }

        private void EnableReloadButton()
        {
            Invoke(delegate
            {
                ApplicationBarIconButton appBarRefreshIconButton = (ApplicationBarIconButton)ApplicationBar.Buttons[2];
                appBarRefreshIconButton.IsEnabled = true;
                // Also closes the splash popup, so finishing a load both removes the progress
                // display and re-enables refreshing.
                _splashScreen.IsOpen = false;
            });
        }

        /// <summary>
        /// FeedbackLeft is set only after Show returns. If Show throws, the exception is swallowed
        /// and the flag stays as it was.
        /// </summary>
        public static void LeaveFeedback()
        {
            try
            {
                MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
                marketplaceReviewTask.Show();
                ApplicationSettings.Instance.Settings.FeedbackLeft = true;
            }
            catch (Exception)
            {
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            _onScreen = true;

            if (_isNewPageInstance)
            {
                // Done only for a new page instance, so coming back to the page keeps the
                // in-memory settings and the run counter is bumped once per instance.
                ApplicationSettings.Instance.ReadFromMemoryOrDisk();

                // Stops the run counter at int.MaxValue instead of letting it overflow.
                if (ApplicationSettings.Instance.Settings.NumberOfRuns < int.MaxValue)
                {
                    ApplicationSettings.Instance.Settings.NumberOfRuns++;
                }

                setMode((MapMode)ApplicationSettings.Instance.Settings.View);
                AddAdControl();
            }

            // These controls are reset from the settings on every navigation to the page,
            // including a return from another page. Setting Presets.SelectedIndex to 0 goes back
            // to "all time" through Presets_SelectionChanged.
            MaximumPictures.Text = ApplicationSettings.Instance.Settings.MaximumPictures.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Presets.SelectedIndex = 0;

            if (ApplicationSettings.Instance.Settings.ShowPins)
            {
                Pins.IsChecked = true;
                Photos.IsChecked = false;
            }
            else
            {
                Pins.IsChecked = false;
                Photos.IsChecked = true;
            }

            _isNewPageInstance = false;
        }

        /// <summary>
        /// Double-checked creation under locationSearchLockObject, so only one watcher is ever
        /// made. Nothing is created while AllowGps is false, and a later call can create it once
        /// GPS is allowed.
        /// </summary>
        private void CreateWatcher()
        {
            if (watcher == null)
            {
                lock (locationSearchLockObject)
                {

                    if (watcher == null && ApplicationSettings.Instance.Settings.AllowGps)
                    {
                        watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
                        // MovementThreshold is in meters, so PositionChanged fires only after a
                        // move of about 20 m.
                        watcher.MovementThreshold = 20.0;
                        watcher.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(Watcher_PositionChanged);
                        watcher.Start();
                    }

                }
            }
        }

        void Watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            // PositionChanged may arrive off the UI thread, so the update is queued on the UI
            // dispatcher because it touches the map and the ad control.
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                ChangePosition(e);
            });
        }

        private void ChangePosition(GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            // AllowGps is checked again here, so positions are ignored once the user turns GPS off
            // in settings.
            if (ApplicationSettings.Instance.Settings.AllowGps)
            {
                if (adControl != null)
                {
                    adControl.Latitude = e.Position.Location.Latitude;
                    adControl.Longitude = e.Position.Location.Longitude;
                }

                currentLocation = e.Position.Location;

                if (!stopAnimation)
                {//this will help if it slowly works the first time
                    // Keeps the current zoom level and only moves the centre.
                    photoMap.SetView(e.Position.Location, photoMap.ZoomLevel);
                }
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // On a Back navigation nothing is saved and _onScreen stays true. Otherwise the
            // settings are kept in memory and the splash popup is closed.
            if (e.NavigationMode != NavigationMode.Back)
            {
                _onScreen = false;

                ApplicationSettings.Instance.SaveInMemory();

                if (_splashScreen != null)
                {
                    _splashScreen.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Starts the first picture load, then runs the one-time start-up prompts and creates the
        /// watcher. The first-run prompt must come before CreateWatcher, because it is what can set
        /// AllowGps.
        /// </summary>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (imageLoadStarted)
            {
                return;
            }
            imageLoadStarted = true;

            LoadPictures();

            if (!_loaded)
            {
                lock (_loadedLock)
                {
                    if (!_loaded)
                    {
                        // When LittleWatson.CheckForPreviousException returns true, both prompts
                        // are skipped for this start, but the watcher is still created.
                        if (!LittleWatson.CheckForPreviousException())
                        {
                            // The location consent prompt appears on the first run and the
                            // feedback prompt on the seventh. Declining the feedback prompt sets
                            // FeedbackLeft so it is not asked again.
                            if (ApplicationSettings.Instance.Settings.NumberOfRuns == 1)
                            {
                                string allowLocationString = string.Format(CultureInfo.CurrentCulture,
                                    AppResources.FirstTime + "\r\n" + ((Application.Current as App).IsAdSupported() ?
                                        AppResources.AllowLocationAdSupported :
                                        AppResources.AllowLocationNotAdSupported),
                                    App.VersionString);
                                if (MessageBox.Show(allowLocationString,
                                    string.Format(CultureInfo.CurrentCulture, AppResources.AllowLocation, App.VersionString),
                                    MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                                {
                                    ApplicationSettings.Instance.Settings.AllowGps = true;
                                }
                            }
                            else if (ApplicationSettings.Instance.Settings.NumberOfRuns == 7)
                            {
                                if (!ApplicationSettings.Instance.Settings.FeedbackLeft)
                                {
                                    if (MessageBox.Show(string.Format(AppResources.leavefeedback, App.VersionString),
                                        AppResources.Information, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                                    {
                                        LeaveFeedback();
                                    }
                                    else
                                    {
                                        ApplicationSettings.Instance.Settings.FeedbackLeft = true;
                                    }
                                }
                            }
                        }

                        CreateWatcher();
                    }

                    _loaded = true;
                }
            }
        }
        
        /// <summary>
        /// Runs on the UI thread and copies everything the worker needs out of the controls into
        /// LoadPicturesParameters, because the worker must not read the controls itself. It also
        /// opens a new splash popup and resets the GPS counter before queuing the work.
        /// </summary>
        private void LoadPictures()
        {
            isStarting = true;

            DisableReloadButton();

            _splashScreen = new Popup();
            _splashScreen.Child = new PopupSplash();
            _splashScreen.IsOpen = true;

            _totalNumOfImages = 0;

            if (photoMap.Children != null)
            {
                // Layers are collected first and removed in a second pass, because removing from
                // photoMap.Children inside the foreach would change the collection being
                // enumerated.
                List<UIElement> toRemove = new List<UIElement>(1);
                foreach (UIElement element in photoMap.Children)
                {
                    // An exact type match, so only plain MapLayer children are removed and other
                    // map children stay.
                    if (element.GetType() == typeof(MapLayer))
                    {
                        toRemove.Add(element);
                    }
                }

                foreach (UIElement layer in toRemove)
                {
                    this.photoMap.Children.Remove(layer);
                }
            }

            MapLayer imageLayer = new MapLayer();
            this.photoMap.Children.Add(imageLayer);

            int max = ApplicationSettings.Instance.Settings.MaximumPictures;
            // When the limit box is enabled, its text is parsed with the invariant culture, and
            // text that does not parse leaves the saved MaximumPictures value in place. When the
            // box is disabled there is no limit.
            if (MaximumPictures.IsEnabled)
            {
                try
                {
                    max = int.Parse(MaximumPictures.Text, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                max = int.MaxValue;
            }

            bool showall = false;
            DateTime from = DateTime.Now;
            DateTime to = DateTime.Now;
            // If either picker is empty or the preset is "all time", no date filter is applied.
            // Otherwise the range runs from 00:00 on the From day to the end of the To day,
            // through getDate and the one-day step back.
            if (From.Value == null || To.Value == null || Presets.SelectedIndex == 0)
            {
                showall = true;
            }
            else
            {
                from = getDate(From).AddDays(-1);
                to = getDate(To);
            }

            ThreadPool.QueueUserWorkItem(LoadPictures, new LoadPicturesParameters() { layer = imageLayer, pins = Pins.IsChecked.Value, max = max, from = from, to = to, showall = showall });
        }

        /// <summary>
        /// The ValueChanged handler is detached while the value is set in code, so a programmatic
        /// change does not switch the preset to custom through SetSelectionToCustom.
        /// ChangeFromValue works the same way.
        /// </summary>
        private void ChangeToValue(DateTime newValue)
        {
            To.ValueChanged -= To_ValueChanged;
            To.Value = newValue;
            To.ValueChanged += To_ValueChanged;
        }

        private void ChangeFromValue(DateTime newValue)
        {
            From.ValueChanged -= From_ValueChanged;
            From.Value = newValue;
            From.ValueChanged += From_ValueChanged;
        }


        private DateTime getDate(DatePicker picker)
        {
            DateTime ret = picker.Value.Value;
            // Moves the picked day to midnight at the start of the next day; e.g. 5 March becomes
            // 6 March 00:00:00. The To date then includes the whole picked day; the caller steps
            // the From date back one day, so From starts at 00:00 of its picked day.
            return new DateTime(ret.Year, ret.Month, ret.Day, 23, 59, 59) + TimeSpan.FromSeconds(1);
        }

        /// <summary>
        /// Thread-pool worker queued by LoadPictures(). It touches UI objects only inside Invoke
        /// delegates. A null or wrong-typed argument skips the work, but the reload button is still
        /// enabled at the end.
        /// </summary>
        private void LoadPictures(object param)
        {
            LoadPicturesParameters parameters = param as LoadPicturesParameters;
            
            if (parameters != null)
            {
                DateTime start = DateTime.UtcNow;
                int totalcount = 0;
                MapLayer imageLayer = parameters.layer;

                MediaLibrary library = new MediaLibrary();
                try
                {
                    PictureCollection pictures = library.Pictures;
                    totalcount = pictures.Count;

                    // The limit is applied to the pictures that pass the date filter, not to the
                    // whole library. For example, 500 pictures with max 100 give totalcount 100,
                    // which is also the progress total.
                    if (totalcount > parameters.max)
                        totalcount = parameters.max;

                    // Copied into a list so it can be sorted newest first. Combined with the
                    // limit, this means the newest matching pictures are the ones shown.
                    List<Picture> pics = new List<Picture>(pictures);

                    IComparer<Picture> reverseChrono = new ReversePictures();
                    pics.Sort(reverseChrono);

                    List<GeoCoordinate> pins = new List<GeoCoordinate>(totalcount);


                    ApplicationCache.Instance.ReadFromMemoryOrDisk();
                    CacheData data = ApplicationCache.Instance.Data;

                    Dictionary<string, GeoCoordinate> dic = new Dictionary<string, GeoCoordinate>();

                    // The cache keeps tags and coordinates in three parallel lists. They are
                    // loaded only when all three lengths agree; otherwise the dictionary starts
                    // empty and every picture's EXIF is read again.
                    if (data.Tags.Count == data.Latitudes.Count
                        && data.Latitudes.Count == data.Longitudes.Count)
                    {
                        for (int i = 0; i < data.Tags.Count; i++)
                        {
                            dic[data.Tags[i]] = new GeoCoordinate(data.Latitudes[i], data.Longitudes[i]);
                        }
                    }

                    int current_image = 0;
                    int shownImage = 0;
                    string numberFormat = string.Empty;
                    // Pads pushpin numbers to the width of totalcount. For example, totalcount 250
                    // gives numOfChars 3 and the format "{0,3}", so pin 7 shows as "  7" and 250
                    // as "250".
                    if (parameters.pins)
                    {
                        int numOfChars = 0;
                        for (int n = totalcount; n > 0; n /= 10, ++numOfChars)
                            ;//The initialization does everything :)
                        numberFormat = string.Format(CultureInfo.InvariantCulture, "{{0,{0}}}", numOfChars);
                    }

                    int picturesWrite = 0;

                    foreach (Picture picture in pics)
                    {
                        // Pictures outside the range are skipped before the limit counter, so they
                        // use up none of the limit.
                        if (!parameters.showall)
                        {
                            if (picture.Date < parameters.from || picture.Date > parameters.to)
                                continue;
                        }

                        picturesWrite++;

                        // picturesWrite counts pictures that passed the filter, so the loop stops
                        // once totalcount of them have been handled, even if later ones would have
                        // no GPS.
                        if (picturesWrite > totalcount)
                            break;

                        try
                        {
                            string tag = Exif.GetPictureTag(picture);
                            bool gpsav;
                            GeoCoordinate location;
                            // Cache hit, so no image data is read. The entry counts as located
                            // only when both its coordinates differ from App.KremlinLatitude and
                            // App.KremlinLongitude.
                            if (dic.TryGetValue(tag, out location))
                            {
                                gpsav = (location.Latitude != App.KremlinLatitude
                                    && location.Longitude != App.KremlinLongitude);
                            }
                            else
                            {
                                // Starts from the App.Kremlin coordinates and keeps them when the
                                // JPEG has no valid GPS data. The negative flags passed to
                                // GetDecimal are for South latitudes and West longitudes.
                                location = new GeoCoordinate(App.KremlinLatitude, App.KremlinLongitude);

                                ExifLib.JpegInfo jpeg = ExifLib.ExifReader.ReadJpeg(picture.GetImage(), picture.Name, true);
                                gpsav = (jpeg.IsValid && Exif.IsValidLocation(jpeg));
                                if (gpsav)
                                {
                                    location.Latitude = Exif.GetDecimal(jpeg.GpsLatitude, jpeg.GpsLatitudeRef == ExifLib.ExifGpsLatitudeRef.South);
                                    location.Longitude = Exif.GetDecimal(jpeg.GpsLongitude, jpeg.GpsLongitudeRef == ExifLib.ExifGpsLongitudeRef.West);
                                }

                                // Pictures without GPS are cached too, under the default
                                // coordinates, so later loads skip their EXIF read as well.
                                dic[tag] = location;
                            }

                            if (gpsav)
                            {
                                _totalNumOfImages++;
                            }

                            // With DisplayUnknown on, pictures without GPS are still placed on the
                            // map, at the default coordinates.
                            if (gpsav || ApplicationSettings.Instance.Settings.DisplayUnknown)
                            {
                                // The worker blocks on this event until the UI-thread delegate
                                // finishes. That keeps shownImage, pins and the layer changes in
                                // order, one picture at a time. The finally block sets it even
                                // when building the element throws, so the worker never waits
                                // forever.
                                using (AutoResetEvent are = new AutoResetEvent(false))
                                {
                                    //UI Thread
                                    Invoke(delegate()
                                    {
                                        try
                                        {
                                            BitmapImage bitmap = new BitmapImage();
                                            bitmap.SetSource(picture.GetThumbnail());

                                            Image image = new Image();
                                            image.Source = bitmap;
                                            image.Tag = tag;
                                            image.Opacity = 0.8;
                                            image.Stretch = Stretch.None;
                                            // Both the image and its pushpin send taps to
                                            // pictureTouched. The pushpin carries the image in
                                            // Tag, so the picture's tag can be reached from either
                                            // one.
                                            image.Tap += new EventHandler<System.Windows.Input.GestureEventArgs>(this.pictureTouched);

                                            if (parameters.pins)
                                            {
                                                Pushpin pushpin = new Pushpin();
                                                // shownImage counts only pictures actually placed,
                                                // in newest-first order, so pin numbers run 1, 2, 3
                                                // without gaps.
                                                pushpin.Content = String.Format(CultureInfo.InvariantCulture, numberFormat, (++shownImage));
                                                pushpin.Tag = image;
                                                pushpin.Background = Resources["PhoneAccentBrush"] as SolidColorBrush;
                                                pushpin.Tap += new EventHandler<System.Windows.Input.GestureEventArgs>(this.pictureTouched);
                                                imageLayer.AddChild(pushpin, location, PositionOrigin.Center);
                                            }
                                            else
                                            {
                                                imageLayer.AddChild(image, location, PositionOrigin.Center);
                                            }

                                            // pins holds every location placed so far, plus the
                                            // GPS position once. While stopAnimation is false, the
                                            // view is refitted to all of them after each picture.
                                            pins.Add(location);
                                            if (!currentLocationAdded && currentLocation != null)
                                            {
                                                pins.Add(currentLocation);
                                                currentLocationAdded = true;
                                            }

                                            if (!stopAnimation)
                                            {
                                                photoMap.SetView(LocationRect.CreateLocationRect(pins.ToArray()));
                                            }
                                        }
                                        catch (Exception)
                                        {/* handled */}
                                        finally
                                        {
                                            are.Set();
                                        }
                                    });
                                    are.WaitOne();
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // The progress step is queued without waiting, and it reopens the splash
                        // only while the page is on screen. Each picture that passed the filter
                        // advances the count, whether or not it had a location.
                        current_image++;
                        Invoke(delegate()
                        {
                            if (_onScreen)
                            {
                                if (!_splashScreen.IsOpen)
                                {
                                    _splashScreen.IsOpen = true;
                                }

                                (_splashScreen.Child as PopupSplash).UpdateProgress(current_image, totalcount);
                            }
                        });
                    }

                    // The cache is rebuilt from the dictionary, which began as the old cache.
                    // Entries for pictures that were not visited in this load are kept as well.
                    ApplicationCache.Instance.Data.Tags.Clear();
                    ApplicationCache.Instance.Data.Longitudes.Clear();
                    ApplicationCache.Instance.Data.Latitudes.Clear();

                    foreach (KeyValuePair<string, GeoCoordinate> kv in dic)
                    {
                        ApplicationCache.Instance.Data.Tags.Add(kv.Key);
                        ApplicationCache.Instance.Data.Latitudes.Add(kv.Value.Latitude);
                        ApplicationCache.Instance.Data.Longitudes.Add(kv.Value.Longitude);
                    }

                    ApplicationCache.Instance.Save();
                }
                finally
                {
                    if (library != null)
                    {
                        library.Dispose();
                    }
                }

                Invoke(delegate() {
                    // Reports the number of pictures considered, the elapsed whole seconds and how
                    // many had GPS data.
                    Status.Text = String.Format(CultureInfo.CurrentCulture, AppResources.ProcessedStatus, totalcount, (int)(DateTime.UtcNow - start).TotalSeconds, _totalNumOfImages);
                    Status.Visibility = Visibility.Visible;
                });
            }

            EnableReloadButton();
            isStarting = false;
        }

        /// <summary>
        /// Offsets used by pictureTouched to enlarge the hit box around each map child: 24 pixels
        /// for thumbnails and 48 for pushpins.
        /// </summary>
        private static Point topMargin = new Point(-24, -24);
        private static Point topMarginPushpin = new Point(-48, -48);
        private static int bottomMargin = 24;
        private static int bottomMarginPushpin = 48;

        /// <summary>
        /// Finds every thumbnail or pushpin on any map layer whose enlarged box contains the tap.
        /// For example, a 48x48 thumbnail gets a box that starts 24 pixels up and left of its
        /// top-left corner and is 72x72.
        /// </summary>
        private void pictureTouched(Object sender, System.Windows.Input.GestureEventArgs e)
        {
            List<Image> toSelect = new List<Image>(1);

            Point gestureLocation = e.GetPosition(Application.Current.RootVisual);

            Microsoft.Xna.Framework.Rectangle imagePoint;
            foreach (UIElement element in photoMap.Children)
            {
                if (element.GetType() == typeof(MapLayer))
                {
                    foreach (FrameworkElement child in (element as MapLayer).Children)
                    {
                        GeneralTransform transform = child.TransformToVisual(Application.Current.RootVisual);

                        if (child is Image)
                        {
                            //the 24's are un-hardcoded versions of setting the offset to the half of the width and height
                            Point topLeft = transform.Transform(topMargin);
                            Size size = child.RenderSize;
                            imagePoint = new Microsoft.Xna.Framework.Rectangle((int)topLeft.X, (int)topLeft.Y, (int)size.Width + bottomMargin, (int)size.Height + bottomMargin);
                        }
                        else /*child is Pushpin*/
                        {
                            Point topLeft = transform.Transform(topMarginPushpin);
                            Size size = child.RenderSize;
                            imagePoint = new Microsoft.Xna.Framework.Rectangle((int)topLeft.X, (int)topLeft.Y, (int)size.Width + bottomMarginPushpin, (int)size.Height + bottomMarginPushpin);
                        }

                        if (imagePoint.Contains((int)gestureLocation.X, (int)gestureLocation.Y))
                        {
                            if (child is Image)
                            {
                                toSelect.Add(child as Image);
                            }
                            else if (child is Pushpin)
                            {
                                toSelect.Add((child as Pushpin).Tag as Image);
                            }
                        }
                    }
                }
            }

            // If the tap hits several pictures, or comes from a pushpin and hits at least one, a
            // chooser is shown. Otherwise the tapped element opens its details page directly.
            if (toSelect.Count > 1 || (toSelect.Count > 0 && sender is Pushpin))
            {
                SelectOne.Items.Clear();
                // Each entry takes 105 pixels, capped at 480. Three pictures give 315; five would
                // give 525 and are capped to 480.
                int width = toSelect.Count * 105;

                if (width > 480)
                    SelectOne.Width = 480;
                else
                    SelectOne.Width = width;

                foreach (Image temp in toSelect)
                {
                    SelectOne.Items.Add(new SelectImageItemViewModel() { Tag=temp.Tag.ToString(), Img=temp.Source});
                }

                ContextMenuPopup.IsOpen = true;
            }
            else
            {
                ContextMenuPopup.IsOpen = false;

                // The tag is URL-encoded into the query string. For a pushpin, it is read from the
                // Image stored in its Tag.
                if (sender is Image)
                {
                    NavigationService.Navigate(new Uri(String.Format(CultureInfo.InvariantCulture, "/Exif.xaml?imagename={0}", System.Net.HttpUtility.UrlEncode((string)(sender as Image).Tag)), UriKind.Relative));
                }
                else if (sender is Pushpin)
                {
                    NavigationService.Navigate(new Uri(String.Format(CultureInfo.InvariantCulture, "/Exif.xaml?imagename={0}", System.Net.HttpUtility.UrlEncode((string)(((Pushpin)sender).Tag as Image).Tag)), UriKind.Relative));
                }
            }
        }
        
        /// <summary>
        /// Sets stopAnimation first, so later position updates and added pictures no longer change
        /// the user's zoom or centre.
        /// </summary>
        private void ZoomIn(object sender, EventArgs e)
        {
            stopAnimation = true;
            photoMap.ZoomLevel++;
        }

        private void ZoomOut(object sender, EventArgs e)
        {
            stopAnimation = true;
            photoMap.ZoomLevel--;
        }

        private void ChangeView(object sender, EventArgs e)
        {
            // View toggles between 0 and 1 and is saved in the settings, and setMode updates both
            // the map and the menu text.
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

        /// <summary>
        /// Ignores a SelectedIndex of -1, reported when the selection is empty.
        /// </summary>
        private void SelectOneImage(object sender, SelectionChangedEventArgs e)
        {
            if (SelectOne.SelectedIndex >= 0)
            {
                ContextMenuPopup.IsOpen = false;
                NavigationService.Navigate(new Uri(String.Format(CultureInfo.InvariantCulture, "/Exif.xaml?imagename={0}", System.Net.HttpUtility.UrlEncode((SelectOne.SelectedItem as SelectImageItemViewModel).Tag)), UriKind.Relative));
            }
        }

        private void CancelSelectOne(object sender, RoutedEventArgs e)
        {
            ContextMenuPopup.IsOpen = false;
        }

        private void SelectOne_Loaded(object sender, RoutedEventArgs e)
        {
            // Scrolls the chooser back to the first item when it loads.
            if ((sender as ListBox).Items.Count > 0)
            {
                (sender as ListBox).ScrollIntoView((sender as ListBox).Items[0]);
            }
        }

        private void ChoosePicture(object sender, EventArgs e)
        {
            // Passes choosepicture=true to the details page instead of an image name.
            NavigationService.Navigate(new Uri("/Exif.xaml?choosepicture=true", UriKind.Relative));
        }

        private void Refresh(object sender, EventArgs e)
        {
            OpenRefreshPopup();
        }

        private void Image_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ContextMenuPopup.IsOpen = false;//should never happen, but somehow...
            NavigationService.Navigate(new Uri(String.Format(CultureInfo.InvariantCulture, "/Exif.xaml?imagename={0}", System.Net.HttpUtility.UrlEncode(((sender as FrameworkElement).DataContext as SelectImageItemViewModel).Tag)), UriKind.Relative));
        }

        /// <summary>
        /// The Back key first closes the chooser and the refresh panel, and cancels leaving the
        /// page if either was open. Both can be closed by the same press.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            if (ContextMenuPopup != null && ContextMenuPopup.IsOpen)
            {
                ContextMenuPopup.IsOpen = false;
                e.Cancel = true;
            }
            if (RefreshPopup.Visibility == Visibility.Visible)
            {
                CloseRefreshPopup();
                e.Cancel = true;
            }

            base.OnBackKeyPress(e);
        }

        private void CancelRefresh(object sender, RoutedEventArgs e)
        {
            CloseRefreshPopup();
        }
        
        private void StartRefresh(object sender, RoutedEventArgs e)
        {
            CloseRefreshPopup();
            // A refresh started by the user turns map recentring back on before reloading.
            stopAnimation = false;

            LoadPictures();
        }

        /// <summary>
        /// The order of the entries matches the index cases in Presets_SelectionChanged and
        /// GetPeriod: 0 all time, 1 year, 2 quarter, 3 month, 4 week, 5 day, 6 custom.
        /// </summary>
        public static List<string> PresetSources = new List<string>() { AppResources.alltime, AppResources.lastyear, AppResources.lastquarter, AppResources.lastmonth, AppResources.lastweek, AppResources.lastday, AppResources.lastcustom };

        private class Period
        {
            public DateTime from;
            public DateTime to;
        }

        /// <summary>
        /// Each time preset sets the slider range in units of its own period and starts at the
        /// maximum, which means the most recent period. Cases 0 and 6 hide the slider and set both
        /// dates to now through the silent setters. For case 0, LoadPictures ignores the dates.
        /// </summary>
        private void Presets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Presets.SelectedIndex != -1)
            {
                switch (Presets.SelectedIndex)
                {
                    case 0:
                        {
                            Slider.Value = 0;
                            Slider.Minimum = 0;
                            Slider.Maximum = 0;
                            SliderGrid.Visibility = Visibility.Collapsed;
                            PeriodGrid.Visibility = Visibility.Collapsed;
                            ChangeFromValue(System.DateTime.Now);
                            ChangeToValue(System.DateTime.Now);
                        }
                        break;
                    case 1:
                        {
                            Slider.Value = 10;
                            Slider.Minimum = 0;
                            Slider.Maximum = 10;
                            SliderGrid.Visibility = Visibility.Visible;
                            PeriodGrid.Visibility = Visibility.Visible;
                            UpdateDatesBasedOnSelectedIndexAndSlider();
                        }
                        break;
                    case 2:
                        {
                            Slider.Value = 4;
                            Slider.Minimum = 0;
                            Slider.Maximum = 4;
                            SliderGrid.Visibility = Visibility.Visible;
                            PeriodGrid.Visibility = Visibility.Visible;
                            UpdateDatesBasedOnSelectedIndexAndSlider();
                        }
                        break;
                    case 3:
                        {
                            Slider.Value = 12;
                            Slider.Minimum = 0;
                            Slider.Maximum = 12;
                            SliderGrid.Visibility = Visibility.Visible;
                            PeriodGrid.Visibility = Visibility.Visible;
                            UpdateDatesBasedOnSelectedIndexAndSlider();
                        }
                        break;
                    case 4:
                        {
                            Slider.Value = 4;
                            Slider.Minimum = 0;
                            Slider.Maximum = 4;
                            SliderGrid.Visibility = Visibility.Visible;
                            PeriodGrid.Visibility = Visibility.Visible;
                            UpdateDatesBasedOnSelectedIndexAndSlider();
                        }
                        break;
                    case 5:
                        {
                            Slider.Value = 7;
                            Slider.Minimum = 0;
                            Slider.Maximum = 7;
                            SliderGrid.Visibility = Visibility.Visible;
                            PeriodGrid.Visibility = Visibility.Visible;
                            UpdateDatesBasedOnSelectedIndexAndSlider();
                        }
                        break;
                    case 6:
                        {
                            Slider.Value = 0;
                            Slider.Minimum = 0;
                            Slider.Maximum = 0;
                            SliderGrid.Visibility = Visibility.Collapsed;
                            PeriodGrid.Visibility = Visibility.Visible;
                            ChangeFromValue(System.DateTime.Now);
                            ChangeToValue(System.DateTime.Now);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Selects the custom preset without running Presets_SelectionChanged, which would reset
        /// the dates the user just picked. It then hides the slider, which has no meaning for a
        /// custom range.
        /// </summary>
        private void SetSelectionToCustom()
        {
            Presets.SelectionChanged -= Presets_SelectionChanged;
            Presets.SelectedIndex = 6;
            Presets.SelectionChanged += Presets_SelectionChanged;
            SliderGrid.Visibility = Visibility.Collapsed;
        }

        private void From_ValueChanged(object sender, DateTimeValueChangedEventArgs e)
        {
            SetSelectionToCustom();
        }

        private void To_ValueChanged(object sender, DateTimeValueChangedEventArgs e)
        {
            SetSelectionToCustom();
        }

        /// <summary>
        /// Checking the box shows and enables the limit box and hides ShowAll; unchecking does the
        /// reverse. The null checks let these handlers run before both named elements have been
        /// assigned.
        /// </summary>
        private void ShowAllChecked(object sender, RoutedEventArgs e)
        {
            if (MaximumPictures != null && ShowAll != null)
            {
                MaximumPictures.IsEnabled = true;
                MaximumPictures.Visibility = Visibility.Visible;
                ShowAll.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowAllUnchecked(object sender, RoutedEventArgs e)
        {
            if (MaximumPictures != null && ShowAll != null)
            {
                MaximumPictures.IsEnabled = false;
                MaximumPictures.Visibility = Visibility.Collapsed;
                ShowAll.Visibility = Visibility.Visible;
            }
        }


        /// <summary>
        /// Gives the window that lies value periods before now, one period long. For index 6, day
        /// stays 0, so both ends are the current time. Any index below 1 returns null.
        /// </summary>
        private Period GetPeriod(int value)
        {
            if (Presets.SelectedIndex >= 1)
            {
                int day = 0;
                switch (Presets.SelectedIndex)
                {
                    case 1:
                        //One year
                        day = 365;
                        break;
                    case 2:
                        //Three months
                        day = 90;
                        break;
                    case 3:
                        //One month
                        day = 30;
                        break;
                    case 4:
                        //One week
                        day = 7;
                        break;
                    case 5:
                        //One day
                        day = 1;
                        break;
                }

                DateTime date = System.DateTime.Now;
                // For example, the month preset (30 days) with value 2 gives the range from now
                // minus 90 days to now minus 60 days. Value 0 gives the last 30 days up to now.
                return new Period() { from = date - TimeSpan.FromDays(day * (value + 1)), to = date - TimeSpan.FromDays(day * (value)) };
            }

            return null;
        }

        private void UpdateDatesBasedOnSelectedIndexAndSlider()
        {
            // value is how many periods back the slider points. With the month preset the maximum
            // is 12, so a slider at 10 gives value 2, and at 12 gives 0.
            int value = (int)Math.Round(Slider.Maximum - Slider.Value);

            if (Slider.Minimum != 0)
            {
                SliderMin.Text = String.Format(CultureInfo.CurrentCulture, "{0}", Slider.Minimum);
            }
            else
            {
                SliderMin.Text = String.Empty;
            }

            SliderMax.Text = String.Format(CultureInfo.CurrentCulture, "-{0}", Slider.Maximum);

            // The label is left empty at 0, the current period.
            if (value != 0)
            {
                SliderValue.Text = String.Format(CultureInfo.CurrentCulture, "-{0}", value);
            }
            else
            {
                SliderValue.Text = String.Empty;
            }

            Period period = GetPeriod(value);

            // The dates are set through the silent setters, so moving the slider keeps the
            // selected preset instead of switching to custom.
            if (period != null)
            {
                ChangeFromValue(period.from);
                ChangeToValue(period.to);
            }
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateDatesBasedOnSelectedIndexAndSlider();
        }

    }
}
