/*
 * Splits a JPEG stream into marker sections, reads the Exif APP1 block through TIFFFile, and
 * writes the sections back with that block rebuilt. The constructor walks segments until the first
 * SOS or EOI. It then hands the TIFF bytes after the 6-byte "Exif\0\0" prefix to TIFFFile.Read,
 * which fills Properties and returns any thumbnail, itself parsed as a JPEGFile. Save turns
 * Properties and Thumbnail back into a TIFF structure in the byte order the block was read with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExifLibrary
{
    public enum ImageFileFormat
    {
        Unknown,
        JPEG,
        TIFF
    }

    public class NotValidImageFileException : Exception
    {
        public NotValidImageFileException() : base("Not a valid JPEG or TIFF file.") { }
        public NotValidImageFileException(string message) : base(message) { }
    }

    // JPEG markers (the byte after 0xFF).
    public enum JPEGMarker : byte
    {
        TEM = 0x01,
        SOF0 = 0xC0,
        SOF1 = 0xC1,
        SOF2 = 0xC2,
        DHT = 0xC4,
        RST0 = 0xD0,
        RST7 = 0xD7,
        SOI = 0xD8,
        EOI = 0xD9,
        SOS = 0xDA,
        DQT = 0xDB,
        DRI = 0xDD,
        APP0 = 0xE0,
        APP1 = 0xE1,
        APP2 = 0xE2,
        APP13 = 0xED,
        APP14 = 0xEE,
        COM = 0xFE
    }

    // A JPEG file as its sections. The first SOS section's EntropyData holds everything from the
    // scan to the end of the file, so Save writes the image data back untouched.
    public class JPEGFile : ImageFile
    {
        static readonly byte[] ExifHeader = { (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 };
        /// <summary>
        /// Stays little-endian when no Exif block is found, so a block that Save adds is written
        /// little-endian.
        /// </summary>
        BitConverterEx.ByteOrder order = BitConverterEx.ByteOrder.LittleEndian;

        public List<JPEGSection> Sections { get; private set; }

        public JPEGFile(Stream stream)
        {
            Format = ImageFileFormat.JPEG;
            Sections = new List<JPEGSection>();
            byte[] d = Utility.GetStreamBytes(stream);
            if (d.Length < 2 || d[0] != 0xFF || d[1] != (byte)JPEGMarker.SOI)
                throw new NotValidImageFileException();
            Sections.Add(new JPEGSection(JPEGMarker.SOI));
            int i = 2;
            while (i < d.Length)
            {
                // Each segment must start with 0xFF; stray bytes between segments make the file
                // invalid instead of being skipped.
                if (d[i] != 0xFF || i + 1 >= d.Length)
                    throw new NotValidImageFileException("Broken JPEG segment at byte " + i + ".");
                if (d[i + 1] == 0xFF)
                {
                    i++; // a fill byte
                    continue;
                }
                var m = (JPEGMarker)d[i + 1];
                i += 2;
                if (m == JPEGMarker.EOI)
                {
                    // Bytes after EOI are kept as its EntropyData, so Save writes them back too.
                    Sections.Add(new JPEGSection(m, new byte[0], d.Skip(i).ToArray()));
                    break;
                }
                if (!HasLength(m))
                {
                    Sections.Add(new JPEGSection(m));
                    continue;
                }
                // The length is big-endian and counts its own 2 bytes: FF E1 00 10 gives 16, so 14
                // header bytes follow.
                int length = i + 2 <= d.Length ? d[i] << 8 | d[i + 1] : 0;
                // A length under 2, or one running past the data, throws; a missing length byte
                // reads as 0 and fails here as well.
                if (length < 2 || i + length > d.Length)
                    throw new NotValidImageFileException("Broken JPEG segment at byte " + i + ".");
                byte[] header = new byte[length - 2];
                Array.Copy(d, i + 2, header, 0, header.Length);
                i += length;
                // Parsing stops at SOS, so later markers (DHT, further scans, EOI) stay inside
                // this EntropyData unparsed.
                Sections.Add(new JPEGSection(m, header, m == JPEGMarker.SOS ? d.Skip(i).ToArray() : new byte[0]));
                if (m == JPEGMarker.SOS)
                    break;
            }
            JPEGSection exif = Sections.Find(IsExif);
            if (exif != null)
                Thumbnail = TIFFFile.ThumbnailFrom(TIFFFile.Read(exif.Header.Skip(ExifHeader.Length).ToArray(), Properties, out order));
        }

        // Writes the sections back with the Exif block rebuilt from Properties and Thumbnail (a new
        // block goes after SOI and APP0; none is written when both are empty).
        public override void Save(Stream stream)
        {
            int k = Sections.FindIndex(IsExif);
            byte[] thumbnail = TIFFFile.ThumbnailBytes(Thumbnail);
            if (Properties.Count == 0 && thumbnail == null)
            {
                if (k >= 0)
                    Sections.RemoveAt(k);
            }
            else
            {
                byte[] header = ExifHeader.Concat(TIFFFile.Write(Properties, order, thumbnail, null)).ToArray();
                // The segment length field is 16 bits and includes itself, so at most 65533 header
                // bytes fit, with the "Exif\0\0" prefix counted.
                if (header.Length > 0xFFFF - 2)
                    throw new InvalidOperationException("The Exif block is larger than a JPEG segment can hold.");
                if (k >= 0)
                    Sections[k].Header = header;
                else
                    Sections.Insert(Sections.TakeWhile(s => s.Marker == JPEGMarker.SOI || s.Marker == JPEGMarker.APP0).Count(), new JPEGSection(JPEGMarker.APP1, header, new byte[0]));
            }
            foreach (JPEGSection s in Sections)
            {
                stream.WriteByte(0xFF);
                stream.WriteByte((byte)s.Marker);
                if (HasLength(s.Marker))
                {
                    // High byte, then low byte: a 14-byte header writes 00 10.
                    stream.WriteByte((byte)((s.Header.Length + 2) >> 8));
                    stream.WriteByte((byte)(s.Header.Length + 2));
                    stream.Write(s.Header, 0, s.Header.Length);
                }
                // EOI's trailing bytes and the SOS scan data go out here, after the header.
                stream.Write(s.EntropyData, 0, s.EntropyData.Length);
            }
        }

        static bool HasLength(JPEGMarker m)
        {
            // SOI, EOI, TEM and RST0-RST7 stand alone with no length field; every other marker has
            // one.
            return m != JPEGMarker.SOI && m != JPEGMarker.EOI && m != JPEGMarker.TEM && (m < JPEGMarker.RST0 || m > JPEGMarker.RST7);
        }

        static bool IsExif(JPEGSection s)
        {
            // Compares only the first six header bytes, so an APP1 with a different prefix isn't
            // taken for Exif.
            return s.Marker == JPEGMarker.APP1 && s.Header.Take(ExifHeader.Length).SequenceEqual(ExifHeader);
        }
    }
}
