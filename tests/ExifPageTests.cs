/*
 * Drives the app's Exif page through a PhoneHarness. Each test adds pictures or writes files under
 * the harness root, starts the app, and runs scripted steps such as tap, type, select, appbar,
 * menu, choose and back, then searches the screen text they return. Find fetches named elements,
 * message boxes show up in that text in the form Box builds, and their answers are queued in
 * MessageBox.Answers. Some checks reach past the UI by reflection: Priv reads the current Exif
 * page's private fields and Call runs its private methods, which works only while that page is
 * current.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ExifLibrary;
using ImageMap;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Xunit;
using R = ImageMap.AppResources;
using VM = ImageMap.MainViewModel;

namespace Tests
{
    // The EXIF page opened from the map or the picker, edited, saved, shown full screen.
    public class ExifPageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own harness, freed in
        /// Dispose.
        /// </summary>
        readonly PhoneHarness h = new PhoneHarness();

        public void Dispose() => h.Dispose();

        static string Fixture(string name) => Path.Combine(PhoneHarness.Data, name);
        T Find<T>(string name) => (T)(object)h.Phone.Find(name);
        const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// A wrong field name makes GetField return null and the read then throws; the cast to the
        /// page's type fails unless an Exif page is current.
        /// </summary>
        object Priv(string field) => typeof(Exif).GetField(field, Own).GetValue(h.Phone.Page);
        JpegUserInfo Edits => (JpegUserInfo)Priv("_jpegNew");
        /// <summary>
        /// Exceptions thrown by the invoked method arrive wrapped in a TargetInvocationException.
        /// </summary>
        static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Own).Invoke(o, args);
        static string Box(string caption, string text) => "MessageBox: " + caption + ": " + text;
        /// <summary>
        /// Single demands exactly one pin; four decimals give, for example, 48.8584,2.2945.
        /// </summary>
        string Pin() { var g = Find<Map>("exifMap").Children.OfType<Pushpin>().Single().Location; return $"{g.Latitude:0.####},{g.Longitude:0.####}"; }
        /// <summary>
        /// Keeps the part of each strip item's tag before the first '-', such as a.jpg.
        /// </summary>
        string[] Strip() => Find<ListBox>("SelectOne").Items.Cast<SelectImageItemViewModel>().Select(i => i.Tag.Split('-')[0]).ToArray();

        // Opens a file with the app-bar picker's chooser or camera.
        string Pick(string file, string tile = "Pictures") => h.Run("appbar 1", "choose " + file, "tap SelectGrid 0 " + tile);

        // a.jpg (Paris, all tags) alone, opened from the map.
        void OpenParis()
        {
            h.AddPicture("gps_north_east.jpg", 1, "a.jpg");
            h.Start();
            h.Run("tap photoMap 0");
        }

        // A fixture whose SOF marker says w x ht pixels.
        static byte[] Sized(string fixture, int w, int ht)
        {
            byte[] b = File.ReadAllBytes(Fixture(fixture));
            // Finds the SOF0 marker followed by a zero length high byte. Past the two marker
            // bytes, two length bytes and one precision byte, height then width sit big-endian at
            // i + 5 to i + 8, so a width of 1000 becomes 0x03, 0xE8. The BitmapSource stub takes
            // its pixel size from these bytes.
            int i = b.AsSpan().IndexOf(new byte[] { 0xFF, 0xC0, 0 });
            (b[i + 5], b[i + 6], b[i + 7], b[i + 8]) = ((byte)(ht >> 8), (byte)ht, (byte)(w >> 8), (byte)w);
            return b;
        }

        [Fact]
        public void MapOpensAPictureOrTheChooserStrip()
        {
            // a.jpg and b.jpg share one fixture and so one place; c.jpg lies elsewhere.
            h.AddPicture("gps_south_west.jpg", 1, "c.jpg");
            h.AddPicture("gps_north_east.jpg", 2, "a.jpg");
            h.AddPicture("gps_north_east.jpg", 3, "b.jpg");
            h.Start();
            // A lone picture opens its page directly, while a place holding two opens the chooser
            // strip.
            Assert.Contains("EXIF 'c'", h.Run("tap photoMap 0"));
            h.Run("back", "tap photoMap 1");
            var strip = Find<Popup>("ContextMenuPopup");
            Assert.True(strip.IsOpen);
            Assert.Equal(new[] { "a.jpg", "b.jpg" }, Strip().OrderBy(t => t));
            h.Run("tap ContextMenuPopup 0 cancel");
            Assert.False(strip.IsOpen);
            h.Run("tap photoMap 2", "back");
            Assert.False(strip.IsOpen);
            h.Run("tap photoMap 1");
            // The strip is not sorted, so the chosen name is read from it rather than assumed.
            string chosen = Strip()[1].Replace(".jpg", "");
            // This page starts while the view model holds c's rows: no error boxes.
            string screen = h.Run("tap SelectOne 1");
            Assert.Contains("EXIF '" + chosen + "'", screen);
            Assert.DoesNotContain("MessageBox", screen);
            // With pins even a lone pin opens the strip.
            ApplicationSettings.Instance.Settings.ShowPins = true;
            h.Phone.Quit();
            h.Start();
            h.Run("tap photoMap 0");
            Assert.True(Find<Popup>("ContextMenuPopup").IsOpen);
            Assert.Equal(new[] { "c.jpg" }, Strip());
        }

        [Fact]
        public void PageShowsThePictureItsPinItsListsAndTheCameraSearch()
        {
            h.AddPicture("gps_north_east.jpg", 1, "a.jpg");
            h.Start();
            ApplicationSettings.Instance.Settings.Format = 2;
            h.Run("tap photoMap 0");
            var photo = Find<Image>("Photo").Source;
            // photo ?? new object() makes a null Photo source fail rather than match six null
            // thumbnails.
            Assert.All(Enumerable.Range(1, 6), i => Assert.Same(photo ?? new object(), Find<Image>("Thumbnail0" + i).Source));
            // The map sits two levels under Pivot item 1.
            Assert.Same(Find<Pivot>("Pivot").Items[1], ((FrameworkElement)Find<Map>("exifMap").Parent).Parent);
            Assert.Equal("48.8584,2.2945", Pin());
            string screen = h.Run("select Pivot 2");
            Assert.All(new[] { "48.8584°", "2.2945°", "35.5" }, v => Assert.Contains("TextBox \"" + v + "\"", screen));
            Assert.Contains("TextBlock \"GPSAltitude\"", h.Run("select Pivot 7"));
            // The Full list has one row per property the library reads from the file.
            Assert.Equal(ImageFile.FromFile(Fixture("gps_north_east.jpg")).Properties.Count, App.ViewModel.Full.Count);
            // Scroll hints: 8 graphics, 5 description, 7 camera, 32 full rows.
            Assert.Equal(new[] { "", "", R.ScrollForMore, R.ScrollForMore }, new[] { 3, 4, 5, 6 }.Select(n => Find<TextBlock>("More0" + n).Text));
            // The camera search joins make and model with an escaped space.
            Assert.Equal("http://www.bing.com/search?q=TestCam%20TC-1", Find<WebBrowser>("cameraBrowser").Source.OriginalString);
            // No make or model: "no camera info" in the theme's colours.
            Pick(Fixture("no_exif.jpg"));
            var web = Find<WebBrowser>("cameraBrowser");
            Assert.Null(web.Source);
            Assert.Contains("bgcolor='#000000' text='#FFFFFF'><b>" + R.SorryNoCameraInfo, web.Html);
        }

        [Fact]
        public void UnreadableExifShowsTheNoInfoPage()
        {
            byte[] b = File.ReadAllBytes(Fixture("gps_north_east.jpg"));
            // The TIFF header begins six bytes past the Exif marker with a two-byte order mark (II
            // or MM), and XX is neither.
            int i = System.Text.Encoding.ASCII.GetString(b).IndexOf("Exif\0\0") + 6;
            b[i] = b[i + 1] = (byte)'X'; // a damaged TIFF header
            string bad = Path.Combine(h.Root, "bad.jpg");
            File.WriteAllBytes(bad, b);
            h.Start();
            string screen = Pick(bad);
            Assert.Contains(Box(R.Error, R.FailedToReadExif), screen);
            Assert.Equal("Collapsed Visible", Find<Pivot>("Pivot").Visibility + " " + Find<FrameworkElement>("NoInfo").Visibility);
            var vm = App.ViewModel;
            // Two Picture rows come first, the name and N/A, then two Graphics rows that keep
            // their values though the Exif failed.
            Assert.Equal(new[] { "bad", R.NA, "16", "16" }, vm.Picture.Take(2).Concat(vm.Graphics).Select(r => r.Value));
            Assert.All(vm.Location.Concat(vm.Description), r => Assert.Equal(R.NA, r.Value));
            Assert.Contains("TextBlock \"N/A\"", screen);
            Assert.Contains("appbar 2: Save (disabled)", screen);
            // Back from the chooser, the phone may hand the picture to a new page before that page has loaded.
            var page = new Exif();
            // OpenPhoto runs before RaiseLoaded here, and NoInfo must still end up visible.
            page.OpenPhoto(File.OpenRead(bad), "bad");
            page.RaiseLoaded();
            Assert.Equal(Visibility.Visible, ((FrameworkElement)page.FindName("NoInfo")).Visibility);
        }

        [Fact]
        public void TypedValuesAreTakenAndLeavingWithEditsAsksFirst()
        {
            OpenParis();
            // N 10 30 0 is 10 + 30/60 = 10.5, and W 20 15.5 is -(20 + 15.5/60) = -20.2583; the pin
            // moves at once.
            h.Run("select Pivot 2", "type LocationListBox 0 N 10 30 0", "type LocationListBox 1 W 20 15.5");
            Assert.Equal("10.5,-20.2583", Pin());
            h.Run("type LocationListBox 0 -12.25", "type LocationListBox 2 100", "select Pivot 3", "type PictureListBox 0 renamed", "select Pivot 5");
            h.Run("dsacn".Select((c, i) => $"type DescriptionListBox {i} {c}").ToArray());
            var n = Edits;
            // Latitude took the plain decimal -12.25, while longitude keeps the earlier
            // -20.258333.
            Assert.Equal((-12.25f, -20.258333f, 100f), (n.Latitude.Value, n.Longitude.Value, n.Altitude.Value));
            Assert.Equal(new[] { "renamed", "d", "s", "a", "c", "n" }, new[] { n.Name, n.Description, n.Software, n.Artist, n.Copyright, n.Comment });
            // The queued Cancel answers the leave warning, so the page stays; the second menu 3
            // has no answer queued and leaves.
            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            Assert.Contains(Box(R.Warning, R.ConfirmLeavingPage), h.Run("menu 3"));
            Assert.IsType<Exif>(h.Phone.Page);
            h.Run("menu 3");
            Assert.IsType<MainPage>(h.Phone.Page);
        }

        [Fact]
        public void UpdateExifRefusesInvalidValuesAndClearsOnBlank()
        {
            OpenParis();
            var n = Edits;
            string Edit(string key, string text, bool typing = false)
            {
                // Clears the output so only this edit's message boxes come back; the TextBox's Tag
                // names the row that UpdateExif updates.
                h.Output.GetStringBuilder().Clear();
                Call(h.Phone.Page, "UpdateExif", new TextBox { Tag = key, Text = text }, typing);
                return h.Output.ToString();
            }
            Edit(VM.AltitudeKey, "35.5"); // the file's value: no change
            Edit(VM.LatitudeKey, "S 33 52.5", true); // half typed: ignored until committed
            // 91 is past a latitude's 90 degree limit, and 200 past a longitude's 180.
            Assert.Contains(Box(R.Error, R.NotValidLatitude), Edit(VM.LatitudeKey, "91"));
            Assert.Contains(Box(R.Error, R.NotValidLongitude), Edit(VM.LongitudeKey, "E 200 0 0"));
            Assert.Contains(Box(R.Error, R.NotValidAltitude), Edit(VM.AltitudeKey, "high"));
            // Neither the unchanged altitude, the half-typed latitude nor the refused values
            // touched the edits, and changesMade stays false.
            Assert.Equal((48.8584f, 2.2945f, 35.5f, false), (n.Latitude.Value, n.Longitude.Value, n.Altitude.Value, (bool)Priv("changesMade")));
            foreach (string key in new[] { VM.LatitudeKey, VM.LongitudeKey, VM.AltitudeKey, VM.ArtistKey })
                Assert.Equal("", Edit(key, " "));
            Assert.Equal((null, null, null, null, true), (n.Latitude, n.Longitude, n.Altitude, n.Artist, (bool)Priv("changesMade")));
            // With no latitude or longitude the map shows no pin.
            Assert.Empty(Find<Map>("exifMap").Children.OfType<Pushpin>());
        }

        [Fact]
        public void UpdateToExifReportsOnlyRealChanges()
        {
            OpenParis();
            var n = Edits;
            // _jpeg's ExifInfo is the object UpdateToExif writes the edits into.
            var exif = ((JpegRuntimeInfo)Priv("_jpeg")).Exif;
            Func<bool> update = () => (bool)Call(h.Phone.Page, "UpdateToExif");
            // Right after opening, the edits match the file, so nothing is reported.
            Assert.False(update());
            n.Name = "A"; // the same name, ignoring case
            Assert.False(update());
            n.Name = "b";
            Assert.True(update());
            (n.Name, n.Artist, n.Latitude) = (null, "Cy", null);
            // Clearing the name, setting an artist and clearing the latitude count as a change:
            // the artist is written and the latitude removed.
            Assert.True(update());
            Assert.Equal(("Cy", null), (exif.ExifArtist, exif.ExifLatitude));
            // A repeat with nothing new reports false.
            Assert.False(update());
        }

        [Fact]
        public void SaveWritesTheEditedJpegUnderANewNameOpensItAndStopsAtTheLimit()
        {
            OpenParis();
            var settings = ApplicationSettings.Instance.Settings;
            (settings.SaveTo, settings.NumberOfSaves) = (1, 5);
            // With SaveTo 1 and five saves counted, saves six and seven go through and the eighth
            // is refused.
            h.Run("select Pivot 5", "type DescriptionListBox 0 Louvre");
            // At five saves the save screen opens with a warning first.
            Assert.Contains(Box(R.Warning, R.MaxSavesLimitWarning), h.Run("appbar 2"));
            Assert.Equal(("a", true), (Find<TextBox>("FileName").Text, Find<RadioButton>("CameraRoll").IsChecked == true));
            Assert.Contains(Box(R.Error, R.pleaseenterdifferentname), h.Run("type FileName A.png", "tap SaveButton")); // any extension or case
            Assert.Contains(Box(R.Error, R.pleaseentervalidfilename), h.Run("type FileName", "tap SaveButton"));
            string screen = h.Run("type FileName louvre", "tap SaveButton");
            Assert.Contains(Box(R.Information, R.ImageSaved), screen);
            Assert.Contains("EXIF 'louvre'", screen);
            // The file is saved under the typed name, with no extension, in the Camera Roll album
            // folder, and the count goes from 5 to 6.
            var saved = new ExifInfo(ImageFile.FromFile(Path.Combine(h.Album("Camera Roll"), "louvre")));
            Assert.Equal(("Louvre", 48.8584f, 6), (saved.ExifDescription, saved.ExifLatitude.Value, settings.NumberOfSaves));
            Assert.Contains(R.pleaseenterdifferentname, h.Run("appbar 2", "tap SavedPictures", "type FileName LOUVRE", "tap SaveButton")); // any album
            h.Run("type FileName copy", "tap SaveButton");
            Assert.Equal("Louvre", new ExifInfo(ImageFile.FromFile(Path.Combine(h.Album("Saved Pictures"), "copy"))).ExifDescription);
            Assert.Equal(7, settings.NumberOfSaves);
            // The free edition's eighth save is refused.
            Assert.Contains(Box(R.Sorry, R.MaxSavesLimitReached), h.Run("appbar 2"));
            // No popup stays open after the refusal.
            Assert.Empty(Popup.OpenPopups);
        }

        [Fact]
        public void ChooserAndCameraOpenTheReturnedPicture()
        {
            h.Start();
            // The picker counts as open while any open popup holds a SelectPicture.
            Func<bool> pickerOpen = () => Popup.OpenPopups.Any(p => p.Child is SelectPicture);
            h.Run("appbar 1");
            Assert.True(h.Phone.Page is Exif && pickerOpen());
            h.Run("tap SelectGrid 0 Pictures"); // cancelled
            Assert.True(pickerOpen());
            Assert.Contains("EXIF 'big_endian'", h.Run("choose " + Fixture("big_endian.jpg"), "tap SelectGrid 0 Pictures"));
            Assert.False(pickerOpen());
            Assert.Contains("EXIF 'gps_south_west'", Pick(Fixture("gps_south_west.jpg"), "Camera"));
        }

        [Fact]
        public void FullScreenFitsAndCentresTheScaledPicture()
        {
            string tall = Path.Combine(h.Root, "tall.jpg"), wide = Path.Combine(h.Root, "wide.jpg");
            File.WriteAllBytes(tall, Sized("gps_south_west.jpg", 1000, 2000));
            File.WriteAllBytes(wide, Sized("big_endian.jpg", 3000, 2000));
            h.Start();
            Pick(tall);
            h.Run("tap Photo");
            Assert.IsType<FullScreen>(h.Phone.Page);
            var (sv, border) = (Find<ScrollViewer>("sv"), Find<Border>("border"));
            // Fit width: 1000x2000 at 0.48 is 480x960, centred in 800 high: (960 - 800) / 2.
            Assert.Equal((480.0, 960.0, 80.0), (border.Width, border.Height, sv.VerticalOffset));
            h.Run("doubletap sv");
            // A double tap switches to fit height: 1000x2000 at 0.4 is 400x800, which fills the
            // 800 height, so the offset is 0.
            Assert.Equal((400.0, 800.0, 0.0), (border.Width, border.Height, sv.VerticalOffset));
            h.Run("back");
            Pick(wide);
            h.Run("tap Photo", "doubletap sv");
            // Fit height: 3000x2000 at 0.4 is 1200x800, centred in 480 wide: (1200 - 480) / 2.
            Assert.Equal((1200.0, 360.0), (Find<Border>("border").Width, Find<ScrollViewer>("sv").HorizontalOffset));
        }

        [Fact]
        public void FormatBytesUsesTheLargestUnitBelowTheValue()
        {
            // A unit is used only above it: 1024 stays 1024 Bytes, 1025 shows as 1 KiB, 1536 as
            // 1.5 KiB, and 1 << 20 = 1048576 as 1024 KiB rather than 1 MiB.
            Assert.Equal(new[] { "0 Bytes", "1 Bytes", "2 Bytes", "1024 Bytes", "1 KiB", "1.5 KiB", "1024 KiB", "5 MiB", "3 GiB" },
                new long[] { 0, 1, 2, 1024, 1025, 1536, 1 << 20, 5 << 20, 3L << 30 }.Select(VM.FormatBytes));
        }

        [Fact]
        public void LoadDataGroupsThePicturesFactsWithAndWithoutGps()
        {
            // Drops the cached settings instance before a view model is built outside the harness.
            ApplicationSettings.instance = null;
            var vm = new VM();
            var date = new DateTime(2020, 1, 2, 3, 4, 5);
            JpegRuntimeInfo Jpeg(string f) => new JpegRuntimeInfo(File.OpenRead(Fixture(f)), f, "Album", date);
            vm.LoadData(Jpeg("gps_north_east.jpg"));
            // Location rows show hemisphere, degrees, minutes and seconds to four decimals; the
            // altitude is plain.
            Assert.Equal(new[] { "N 48° 51' 30.2344\"", "E 2° 17' 40.2004\"", "35.5" }, vm.Location.Select(r => r.Value));
            Assert.Equal(new[] { "gps_north_east", "Album", "1.27 KiB", "16", "16" }, vm.Picture.Concat(vm.Graphics.Take(2)).Select(r => r.Value));
            // Camera's first row is the Exif date taken, not the date passed in.
            Assert.Equal((new DateTime(2012, 5, 17, 14, 30, 0).ToString(), "Eiffel tower"), (vm.Camera[0].Value, vm.Description[0].Value));
            vm.LoadData(Jpeg("no_exif.jpg"));
            // Without GPS the location rows are empty and editable.
            Assert.All(vm.Location, r => Assert.Equal(("", false), (r.Value, r.ReadOnly)));
            Assert.All(vm.Description, r => Assert.Null(r.Value));
            // Without Exif the only camera row is the date passed to JpegRuntimeInfo.
            Assert.Equal(date.ToString(), vm.Camera.Single().Value);
            Assert.Empty(vm.Full);
        }
    }
}
