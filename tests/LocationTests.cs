/*
 * Exercises the location part of the Exif page. A picture from the harness library is opened on
 * the map pivot, and its pin is then moved by tapping the map, by a text search, or by the
 * watcher's current position. Each move must update the single pushpin, the
 * latitude/longitude/altitude rows of App.ViewModel.Location and the search status text, and must
 * mark the page as changed. The position the watcher reports comes from the static
 * GeoCoordinateWatcher.HostLocation. Private watcher fields on the page are read by reflection to
 * check when tracking stops.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using ImageMap;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Microsoft.Phone.Controls.Maps;
using Xunit;

namespace Tests
{
    // Location on the EXIF page: tap the map, search a place, the current GPS position; saving writes it.
    public class LocationTests : IDisposable
    {
        readonly PhoneHarness h = new PhoneHarness();

        public void Dispose()
        {
            // HostLocation is static, so leaving it set would leak a position into later tests.
            GeoCoordinateWatcher.HostLocation = null;
            h.Dispose();
        }

        // Opens the picture's EXIF page as MainPage does, on the map pivot; the first-run prompt gets `allowGps`.
        void Open(string fixture, bool allowGps = true, int format = 0)
        {
            h.AddPicture(fixture, 1);
            // Queued before Start because the first-run location prompt appears while starting.
            MessageBox.Answers.Enqueue(allowGps ? MessageBoxResult.OK : MessageBoxResult.Cancel);
            h.Start();
            // Set after Start because Start drops the settings singleton and reloads it. Format 2
            // shows decimal degrees and the default 0 shows degrees, minutes and seconds, as the
            // rows asserted below show.
            ApplicationSettings.Instance.Settings.Format = format;
            var pic = new Microsoft.Xna.Framework.Media.MediaLibrary().Pictures.First();
            // The tag is URL-encoded so it arrives as a single query value.
            h.Phone.App.RootFrame.Navigate(new Uri("/Exif.xaml?imagename=" + System.Net.HttpUtility.UrlEncode(Exif.GetPictureTag(pic)), UriKind.Relative));
            h.Phone.Pump();
            h.Run("select Pivot 1");
        }

        Map ExifMap { get { return (Map)h.Phone.Find("exifMap"); } }

        (double, double, string) Pin()
        {
            // Single() also proves a move replaces the pin rather than adding another. Positions
            // are rounded to four decimals to match the expected points.
            Pushpin p = ExifMap.Children.OfType<Pushpin>().Single();
            return (Math.Round(p.Location.Latitude, 4), Math.Round(p.Location.Longitude, 4), (string)p.Content);
        }

        static string[] Rows() { return App.ViewModel.Location.Select(i => i.Value).ToArray(); }

        string Status() { return ((TextBlock)h.Phone.Find("SearchStatus")).Text; }

        // The page counts as changed when leaving it asks first.
        void AssertChanged()
        {
            // menu 3 tries to leave and cancel keeps the test on the page. The confirmation text
            // appears only if something changed.
            Assert.Contains(AppResources.ConfirmLeavingPage, h.Run("answer cancel", "menu 3"));
        }

        [Fact]
        public void TapOnTheMapSetsTheTappedPointAndNamesIt()
        {
            Open("gps_north_east.jpg", format: 2);
            h.Run("tap exifMap");
            // A plain tap lands on the picture's own position, so the pin stays in place but is
            // relabelled with the nearby place, and the altitude row reads 33.
            Assert.Equal((48.8584, 2.2945, AppResources.NewLocatioNear + " Eiffel Tower"), Pin());
            Assert.Equal(new[] { "48.8584°", "2.2945°", "33" }, Rows());
            AssertChanged();
            // Far from every listed place: the label gives the coordinates as the list shows them, altitude 0.
            h.Run("appbar 0", "appbar 0", "appbar 0", "appbar 0", "appbar 0");
            GeoCoordinate at = ExifMap.ViewportPointToLocation(new Point(10, 20));
            h.Run("tap exifMap 10,20");
            string[] rows = Rows();
            Assert.Equal((Math.Round(at.Latitude, 4), Math.Round(at.Longitude, 4), string.Format(AppResources.NewLocationAt, rows[0] + ", " + rows[1])), Pin());
            // A point at the top left of the view lies north-west of the picture.
            Assert.True(at.Latitude > 48.9 && at.Longitude < 2.2);
            Assert.Equal("0", rows[2]);
        }

        [Fact]
        public void SearchMovesThePinToThePlaceAndSaveWritesIt()
        {
            Open("gps_north_east.jpg");
            string before = Status();
            // A query of only spaces leaves the status untouched.
            h.Run("type SearchInput  ", "tap SearchButton");
            Assert.Equal(before, Status());
            h.Run("type SearchInput Atlantis", "tap SearchButton");
            // An unmatched name leaves the pin on the picture's location.
            Assert.Equal(AppResources.NotFound + " " + AppResources.TapToSetNewLocation, Status());
            Assert.Equal((48.8584, 2.2945, "gps_north_east"), Pin());
            h.Run("type SearchInput louvre", "tap SearchButton");
            Assert.Equal((48.8606, 2.3376, AppResources.NewLocatioNear + " Louvre Museum"), Pin());
            Assert.Equal(AppResources.TapToSetNewLocation, Status());
            // Format 0 prints degrees, minutes and seconds: 0.8606° is 51.636', and 0.636' is
            // 38.16". The found place brings altitude 35.
            Assert.Equal(new[] { "N 48° 51' 38.16\"", "E 2° 20' 15.36\"", "35" }, Rows());
            AssertChanged();
            // appbar 2 opens the save panel, and SavedPictures sends the file to that album.
            string shown = h.Run("appbar 2", "type FileName moved", "tap SavedPictures", "tap SaveButton");
            Assert.Contains("MessageBox: " + AppResources.Information, shown);
            // The saved JPEG is read back with MetadataExtractor to check that the GPS tags,
            // altitude included, were written.
            var gps = ImageMetadataReader.ReadMetadata(System.IO.Directory.GetFiles(h.Album("Saved Pictures")).Single()).OfType<GpsDirectory>().Single();
            GeoLocation g = gps.GetGeoLocation();
            Assert.Equal((48.8606, 2.3376, 35.0), (Math.Round(g.Latitude, 4), Math.Round(g.Longitude, 4), gps.GetRational(GpsDirectory.TagAltitude).ToDouble()));
        }

        [Fact]
        public void CurrentLocationAsksForGpsThenPlacesThePin()
        {
            // Set before Open so the watcher has a fix once GPS is allowed.
            GeoCoordinateWatcher.HostLocation = new GeoCoordinate(51.5, -0.12);
            Open("gps_north_east.jpg", allowGps: false);
            // The first-run prompt was cancelled, so the button asks again. Cancelling leaves
            // AllowGps false and the pin unmoved.
            Assert.Contains("MessageBox: " + AppResources.Location, h.Run("answer cancel", "tap GetCurrentLocationButton"));
            Assert.False(ApplicationSettings.Instance.Settings.AllowGps);
            Assert.Equal((48.8584, 2.2945, "gps_north_east"), Pin());
            Assert.Contains("MessageBox: " + AppResources.Location, h.Run("answer ok", "tap GetCurrentLocationButton"));
            Assert.True(ApplicationSettings.Instance.Settings.AllowGps);
            // After ok the pin takes the host position and the button is enabled again.
            Assert.Equal((51.5, -0.12, AppResources.NewLocatioNear + " Big Ben"), Pin());
            Assert.Equal(AppResources.TapToSetNewLocation, Status());
            Assert.True(((Button)h.Phone.Find("GetCurrentLocationButton")).IsEnabled);
            AssertChanged();
        }

        /// <summary>
        /// Holds the watcher from the last WatchStatuses call so later asserts can check whether it
        /// is still running.
        /// </summary>
        GeoCoordinateWatcher watcher;
        /// <summary>
        /// Reads a watcher's private started flag by reflection.
        /// </summary>
        static bool Running(object watcher) { return (bool)typeof(GeoCoordinateWatcher).GetField("started", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(watcher); }

        // Clicks "here" and records what the page shows after each status the watcher reports.
        List<string> WatchStatuses()
        {
            var seen = new List<string>();
            ((Button)h.Phone.Find("GetCurrentLocationButton")).PerformClick();
            // The page's private localWatcher is read right after the click and subscribed to.
            // Each record is queued on the dispatcher and run by Pump, so it pairs a status with
            // the text the page shows at that point.
            watcher = (GeoCoordinateWatcher)typeof(Exif).GetField("localWatcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Phone.Page);
            watcher.StatusChanged += (s, e) => Deployment.Current.Dispatcher.BeginInvoke(() => seen.Add(e.Status + ": " + Status()));
            h.Phone.Pump();
            return seen;
        }

        // NoData (poor signal) can't arise: the stand-in GPS is either off (no host position) or has a fix.
        [Fact]
        public void WatcherStatusesShowOnThePage()
        {
            Open("gps_north_east.jpg");
            // With no host position the watcher reports Disabled. An error box appears, the button
            // is enabled again and the pin stays.
            Assert.Equal(new[] { "Disabled: " + AppResources.GPSDisabled }, WatchStatuses());
            Assert.Contains("MessageBox: " + AppResources.Error + ": " + AppResources.GPSServiceDisabled, h.Output.ToString());
            Assert.True(((Button)h.Phone.Find("GetCurrentLocationButton")).IsEnabled);
            Assert.Equal((48.8584, 2.2945, "gps_north_east"), Pin());
            GeoCoordinateWatcher.HostLocation = new GeoCoordinate(-33.8568, 151.2153);
            Assert.Equal(new[] { "Initializing: " + AppResources.GPSInit, "Ready: " + AppResources.TapToSetNewLocation }, WatchStatuses());
            Assert.Equal((-33.8568, 151.2153, AppResources.NewLocatioNear + " Sydney Opera House"), Pin());
            // The GPS runs only until the position is taken, or until the page is left.
            Assert.False(Running(watcher));
            // With the GPS off again, both the watcher started by the click and the page's watcher
            // field keep running until back leaves the page.
            GeoCoordinateWatcher.HostLocation = null;
            WatchStatuses();
            object adWatcher = typeof(Exif).GetField("watcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Phone.Page);
            Assert.True(Running(watcher) && Running(adWatcher));
            h.Run("back");
            Assert.False(Running(watcher) || Running(adWatcher));
        }
    }
}
