/*
 * Checks the Exif library against fixture JPEGs from the data folder beside the test binaries. It
 * reads GPS, date and camera tags and the texts the properties give, saves edits and reloads them,
 * and refuses or survives broken input. Load and Save go through memory streams, so no file is
 * written. TiffStart walks the JPEG's segments to the start of the Exif block's TIFF structure,
 * and WithoutExif cuts that whole segment out, so byte comparisons and the damage tests work on
 * raw offsets. MetadataExtractor serves as a second reader of the saved bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ExifLibrary;
using MetadataExtractor.Formats.Exif;
using Xunit;

namespace Tests
{
    public class ExifLibraryTests
    {
        static byte[] Fixture(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

        static ImageFile Load(byte[] bytes) => ImageFile.FromStream(new MemoryStream(bytes));

        static byte[] Save(ImageFile file)
        {
            var ms = new MemoryStream();
            file.Save(ms);
            return ms.ToArray();
        }

        // Where the TIFF structure of the Exif block starts (after "Exif\0\0"), or -1.
        static int TiffStart(byte[] b)
        {
            // The walk starts at 2, just past the start-of-image marker. At each segment b[i] is
            // 0xFF, b[i+1] the marker and b[i+2..i+3] a big-endian length that counts itself, so
            // the next segment is at i + 2 + length; a segment at 2 with length 16 leads to 20.
            // The walk stops at start of scan (0xDA). An APP1 (0xE1) segment whose data opens with
            // the six Exif bytes has its TIFF header at i + 4 + 6.
            for (int i = 2; b[i + 1] != 0xDA; i += 2 + (b[i + 2] << 8 | b[i + 3]))
                if (b[i + 1] == 0xE1 && Encoding.ASCII.GetString(b, i + 4, 6) == "Exif\0\0")
                    return i + 10;
            return -1;
        }

        // The file without its Exif segment: what a save must keep byte for byte.
        static byte[] WithoutExif(byte[] b)
        {
            // With no Exif block, at is -11 and the file comes back as it is. Otherwise the
            // marker's two bytes and the length-counted rest are dropped: a segment at 20 with
            // length 100 removes bytes 20 to 121.
            int at = TiffStart(b) - 10;
            return at < 0 ? b : b.Take(at).Concat(b.Skip(at + 2 + (b[at + 2] << 8 | b[at + 3]))).ToArray();
        }

        [Theory]
        [InlineData("gps_north_east.jpg", 48.8584, 2.2945, 35.5, "2012-05-17 14:30:00", "TestCam")]
        [InlineData("gps_south_west.jpg", -34.6037, -58.3816, -5.5, "2013-01-02 08:15:30", "OtherCam")]
        [InlineData("big_endian.jpg", 35.6586, 139.7454, 150, "2014-07-20 19:45:10", "BigCam")]
        public void ReadsExifAsExiftoolWroteIt(string name, double lat, double lon, double alt, string date, string make)
        {
            byte[] bytes = Fixture(name);
            ImageFile jpeg = Load(bytes);
            var exif = new ExifInfo(jpeg);

            Assert.IsType<JPEGFile>(jpeg);
            Assert.Equal(lat, exif.ExifLatitude.Value, 1e-4);
            Assert.Equal(lon, exif.ExifLongitude.Value, 1e-4);
            Assert.Equal(alt, exif.ExifAltitude.Value, 1e-4);
            Assert.Equal(DateTime.Parse(date), exif.ExifDateTime);
            Assert.Equal(make, exif.ExifMake);

            // The Exif block alone is a TIFF structure, read as a TIFF file to the same tags.
            ImageFile tiff = Load(bytes.Skip(TiffStart(bytes)).ToArray());
            Assert.IsType<TIFFFile>(tiff);
            // The texts are compared in order, so the TIFF reading must list the properties in the
            // same order as the JPEG reading.
            Assert.Equal(jpeg.Properties.Values.Select(p => p.Name + "=" + p), tiff.Properties.Values.Select(p => p.Name + "=" + p));
        }

        [Fact]
        public void ReadsCameraTagsAndTextsReadably()
        {
            ImageFile jpeg = Load(Fixture("gps_north_east.jpg"));
            var exif = new ExifInfo(jpeg);

            Assert.Equal(new[] { "TC-1", "Eiffel tower", "Ann Example", "(c) 2012 Ann Example", "Fixture 1.0", "Paris trip", "1/250 sec.", "F-2.8", "100" },
                new[] { exif.ExifModel, exif.ExifDescription, exif.ExifArtist, exif.ExifCopyright, exif.ExifSoftware, exif.ExifUserComment, exif.ExifExposureTime, exif.ExifFNumber, exif.ExifISOSpeedRatings });
            Assert.Equal(Orientation.TopLeft, exif.ExifOrientation);
            Assert.Equal(Flash.NotFiredCompulsory, exif.ExifFlash);
            Assert.Equal(ColorSpace.Uncalibrated, exif.ExifColorSpace);

            // ToDictionary throws on a repeated Name, so this also requires each property name to
            // be unique.
            var text = jpeg.Properties.Values.ToDictionary(p => p.Name, p => p.ToString());
            Assert.Equal("48° 51' 30.24\"", text["GPSLatitude"]);
            Assert.Equal("1/250 sec", text["ExposureTime"]);
            Assert.Equal("0232", text["ExifVersion"]);
            Assert.Equal("Not Fired Compulsory", text["Flash"]);
            Assert.Equal("JPEG (old style)", text["ThumbnailCompression"]);
            // Every tag must have a proper name, not one containing Tag0x.
            Assert.DoesNotContain(text.Keys, k => k.Contains("Tag0x"));
            Assert.NotNull(jpeg.Thumbnail);
        }

        [Theory]
        [InlineData("gps_north_east.jpg")]
        [InlineData("big_endian.jpg")]
        [InlineData("no_exif.jpg")]
        public void SavesEditedTagsAndKeepsTheRest(string name)
        {
            // For no_exif.jpg the same edits have to be written into a file that had no Exif
            // block.
            byte[] original = Fixture(name);
            ImageFile jpeg = Load(original);
            var exif = new ExifInfo(jpeg);
            exif.ExifLatitude = -12.3456f;
            exif.ExifLongitude = -98.7654f;
            exif.ExifAltitude = -7.25f;
            // Non-ASCII texts (Latin, Cyrillic, Chinese) must come back unchanged after the save.
            exif.ExifDescription = "Zürich";
            exif.ExifArtist = "Иван";
            exif.ExifCopyright = "(c) me";
            exif.ExifSoftware = "ImageMap";
            exif.ExifUserComment = "Привет, 世界";

            byte[] saved = Save(jpeg);
            ImageFile again = Load(saved);
            var back = new ExifInfo(again);

            Assert.Equal(-12.3456, back.ExifLatitude.Value, 1e-4);
            Assert.Equal(-98.7654, back.ExifLongitude.Value, 1e-4);
            Assert.Equal(-7.25, back.ExifAltitude.Value, 1e-4);
            Assert.Equal(new[] { "Zürich", "Иван", "(c) me", "ImageMap", "Привет, 世界" },
                new[] { back.ExifDescription, back.ExifArtist, back.ExifCopyright, back.ExifSoftware, back.ExifUserComment });
            // Each property of the edited in-memory file, looked up by tag in the reloaded file,
            // must give the same text.
            Assert.All(jpeg.Properties.Values, p => Assert.Equal(p.ToString(), again.Properties[p.Tag].ToString()));
            // Outside the Exif segment the saved file must equal the original byte for byte; for
            // no_exif.jpg the original is compared whole.
            Assert.Equal(WithoutExif(original), WithoutExif(saved));
            // Thumbnails are compared as their saved bytes, and a missing thumbnail must stay
            // missing.
            Assert.Equal(jpeg.Thumbnail == null ? null : Save(jpeg.Thumbnail), again.Thumbnail == null ? null : Save(again.Thumbnail));

            // Another reader finds the same position and texts.
            var dirs = MetadataExtractor.ImageMetadataReader.ReadMetadata(new MemoryStream(saved));
            var location = dirs.OfType<GpsDirectory>().Single().GetGeoLocation();
            Assert.Equal(-12.3456, location.Latitude, 1e-4);
            Assert.Equal(-98.7654, location.Longitude, 1e-4);
            Assert.Equal("Иван", dirs.OfType<ExifIfd0Directory>().Single().GetDescription(ExifDirectoryBase.TagArtist));
        }

        [Fact]
        public void RejectsNonImagesAndSurvivesDamagedExif()
        {
            // Data starting like a GIF is neither JPEG nor TIFF and must throw.
            Assert.Throws<NotValidImageFileException>(() => Load(Encoding.ASCII.GetBytes("GIF89a, not a JPEG or TIFF")));

            byte[] good = Fixture("gps_north_east.jpg");
            int tiff = TiffStart(good);
            // The TIFF header's bytes 4 to 7 give IFD0's offset from the TIFF start, and IFD0
            // opens with a 2-byte entry count. BitConverter reads in the machine's byte order, so
            // these offsets are right only where that order matches the fixture's.
            int ifd0 = tiff + BitConverter.ToInt32(good, tiff + 4), count = BitConverter.ToUInt16(good, ifd0);
            // Damaged overwrites four bytes at the given index of a copy, leaving the fixture
            // itself untouched.
            byte[] Damaged(int at, uint value)
            {
                byte[] b = (byte[])good.Clone();
                BitConverter.GetBytes(value).CopyTo(b, at);
                return b;
            }

            // IFD0 past the end of the block.
            Assert.Throws<NotValidExifFileException>(() => Load(Damaged(tiff + 4, 0xFFFFFF00)));
            // IFD1 linked back to IFD0: the loop is cut, IFD0 kept.
            ImageFile loop = Load(Damaged(ifd0 + 2 + 12 * count, (uint)(ifd0 - tiff)));
            // The damaged link above is the next-IFD offset, placed after IFD0's 2-byte count and
            // its 12-byte entries; 10 entries put it 122 bytes in. With IFD1 cut, no thumbnail is
            // read.
            Assert.Equal("TestCam", new ExifInfo(loop).ExifMake);
            Assert.Null(loop.Thumbnail);
            // Make's text past the end: that tag is skipped, the others read.
            int make = Enumerable.Range(0, count).Select(i => ifd0 + 2 + 12 * i).Single(e => BitConverter.ToUInt16(good, e) == 0x010F);
            // An entry's bytes 8 to 11 hold its value or, for longer texts, the offset to it.
            // 0x010F is the TIFF Make tag, and Single requires IFD0 to hold it exactly once.
            var exif = new ExifInfo(Load(Damaged(make + 8, 0xFFFFFF00)));
            Assert.Null(exif.ExifMake);
            Assert.Equal("TC-1", exif.ExifModel);
        }
    }
}
