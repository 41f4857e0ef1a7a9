/*
 * Checks what the main map shows after start. A library of geotagged, untagged and non-picture
 * files goes into the Camera Roll with given ages, and the pin positions on photoMap are read back
 * rounded to four decimals. Restart changes a setting, then quits and starts again so the setting
 * is read at start. The last test round-trips SettingsData and CacheData through
 * CustomBinarySerializer.
 */
using System;
using System.IO;
using System.Linq;
using ImageMap;
using Microsoft.Phone.Controls.Maps;
using Xunit;

namespace Tests
{
    // The photo map as the phone starts it.
    public class MapTests : IDisposable
    {
        readonly PhoneHarness h = new PhoneHarness();

        public void Dispose()
        {
            h.Dispose();
        }

        void AddLibrary()
        {
            // The ages set the order, newest first: gps_north_east (1 day), gps_south_west,
            // big_endian, no_exif.
            h.AddPicture("gps_south_west.jpg", 2);
            h.AddPicture("gps_north_east.jpg", 1);
            h.AddPicture("big_endian.jpg", 3);
            h.AddPicture("no_exif.jpg", 4);
            // A .jpg that is not an image gets no pin, even when unknown pictures are shown.
            File.WriteAllText(Path.Combine(h.Album("Camera Roll"), "notes.jpg"), "not a picture");
        }

        string[] Pins()
        {
            var map = (Map)h.Phone.Find("photoMap");
            // Pins from all map layers in placement order, each given as "lat,lon".
            return map.Children.OfType<MapLayer>().SelectMany(l => l.Children)
                .Select(p => { var g = MapLayer.GetPosition(p); return Math.Round(g.Latitude, 4) + "," + Math.Round(g.Longitude, 4); }).ToArray();
        }

        // Restarts the app with a changed setting, as the settings page and Closing would leave it.
        void Restart(Action<SettingsData> change)
        {
            change(ApplicationSettings.Instance.Settings);
            h.Phone.Quit();
            h.Start();
        }

        [Fact]
        public void StartPlacesGeotaggedPicturesNewestFirst()
        {
            AddLibrary();
            h.Start();
            // The first start shows the location prompt.
            Assert.Contains("MessageBox: ", h.Output.ToString());
            // Newest first. no_exif and notes.jpg have no position, so they get no pin.
            Assert.Equal(new[] { "48.8584,2.2945", "-34.6037,-58.3816", "35.6586,139.7454" }, Pins());
            Assert.Equal(1, ApplicationSettings.Instance.Settings.NumberOfRuns);
            Assert.Contains("Status TextBlock \"Processed Status\"", h.Run("screen"));
        }

        [Fact]
        public void UnknownPicturesShowAtTheDefaultCoordinateOnlyWhenAskedFor()
        {
            AddLibrary();
            h.Start();
            // Four pins: the untagged picture is added last at a fixed default coordinate, and
            // notes.jpg still gets none.
            Restart(s => s.DisplayUnknown = true);
            Assert.Equal(4, Pins().Length);
            Assert.Equal("55.752,37.6175", Pins()[3]);
        }

        [Fact]
        public void MaximumPicturesKeepsTheNewest()
        {
            AddLibrary();
            h.Start();
            // A limit of 2 keeps the two newest geotagged pictures.
            Restart(s => s.MaximumPictures = 2);
            Assert.Equal(new[] { "48.8584,2.2945", "-34.6037,-58.3816" }, Pins());
        }

        [Fact]
        public void SecondStartReadsPositionsFromTheCache()
        {
            string north = h.AddPicture("gps_north_east.jpg", 1);
            string none = h.AddPicture("no_exif.jpg", 2);
            h.Start();
            // Same names and dates, swapped contents: only a cache hit keeps the first answers.
            DateTime northDate = File.GetLastWriteTime(north), noneDate = File.GetLastWriteTime(none);
            File.Copy(Path.Combine(PhoneHarness.Data, "no_exif.jpg"), north, true);
            File.Copy(Path.Combine(PhoneHarness.Data, "big_endian.jpg"), none, true);
            File.SetLastWriteTime(north, northDate);
            File.SetLastWriteTime(none, noneDate);
            // If the files had been read again, the north picture would have no position and the
            // other would show big_endian's.
            Restart(s => { });
            Assert.Equal(new[] { "48.8584,2.2945" }, Pins());
            // Both pictures have cache entries, including the one without a position.
            Assert.Equal(2, ApplicationCache.Instance.Data.Tags.Count);
        }

        [Fact]
        public void SerializerRoundTripsSettingsAndCache()
        {
            var settings = new SettingsData { MaximumPictures = 7, ShowPins = true, NumberOfSaves = 3 };
            var cache = new CacheData();
            // A tag in the form the cache holds: name, a number, and the album in parentheses.
            cache.Tags.Add("a.jpg-1(Camera Roll)");
            cache.Latitudes.Add(-1.5);
            cache.Longitudes.Add(2.25);
            var stream = new MemoryStream();
            new CustomBinarySerializer(typeof(SettingsData)).WriteObject(stream, settings);
            stream.Position = 0;
            // Each object is read back with a fresh serializer, so nothing comes from the writer's
            // state.
            var s = (SettingsData)new CustomBinarySerializer(typeof(SettingsData)).ReadObject(stream);
            Assert.Equal((7, true, 3), (s.MaximumPictures, s.ShowPins, s.NumberOfSaves));
            stream = new MemoryStream();
            new CustomBinarySerializer(typeof(CacheData)).WriteObject(stream, cache);
            stream.Position = 0;
            var c = (CacheData)new CustomBinarySerializer(typeof(CacheData)).ReadObject(stream);
            Assert.Equal((cache.Tags[0], -1.5, 2.25), (c.Tags[0], c.Latitudes[0], c.Longitudes[0]));
            // Three stray bytes must throw rather than produce an object.
            Assert.ThrowsAny<Exception>(() => new CustomBinarySerializer(typeof(CacheData)).ReadObject(new MemoryStream(new byte[] { 1, 2, 3 })));
        }
    }
}
