/*
 * Builds the grouped key/value rows that describe one JPEG image from a JpegRuntimeInfo and its
 * EXIF data, and keeps them in six observable collections. The collections are created once and
 * only ever cleared and refilled, so anything bound to them sees the changes. LoadData fills every
 * group from the image and its EXIF tags. Clear fills them with basic file facts and read-only
 * placeholder rows instead. UpdateLocation rewrites the three location rows in place, and it
 * relies on both LoadData and Clear leaving Location with latitude, longitude and altitude rows in
 * that order.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using GPSCalculator;

namespace ImageMap
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Row labels read from AppResources once, when the class is first used, so they keep
        /// whatever text AppResources returned at that moment. LoadData, Clear and UpdateLocation
        /// use them as the keys of the rows they build.
        /// </summary>
        public static string LatitudeKey = AppResources.Latitude;
        public static string LongitudeKey = AppResources.Longitude;
        public static string AltitudeKey = AppResources.Altitude;
        public static string FileNameKey = AppResources.Name;
        public static string DescriptionKey = AppResources.Description;
        public static string SoftwareKey = AppResources.Software;
        public static string ArtistKey = AppResources.Artist;
        public static string CommentKey = AppResources.Comment;
        public static string CopyrightKey = AppResources.Copyright;

        public MainViewModel()
        {
            Location = new ObservableCollection<ItemViewModel>();
            Picture = new ObservableCollection<ItemViewModel>();
            Graphics = new ObservableCollection<ItemViewModel>();
            Description = new ObservableCollection<ItemViewModel>();
            Camera = new ObservableCollection<ItemViewModel>();
            Full = new ObservableCollection<ItemViewModel>();
        }
        
        public ObservableCollection<ItemViewModel> Location { get; private set; }
        public ObservableCollection<ItemViewModel> Picture { get; private set; }
        public ObservableCollection<ItemViewModel> Graphics { get; private set; }
        public ObservableCollection<ItemViewModel> Description { get; private set; }
        public ObservableCollection<ItemViewModel> Camera { get; private set; }
        public ObservableCollection<ItemViewModel> Full { get; private set; }
        /// <summary>
        /// Set to true only at the end of LoadData; nothing here sets it back to false, Clear
        /// included.
        /// </summary>
        public bool IsDataLoaded { get; private set; }

        /// <summary>
        /// Turns a byte count into text with the largest unit the count strictly exceeds, trying
        /// GiB, MiB, KiB and then Bytes in that order.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            
            string[] suffixes = new string[] { AppResources.GiB, AppResources.MiB, AppResources.KiB, AppResources.Bytes };
            // Starts at 1024^3 = 1073741824 for GiB and is divided by 1024 on each pass, giving
            // 1048576 for MiB, 1024 for KiB and 1 for Bytes.
            long i = (long)Math.Pow(1024, suffixes.Length - 1);
            foreach (string suffix in suffixes)
            {
                // The test is strictly greater, so exactly 1024 bytes does not count as KiB and is
                // shown as "1024 Bytes", while 1536 bytes becomes 1.5 KiB.
                if (bytes > i)
                {
                    // The "##.##" pattern keeps at most two decimals and drops trailing zeros, and
                    // the invariant culture always gives a dot separator. For example, 5000000 /
                    // 1048576 = 4.768... is shown as "4.77 MiB".
                    return String.Format(CultureInfo.InvariantCulture, "{0:##.##} {1}", decimal.Divide(bytes, i), suffix);
                }
                i /= 1024;
            }

            // Reached only for 0 bytes, 1 byte or negative input, since anything above 1 was
            // caught by the bytes step; the count is shown as it is, so a 1-byte file shows as
            // "1 Bytes".
            return bytes.ToString(CultureInfo.InvariantCulture) + " " + AppResources.Bytes;
        }

        /// <summary>
        /// If Location is empty, adds three editable rows. Otherwise it overwrites the Value of
        /// rows 0, 1 and 2 by position, so those rows keep their existing ReadOnly flags. A null
        /// altitude becomes an empty string, because String.Format writes nothing for a null
        /// argument.
        /// </summary>
        public void UpdateLocation(GPSLocation location, float? altitude)
        {
            if (Location.Count == 0)
            {
                // Latitude and longitude use GPSLocation's own ToString with no culture given,
                // while altitude is formatted with the invariant culture.
                Location.Add(new ItemViewModel { Key = LatitudeKey, Value = location.Latitude.ToString(), ReadOnly = false });
                Location.Add(new ItemViewModel { Key = LongitudeKey, Value = location.Longitude.ToString(), ReadOnly = false });
                Location.Add(new ItemViewModel { Key = AltitudeKey, Value = string.Format(CultureInfo.InvariantCulture, "{0}", altitude), ReadOnly = false });
            }
            else
            {
                Location[0].Value = location.Latitude.ToString();
                Location[1].Value = location.Longitude.ToString();
                Location[2].Value = string.Format(CultureInfo.InvariantCulture, "{0}", altitude);
            }
            
        }

        /// <summary>
        /// Rebuilds every group from the image. Each collection is cleared before it is refilled,
        /// so calling this again replaces the rows rather than adding more. jpeg.Exif and its inner
        /// Exif object are dereferenced, so neither may be null.
        /// </summary>
        public void LoadData(JpegRuntimeInfo jpeg)
        {
            var exif = jpeg.Exif;
            DateTime dateTimeInfo = jpeg.DateTime;
            int width = jpeg.Width;
            int height = jpeg.Height;
            string name = jpeg.Name;
            long length = jpeg.Length;
            string album = jpeg.Album;

            // Clearing first makes UpdateLocation take its add branch. Both coordinates must be
            // present; an altitude on its own is ignored.
            Location.Clear();
            if (exif.ExifLatitude != null && exif.ExifLongitude != null)
            {
                // Both coordinates are built with the same user-selected format setting, cast to
                // GPSLocation.EntryType.
                GPSLocation location = new GPSLocation((double)exif.ExifLatitude, (GPSLocation.EntryType)ApplicationSettings.Instance.Settings.Format, (double)exif.ExifLongitude, (GPSLocation.EntryType)ApplicationSettings.Instance.Settings.Format);
                UpdateLocation(location, exif.ExifAltitude);

            }
            else
            {
                // With no GPS data, empty editable rows are added so the three-row layout that
                // UpdateLocation indexes still holds.
                Location.Add(new ItemViewModel { Key = LatitudeKey, Value = "", ReadOnly = false });
                Location.Add(new ItemViewModel { Key = LongitudeKey, Value = "", ReadOnly = false });
                Location.Add(new ItemViewModel { Key = AltitudeKey, Value = "", ReadOnly = false });
            }

            Picture.Clear();
            // ReadOnly is left at ItemViewModel's default here, whereas album and size are set to
            // read-only.
            Picture.Add(new ItemViewModel { Key = FileNameKey, Value = name });
            Picture.Add(new ItemViewModel { Key = AppResources.Album, Value = album, ReadOnly = true });
            Picture.Add(new ItemViewModel { Key = AppResources.FileSize, Value = FormatBytes(length), ReadOnly = true });

            Graphics.Clear();
            // Width and height are always shown. Each later Graphics row appears only when its
            // EXIF value is non-null, in the order of these checks. Enum-valued tags are turned
            // into text through EnumUtils.StringValueOf.
            Graphics.Add(new ItemViewModel { Key = AppResources.Width, Value = string.Format(CultureInfo.InvariantCulture, "{0}", width), ReadOnly = true });
            Graphics.Add(new ItemViewModel { Key = AppResources.Height, Value = string.Format(CultureInfo.InvariantCulture, "{0}", height), ReadOnly = true });
            if (exif.ExifCompression != null)
            {
                Graphics.Add(new ItemViewModel { Key = AppResources.Compression, Value = EnumUtils.StringValueOf(exif.ExifCompression), ReadOnly = true });
            }
            if (exif.ExifPhotometricInterpretation != null)
            {
                Graphics.Add(new ItemViewModel { Key = AppResources.PhotometricInterpretation, Value = EnumUtils.StringValueOf(exif.ExifPhotometricInterpretation), ReadOnly = true });
            }
            if (exif.ExifOrientation != null)
            {
                Graphics.Add(new ItemViewModel { Key = AppResources.Orientation, Value = EnumUtils.StringValueOf(exif.ExifOrientation), ReadOnly = true });
            }

            if (exif.ExifPlanarConfiguration != null)
            {
                Graphics.Add(new ItemViewModel { Key = AppResources.PlanarConfiguration, Value = EnumUtils.StringValueOf(exif.ExifPlanarConfiguration), ReadOnly = true });
            }

            if (exif.ExifYCbCrPositioning != null)
            {
                Graphics.Add(new ItemViewModel { Key = AppResources.YCbCrPositioning, Value = EnumUtils.StringValueOf(exif.ExifYCbCrPositioning), ReadOnly = true });
            }

            if (exif.ExifXResolution != null)
            {
                // Resolution values are used as they are, with no conversion.
                Graphics.Add(new ItemViewModel { Key = AppResources.XResolution, Value = exif.ExifXResolution, ReadOnly = true });
            }
            if (exif.ExifYResolution != null)
            {
                Graphics.Add(new ItemViewModel { Key = AppResources.YResolution, Value = exif.ExifYResolution, ReadOnly = true });
            }

            if (exif.ExifResolutionUnit != null)
            {
                Graphics.Add(new ItemViewModel { Key = AppResources.ResolutionUnit, Value = EnumUtils.StringValueOf(exif.ExifResolutionUnit), ReadOnly = true });
            }
            if (exif.ExifFileSource != null)
            {
                Graphics.Add(new ItemViewModel { Key = AppResources.FileSource, Value = EnumUtils.StringValueOf(exif.ExifFileSource), ReadOnly = true });
            }
            if (exif.ExifColorSpace != null)
            {
                Graphics.Add(new ItemViewModel { Key = AppResources.ColorSpace, Value = EnumUtils.StringValueOf(exif.ExifColorSpace), ReadOnly = true });
            }

            Description.Clear();
            // All five description rows are always added and stay editable, even when the EXIF
            // value is null.
            Description.Add(new ItemViewModel { Key = DescriptionKey, Value = exif.ExifDescription, ReadOnly = false});
            Description.Add(new ItemViewModel { Key = SoftwareKey, Value = exif.ExifSoftware, ReadOnly = false});
            Description.Add(new ItemViewModel { Key = ArtistKey, Value = exif.ExifArtist, ReadOnly = false});
            Description.Add(new ItemViewModel { Key = CopyrightKey, Value = exif.ExifCopyright, ReadOnly = false });
            Description.Add(new ItemViewModel { Key = CommentKey, Value = exif.ExifUserComment, ReadOnly = false});

            Camera.Clear();

            // The EXIF date is preferred. Otherwise jpeg.DateTime is used, unless it equals
            // DateTime.MinValue, which is treated as no date. If neither applies, no date row is
            // added. Both branches format the date with the current culture.
            if (exif.ExifDateTime != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.DateTaken, Value = exif.ExifDateTime.ToString(), ReadOnly = true });
            }
            else if (dateTimeInfo != DateTime.MinValue)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.DateTaken, Value = dateTimeInfo.ToString(), ReadOnly = true });
            }

            // From here on, each camera row is optional and appears only when its EXIF value is
            // non-null.
            if (exif.ExifMake != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.Make, Value = exif.ExifMake, ReadOnly = true });
            }

            if (exif.ExifModel != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.Model, Value = exif.ExifModel, ReadOnly = true });
            }

            if (exif.ExifExposureTime != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.ExposureTime, Value = exif.ExifExposureTime, ReadOnly = true });
            }

            if (exif.ExifFNumber != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.FStop, Value = exif.ExifFNumber, ReadOnly = true });
            }

            if (exif.ExifExposureProgram != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.ExposureProgram, Value = EnumUtils.StringValueOf(exif.ExifExposureProgram), ReadOnly = true });
            }

            if (exif.ExifExposureMode != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.ExposureMode, Value = EnumUtils.StringValueOf(exif.ExifExposureMode), ReadOnly = true });
            }

            if (exif.ExifISOSpeedRatings != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.ISO, Value = exif.ExifISOSpeedRatings, ReadOnly = true });
            }

            if (exif.ExifFocalLength != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.FocalLength, Value = exif.ExifFocalLength, ReadOnly = true });
            }

            if (exif.ExifFocalLengthIn35mmFilm != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.FocalLength35mm, Value = exif.ExifFocalLengthIn35mmFilm, ReadOnly = true });
            }

            if (exif.ExifFlash != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.Flash, Value = EnumUtils.StringValueOf(exif.ExifFlash), ReadOnly = true });
            }

            if (exif.ExifMeteringMode != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.MeteringMode, Value = EnumUtils.StringValueOf(exif.ExifMeteringMode), ReadOnly = true });
            }

            if (exif.ExifLightSource != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.LightSource, Value = EnumUtils.StringValueOf(exif.ExifLightSource), ReadOnly = true });
            }

            if (exif.ExifSensingMethod != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.SensingMethod, Value = EnumUtils.StringValueOf(exif.ExifSensingMethod), ReadOnly = true });
            }

            if (exif.ExifSceneType != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.SceneType, Value = EnumUtils.StringValueOf(exif.ExifSceneType), ReadOnly = true });
            }

            if (exif.ExifCustomRendered != null)
            {

                Camera.Add(new ItemViewModel { Key = AppResources.CustomRendered, Value = EnumUtils.StringValueOf(exif.ExifCustomRendered), ReadOnly = true });
            }

            if (exif.ExifWhiteBalance != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.WhiteBalance, Value = EnumUtils.StringValueOf(exif.ExifWhiteBalance), ReadOnly = true });
            }

            if (exif.ExifSceneCaptureType != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.SceneCaptureType, Value = EnumUtils.StringValueOf(exif.ExifSceneCaptureType), ReadOnly = true });
            }

            if (exif.ExifGainControl != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.GainControl, Value = EnumUtils.StringValueOf(exif.ExifGainControl), ReadOnly = true });
            }

            if (exif.ExifContrast != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.Contrast, Value = EnumUtils.StringValueOf(exif.ExifContrast), ReadOnly = true });
            }

            if (exif.ExifSaturation != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.Saturation, Value = EnumUtils.StringValueOf(exif.ExifSaturation), ReadOnly = true });
            }

            if (exif.ExifSharpness != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.Sharpness, Value = EnumUtils.StringValueOf(exif.ExifSharpness), ReadOnly = true });
            }

            if (exif.ExifSubjectDistanceRange != null)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.SubjectDistanceRange, Value = EnumUtils.StringValueOf(exif.ExifSubjectDistanceRange), ReadOnly = true });
            }

            Full.Clear();

            // Lists every property in the EXIF property dictionary, including those already shown
            // above, named by the property's Name and valued by its ToString, in the order the
            // dictionary returns its values.
            foreach (ExifLibrary.ExifProperty subExifProperty in exif.Exif.Properties.Values)
            {
                Full.Add(new ItemViewModel { Key = subExifProperty.Name, Value = subExifProperty.ToString(), ReadOnly = true });
            }

            IsDataLoaded = true;
        }

        /// <summary>
        /// Despite its name, this refills the groups with read-only rows built only from the file
        /// facts on jpeg, never touching jpeg.Exif. Graphics gets only width and height, the date
        /// comes only from jpeg.DateTime, and Full stays empty.
        /// </summary>
        public void Clear(JpegRuntimeInfo jpeg)
        {
            DateTime dateTimeInfo = jpeg.DateTime;
            int width = jpeg.Width;
            int height = jpeg.Height;
            string name = jpeg.Name;
            long length = jpeg.Length;
            string album = jpeg.Album;

            Location.Clear();
            Picture.Clear();
            Graphics.Clear();
            Description.Clear();
            Camera.Clear();
            Full.Clear();

            Picture.Add(new ItemViewModel { Key = FileNameKey, Value = name, ReadOnly = true });
            Picture.Add(new ItemViewModel { Key = AppResources.Album, Value = album, ReadOnly = true });
            Picture.Add(new ItemViewModel { Key = AppResources.FileSize, Value = FormatBytes(length), ReadOnly = true });
            if (dateTimeInfo != DateTime.MinValue)
            {
                Camera.Add(new ItemViewModel { Key = AppResources.DateTaken, Value = dateTimeInfo.ToString(), ReadOnly = true });
            }

            Graphics.Add(new ItemViewModel { Key = AppResources.Width, Value = string.Format(CultureInfo.InvariantCulture, "{0}", width), ReadOnly = true });
            Graphics.Add(new ItemViewModel { Key = AppResources.Height, Value = string.Format(CultureInfo.InvariantCulture, "{0}", height), ReadOnly = true });

            // Location again ends up with three rows, so a later UpdateLocation takes its
            // overwrite branch and these rows stay read-only.
            Location.Add(new ItemViewModel { Key = LatitudeKey, Value = Exif.NA, ReadOnly = true });
            Location.Add(new ItemViewModel { Key = LongitudeKey, Value = Exif.NA, ReadOnly = true });
            Location.Add(new ItemViewModel { Key = AltitudeKey, Value = Exif.NA, ReadOnly = true });

            Description.Add(new ItemViewModel { Key = DescriptionKey, Value = Exif.NA, ReadOnly = true });
            Description.Add(new ItemViewModel { Key = SoftwareKey, Value = Exif.NA, ReadOnly = true });
            Description.Add(new ItemViewModel { Key = ArtistKey, Value = Exif.NA, ReadOnly = true });
            Description.Add(new ItemViewModel { Key = CopyrightKey, Value = Exif.NA, ReadOnly = true });
            Description.Add(new ItemViewModel { Key = CommentKey, Value = Exif.NA, ReadOnly = true });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name. The null check skips the call when no handler
        /// is subscribed.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
