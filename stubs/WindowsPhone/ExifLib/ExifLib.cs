// Stand-in for the ExifLib library's JPEG reader, handing on to the MetadataExtractor package for the GPS tags.
using System;
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace ExifLib
{
    public enum ExifGpsLatitudeRef
    {
        Unknown,
        North,
        South
    }

    public enum ExifGpsLongitudeRef
    {
        Unknown,
        East,
        West
    }

    public class JpegInfo
    {
        // True when the stream is a JPEG that MetadataExtractor can read; a picture without GPS tags is valid with Unknown references.
        public bool IsValid { get; set; }

        public double[] GpsLatitude { get; set; } = new double[3];

        public double[] GpsLongitude { get; set; } = new double[3];

        public ExifGpsLatitudeRef GpsLatitudeRef { get; set; }

        public ExifGpsLongitudeRef GpsLongitudeRef { get; set; }
    }

    public static class ExifReader
    {
        // The caller hands over a stream it no longer needs; closeStream disposes it.
        public static JpegInfo ReadJpeg(Stream stream, string name, bool closeStream)
        {
            JpegInfo info = new JpegInfo();
            try
            {
                GpsDirectory gps = JpegMetadataReader.ReadMetadata(stream).OfType<GpsDirectory>().FirstOrDefault();
                info.IsValid = true;
                if (gps != null)
                {
                    double[] latitude = Degrees(gps, GpsDirectory.TagLatitude);
                    double[] longitude = Degrees(gps, GpsDirectory.TagLongitude);
                    string latitudeRef = gps.GetString(GpsDirectory.TagLatitudeRef);
                    string longitudeRef = gps.GetString(GpsDirectory.TagLongitudeRef);
                    if (latitude != null && longitude != null)
                    {
                        info.GpsLatitude = latitude;
                        info.GpsLongitude = longitude;
                        info.GpsLatitudeRef = latitudeRef == "N" ? ExifGpsLatitudeRef.North : latitudeRef == "S" ? ExifGpsLatitudeRef.South : ExifGpsLatitudeRef.Unknown;
                        info.GpsLongitudeRef = longitudeRef == "E" ? ExifGpsLongitudeRef.East : longitudeRef == "W" ? ExifGpsLongitudeRef.West : ExifGpsLongitudeRef.Unknown;
                    }
                }
            }
            catch (Exception)
            {
                info.IsValid = false;
            }
            finally
            {
                if (closeStream)
                {
                    stream.Dispose();
                }
            }
            return info;
        }

        // Degrees, minutes and seconds; null unless the tag holds three finite rationals.
        private static double[] Degrees(GpsDirectory gps, int tag)
        {
            Rational[] values = gps.GetRationalArray(tag);
            if (values == null || values.Length != 3)
            {
                return null;
            }
            double[] result = values.Select(v => v.ToDouble()).ToArray();
            return result.All(double.IsFinite) ? result : null;
        }
    }
}
