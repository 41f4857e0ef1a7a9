/*
 * Drives MainPage's filter panel (RefreshPopup), its zoom and view controls, and the settings page
 * through the harness. Each test checks both the stored SettingsData values and their effect on
 * the pictures placed after a restart. Shown names each placed picture from an Image's Tag, which
 * sits either directly in the layer or in a Pushpin's Tag when pins are on. Library builds four
 * geotagged pictures aged 1, 2, 3 and 10 days, the oldest a second copy named old.jpg. The
 * empty-cache test sets MainPage.isStarting directly to reach the refusal while loading.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ImageMap;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Xunit;

namespace Tests
{
    // The filter, the map controls and the settings page (the about page and the start: LifecycleTests).
    public class SettingsTests : IDisposable
    {
        readonly PhoneHarness h = new PhoneHarness();

        public void Dispose()
        {
            h.Dispose();
        }

        static SettingsData S => ApplicationSettings.Instance.Settings;
        T F<T>(string name) where T : FrameworkElement => (T)h.Phone.Find(name);
        Map MainMap => F<Map>("photoMap");

        // The pictures on the map, in the order placed.
        string[] Shown() => MainMap.Children.OfType<MapLayer>().SelectMany(l => l.Children)
            .Select(p => (string)((p as Pushpin)?.Tag as Image ?? (Image)p).Tag).Select(t => t.Split('.')[0]).ToArray();

        void Library()
        {
            h.AddPicture("gps_north_east.jpg", 1);
            h.AddPicture("gps_south_west.jpg", 2);
            h.AddPicture("big_endian.jpg", 3);
            // The same file again at 10 days old, so a date range can drop it while keeping the
            // others.
            h.AddPicture("gps_north_east.jpg", 10, "old.jpg");
        }

        void Restart()
        {
            h.Phone.Quit();
            h.Start();
        }

        [Fact]
        public void FilterPanelReloadsTheMapWithTheChosenPictures()
        {
            Library();
            h.Start();
            Assert.Equal(new[] { "gps_north_east", "gps_south_west", "big_endian", "old" }, Shown());
            // Preset 4 is a 7-day range (see the table below), so old.jpg drops out. The CheckBox
            // turns the count limit off, and Pins switches to numbered pushpins.
            h.Run("appbar 2", "select Presets 4", "tap RefreshPopup 0 CheckBox", "tap Pins", "tap RefreshPopup 0 refresh");
            Assert.Equal(Visibility.Visible, F<Grid>("MapGrid").Visibility);
            Assert.Equal(new[] { "gps_north_east", "gps_south_west", "big_endian" }, Shown());
            // Pushpins are numbered by their place in the list.
            Assert.Equal(new[] { "1", "2", "3" }, MainMap.Children.OfType<MapLayer>().Single().Children.Select(p => (string)((Pushpin)p).Content));
            // The count box back on, one picture: the newest inside the dates.
            h.Run("appbar 2", "tap RefreshPopup 0 CheckBox", "type MaximumPictures 1", "tap RefreshPopup 0 refresh");
            Assert.Equal(new[] { "gps_north_east" }, Shown());
            h.Run("appbar 2");
            // While the panel is open, the map grid and the app bar are hidden. Back then closes
            // the panel instead of leaving the page.
            Assert.Equal((Visibility.Collapsed, Visibility.Visible, false), (F<Grid>("MapGrid").Visibility, F<Grid>("RefreshPopup").Visibility, h.Phone.Page.ApplicationBar.IsVisible));
            h.Run("back");
            Assert.Equal((Visibility.Visible, Visibility.Collapsed), (F<Grid>("MapGrid").Visibility, F<Grid>("RefreshPopup").Visibility));
            // Cancel closes the panel and stays on MainPage.
            h.Run("appbar 2", "tap RefreshPopup 0 cancel");
            Assert.Equal((Visibility.Collapsed, "MainPage"), (F<Grid>("RefreshPopup").Visibility, h.Phone.Page.GetType().Name));
        }

        [Fact]
        public void EachPresetSetsTheSliderAndTheDatesPeriodsBack()
        {
            h.Start();
            h.Run("appbar 2");
            var slider = F<RangeBase>("Slider");
            DatePicker from = F<DatePicker>("From"), to = F<DatePicker>("To");
            // Each tuple gives a preset, the slider maximum (which is also its starting value) and
            // the period length in days. The slider counts periods back from now.
            foreach (var (preset, max, days) in new[] { (1, 10, 365), (2, 4, 90), (3, 12, 30), (4, 4, 7), (5, 7, 1) })
            {
                h.Run("select Presets " + preset);
                Assert.Equal((max, max, Visibility.Visible), (slider.Maximum, slider.Value, F<Grid>("SliderGrid").Visibility));
                Assert.Equal(days, Math.Round((to.Value - from.Value).Value.TotalDays));
                Assert.InRange((DateTime.Now - to.Value.Value).TotalMinutes, 0, 1);
                // Moving the slider to max-2 shifts the range two periods back. For preset 2 (90
                // days), value 2 of 4 ends the range 180 days ago and starts it 270 days ago, and
                // the label reads -2.
                h.Run("select Slider " + (max - 2));
                Assert.Equal(2 * days, Math.Round((DateTime.Now - to.Value.Value).TotalDays));
                Assert.Equal(3 * days, Math.Round((DateTime.Now - from.Value.Value).TotalDays));
                Assert.Equal(("-2", preset), (F<TextBlock>("SliderValue").Text, F<ListBox>("Presets").SelectedIndex));
            }
            foreach (int preset in new[] { 0, 6 })
            {
                // Presets 0 and 6 hide the slider and put both dates on the same day.
                h.Run("select Presets " + preset);
                Assert.Equal((0, Visibility.Collapsed), (slider.Maximum, F<Grid>("SliderGrid").Visibility));
                Assert.Equal(to.Value.Value.Date, from.Value.Value.Date);
            }
            // Editing a date switches the preset to custom and keeps the other date.
            h.Run("select Presets 3", "type From 2020-01-02");
            Assert.Equal((6, Visibility.Collapsed), (F<ListBox>("Presets").SelectedIndex, F<Grid>("SliderGrid").Visibility));
            // To still holds today's date from preset 3.
            Assert.Equal(DateTime.Now.Date, to.Value.Value.Date);
        }

        [Fact]
        public void OneDayCustomRangeShowsThatWholeDay()
        {
            // Four files straddle the day's bounds by one second each. Only the two inside it may
            // appear, newest first.
            DateTime day = DateTime.Today.AddDays(-5);
            foreach (var (name, at) in new[] { ("before", day.AddSeconds(-1)), ("first", day), ("last", day.AddDays(1).AddSeconds(-1)), ("after", day.AddDays(1).AddSeconds(1)) })
                File.SetLastWriteTime(h.AddPicture("gps_north_east.jpg", 0, name + ".jpg"), at);
            h.Start();
            // The same date for From and To covers that whole day, from 00:00:00 to 23:59:59.
            h.Run("appbar 2", "type From " + day.ToString("yyyy-MM-dd"), "type To " + day.ToString("yyyy-MM-dd"), "tap RefreshPopup 0 refresh");
            Assert.Equal(new[] { "last", "first" }, Shown());
        }

        [Fact]
        public void ZoomAndViewModeAreTheUsersAndTheViewIsKept()
        {
            h.AddPicture("gps_north_east.jpg", 1);
            h.AddPicture("gps_south_west.jpg", 2);
            h.Start();
            var page = (MainPage)h.Phone.Page;
            double zoom = MainMap.ZoomLevel;
            Assert.False(page.stopAnimation);
            // appbar 3 zooms in one level and sets stopAnimation. Each appbar 0 zooms out one
            // level.
            h.Run("appbar 3");
            Assert.Equal((zoom + 1, true), (MainMap.ZoomLevel, page.stopAnimation));
            h.Run("appbar 0", "appbar 0");
            Assert.Equal(zoom - 1, MainMap.ZoomLevel);
            // The menu item is labelled with the mode it switches to. The choice is saved as View
            // and reapplied at the next start.
            Assert.Contains("menu 0: Aerial View", h.Run("menu 0"));
            Restart();
            Assert.Equal((1, "AerialMode"), (S.View, MainMap.Mode.GetType().Name));
            Assert.Contains("menu 0: Road View", h.Run("menu 0"));
            Assert.IsType<RoadMode>(MainMap.Mode);
        }

        [Fact]
        public void SettingsPageStoresTheChoicesAndTheyTakeEffect()
        {
            Library();
            h.AddPicture("no_exif.jpg", 4);
            h.Start();
            h.Run("menu 1");
            // The values a fresh install shows.
            Assert.Equal((0, 0, "100", true, true, false), (F<ListPicker>("DefaultView").SelectedIndex, F<ListPicker>("LocationFormat").SelectedIndex,
                F<TextBox>("MaximumPictures").Text, F<RadioButton>("Photos").IsChecked.Value, F<RadioButton>("SavedPictures").IsChecked.Value, F<ToggleSwitch>("DisplayUnknown").IsChecked.Value));
            // Tapping LayoutRoot 1 leaves the page; the next assertion finds MainPage. For "4a" a
            // message box appears, and the stored count ends as 4.
            string o = h.Run("select DefaultView 1", "select LocationFormat 2", "tap DisplayUnknown", "tap AllowAds", "type MaximumPictures 4a", "tap Pins",
                "tap CameraRoll", "tap DisplaySkyDriveThumbnails", "tap LayoutRoot 1");
            Assert.Contains("MessageBox: Please enter a valid positive number", o);
            Assert.Equal("MainPage", h.Phone.Page.GetType().Name);
            Assert.Equal((1, 2, true, false, 4, true, 1, false), (S.View, S.Format, S.DisplayUnknown, S.AllowGps, S.MaximumPictures, S.ShowPins, S.SaveTo, S.DisplaySkyDriveThumbnails));
            Restart();
            Assert.IsType<AerialMode>(MainMap.Mode);
            // With the count at 4 and DisplayUnknown on, the 10-day-old old.jpg is cut and no_exif
            // comes fourth. With ShowPins on, every child is a Pushpin.
            Assert.Equal(new[] { "gps_north_east", "gps_south_west", "big_endian", "no_exif" }, Shown());
            Assert.All(MainMap.Children.OfType<MapLayer>().Single().Children, p => Assert.IsType<Pushpin>(p));
            h.Run("menu 1");
            Assert.Equal((1, 2, "4", true, false), (F<ListPicker>("DefaultView").SelectedIndex, F<ListPicker>("LocationFormat").SelectedIndex,
                F<TextBox>("MaximumPictures").Text, F<RadioButton>("CameraRoll").IsChecked.Value, F<ToggleSwitch>("AllowAds").IsChecked.Value));
            // The EXIF page formats coordinates and opens the save picker as set.
            h.Run("back", "tap photoMap 0");
            // If the tap leaves MainPage showing, SelectOne 0 picks the first entry to reach the
            // EXIF page.
            if (h.Phone.Page is MainPage)
                h.Run("tap SelectOne 0");
            // Format 2 prints latitude as decimal degrees, the same text a DDDDDDD Latitude gives.
            Assert.Equal(new GPSCalculator.Latitude(48.8584, GPSCalculator.GPSLocation.EntryType.DDDDDDD).ToString(),
                App.ViewModel.Location.First(i => i.Key == MainViewModel.LatitudeKey).Value);
            h.Run("appbar 2");
            // The save panel preselects the CameraRoll choice stored as SaveTo.
            Assert.True(F<RadioButton>("CameraRoll").IsChecked.Value);
        }

        [Fact]
        public void SettingsFallBackOnInvalidValues()
        {
            h.Start();
            // Opening the settings page resets out-of-range indices to 0, 0 and 2. SaveTo 2 is the
            // SkyDrive radio.
            S.View = 5;
            S.Format = -3;
            S.SaveTo = 9;
            h.Run("menu 1");
            Assert.Equal((0, 0, 2), (S.View, S.Format, S.SaveTo));
            Assert.True(F<RadioButton>("SkyDrive").IsChecked.Value);
            // Zero, empty text and a number beyond int range are each replaced by
            // DefaultMaximumPictures once the page is left and reopened.
            foreach (string text in new[] { "0", "", "99999999999" })
            {
                S.MaximumPictures = 7;
                h.Run("type MaximumPictures " + text, "back", "menu 1");
                Assert.Equal(SettingsData.DefaultMaximumPictures, S.MaximumPictures);
            }
        }

        [Fact]
        public void EmptyCacheAsksClearsAndRefusesWhileLoading()
        {
            h.AddPicture("gps_north_east.jpg", 1);
            h.Start();
            h.Run("menu 1");
            // Cancelling the confirmation keeps the one cached tag.
            string o = h.Run("answer cancel", "tap SettingsPivot 0 Empty cache");
            Assert.Single(ApplicationCache.Instance.Data.Tags);
            o = h.Run("tap SettingsPivot 0 Empty cache");
            Assert.Contains("Loading image cache emptied", o);
            Assert.Empty(ApplicationCache.Instance.Data.Tags);
            // With isStarting set, as while the map loads, the cache is refused and an error box
            // appears. The flag is static, so it is cleared straight after to keep it from
            // reaching later tests.
            MainPage.isStarting = true;
            ApplicationCache.Instance.Data.Tags.Add("x");
            o = h.Run("tap SettingsPivot 0 Empty cache");
            MainPage.isStarting = false;
            Assert.Contains("MessageBox: Error: No photos found", o);
            Assert.Single(ApplicationCache.Instance.Data.Tags);
        }
    }
}
