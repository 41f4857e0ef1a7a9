/*
 * Models each EXIF tag as a typed property and converts between those properties and raw IFD
 * entries. TIFFFile.Read passes each ordinary entry to Create, which picks a property kind from
 * the tag, the entry type and the count; TIFFFile.Write calls ToEntry on each property to get an
 * entry back. Multi-byte numbers in entry data are in the system's byte order on both paths, and
 * TIFFFile swaps them to and from the file's order; byte-wise data is never swapped, so UTF-16
 * text is handled in the file's order directly. A tag's upper 16 bits select its IFD, and the
 * lower 16 are the id written to the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ExifLibrary
{
    /// <summary>
    /// Keyed by tag, so there is at most one property per tag and IFD; TIFFFile.Read overwrites an
    /// earlier entry with the same key.
    /// </summary>
    public class ExifPropertyCollection : Dictionary<ExifTag, ExifProperty>
    {
    }

    // One tag of the file with its value. ToEntry gives the IFD entry to write, its Data in the
    // system's byte order as ImageFileDirectoryEntry.FromBytes reads it.
    public abstract class ExifProperty
    {
        internal const string DateFormat = "yyyy:MM:dd HH:mm:ss";
        /// <summary>
        /// Throws on malformed bytes instead of substituting them, which is what lets Decode detect
        /// non-UTF-8 text and switch decoders.
        /// </summary>
        static readonly Encoding StrictUTF8 = new UTF8Encoding(false, true);

        protected ExifProperty(ExifTag tag)
        {
            Tag = tag;
        }

        public ExifTag Tag { get; private set; }

        public abstract object Value { get; }

        // The tag's name; a thumbnail tag is named after its IFD0 twin ("ThumbnailXResolution").
        public string Name
        {
            get
            {
                if (Enum.IsDefined(Tag))
                    return Tag.ToString();
                if (IFDOf(Tag) == IFD.IFD1 && Enum.IsDefined(Main(Tag)))
                    return "Thumbnail" + Main(Tag);
                // Example: an IFD0 id 0xC4A5 with no ExifTag member is named "IFD0Tag0xC4A5", the
                // prefix being the IFD enum's name for the upper 16 bits.
                return string.Format(CultureInfo.InvariantCulture, "{0}Tag0x{1:X4}", IFDOf(Tag), (int)Tag & 0xFFFF);
            }
        }

        public override string ToString()
        {
            return Text(Value);
        }

        internal abstract ImageFileDirectoryEntry ToEntry(BitConverterEx.ByteOrder order);

        internal static IFD IFDOf(ExifTag tag)
        {
            return (IFD)((int)tag >> 16);
        }

        // The IFD0 tag of the same id for a thumbnail tag, else the tag itself.
        internal static ExifTag Main(ExifTag tag)
        {
            // Replaces the IFD bits with IFD0's and keeps the low 16-bit id, so an IFD1 tag with
            // id 0x0103 maps to the IFD0 tag with id 0x0103; Create and Name use this to share
            // enums and names.
            return IFDOf(tag) == IFD.IFD1 ? (ExifTag)((int)tag & 0xFFFF | (int)IFD.IFD0 << 16) : tag;
        }

        internal static ImageFileDirectoryEntry Entry(ExifTag tag, ExifTagType type, int count, byte[] data)
        {
            // Keeps only the low 16 bits as the id; the IFD is given by the list TIFFFile.Write
            // puts the entry in.
            return new ImageFileDirectoryEntry((ushort)((int)tag & 0xFFFF), (ushort)type, (uint)count, data);
        }

        internal static byte[] Rationals(params MathEx.UFraction32[] values)
        {
            // Each fraction becomes 8 bytes, numerator then denominator, in the system's byte
            // order, as ToEntry's data must be.
            return values.SelectMany(f => BitConverter.GetBytes(f.Numerator).Concat(BitConverter.GetBytes(f.Denominator))).ToArray();
        }

        // Readable text of a value: enums by their description or their name split at capitals,
        // bytes as text when printable, arrays space-separated.
        internal static string Text(object v)
        {
            if (v is byte[] b)
                return b.All(c => c >= 32 && c < 127) ? Encoding.ASCII.GetString(b) : b.Length + " bytes";
            if (v is Array a)
                return string.Join(" ", a.Cast<object>().Select(Text));
            if (v is double d)
                return d.ToString("0.####", CultureInfo.InvariantCulture);
            if (v is Enum)
            {
                // A value with no member has no field of its name, because ToString gives the
                // number, so it falls through to the split and prints as digits.
                var field = v.GetType().GetField(v.ToString());
                var desc = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                // The break goes only between a lowercase and an uppercase letter:
                // "CenterWeightedAverage" becomes "Center Weighted Average", while "LZW" stays as
                // it is.
                return desc != null ? desc.Description : Regex.Replace(v.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // UTF-8 up to the first NUL, Latin-1 when the bytes aren't UTF-8.
        static string Decode(byte[] d, int start, int count)
        {
            // The search is limited to the requested range; without a NUL the whole range is
            // decoded, so text not terminated in the file is still read.
            int nul = Array.IndexOf(d, (byte)0, start, count);
            if (nul >= 0)
                count = nul - start;
            try
            {
                return StrictUTF8.GetString(d, start, count);
            }
            catch (DecoderFallbackException)
            {
                return ASCIIEncoding.ASCII.GetString(d, start, count);
            }
        }

        // Texts of type Undefined that begin with an 8-byte character code.
        internal static bool IsCoded(ExifTag tag)
        {
            return tag == ExifTag.UserComment || tag == ExifTag.GPSProcessingMethod || tag == ExifTag.GPSAreaInformation;
        }

        // The property kind for an entry read from a file (Data in system byte order).
        internal static ExifProperty Create(ExifTag tag, ImageFileDirectoryEntry e, BitConverterEx.ByteOrder order)
        {
            var t = (ExifTagType)e.Type;
            byte[] d = e.Data;
            int n = (int)e.Count;
            // Looks up an enum named after the tag, or after the IFD0 twin for a thumbnail tag; an
            // undefined tag's ToString is a number, so no type is found for it.
            Type enumType = typeof(ExifProperty).Assembly.GetType("ExifLibrary." + Main(tag));
            // The type test admits Undefined and the types ordered up to Long; an empty entry
            // (count 0) skips the enum and falls through to the other kinds.
            if (enumType != null && enumType.IsEnum && n > 0 && (t <= ExifTagType.Long || t == ExifTagType.Undefined))
            {
                // Short and Long read a whole number; any other admitted type uses the first byte,
                // which for an Ascii reference tag is its letter, e.g. 'S' for
                // GPSLatitudeRef.South.
                object v = Enum.ToObject(enumType, t == ExifTagType.Short ? BitConverter.ToUInt16(d, 0) : t == ExifTagType.Long ? BitConverter.ToUInt32(d, 0) : d[0]);
                return (ExifProperty)Activator.CreateInstance(typeof(ExifEnumProperty<>).MakeGenericType(enumType), tag, v, t);
            }
            if (t == ExifTagType.Ascii)
            {
                string s = Decode(d, 0, n);
                DateTime date;
                // A date tag whose text doesn't match the format exactly, e.g. blanks or a missing
                // time, stays a plain string.
                if ((tag == ExifTag.DateTime || tag == ExifTag.DateTimeOriginal || tag == ExifTag.DateTimeDigitized)
                    && DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    return new ExifDateTime(tag, date);
                // A coded tag stored as Ascii also lands here, and because IsCoded is true,
                // ToEntry writes it back as Undefined with the "ASCII" code.
                return new ExifEncodedString(tag, s, null);
            }
            if (t == ExifTagType.Undefined && n >= 8 && IsCoded(tag))
            {
                // Only the exact code "UNICODE\0" selects UTF-16; any other code, including an
                // empty or unknown one, has the text after it decoded through Decode.
                if (Encoding.ASCII.GetString(d, 0, 8) == "UNICODE\0")
                {
                    var utf16 = order == BitConverterEx.ByteOrder.BigEndian ? Encoding.BigEndianUnicode : Encoding.Unicode;
                    // Decoded in the file's byte order but kept as Encoding.Unicode, which serves
                    // only as a marker: ToEntry picks the byte order from the target file again.
                    return new ExifEncodedString(tag, utf16.GetString(d, 8, n - 8).TrimEnd('\0', ' '), Encoding.Unicode);
                }
                // Decode stops at the first NUL, so only trailing spaces need trimming.
                return new ExifEncodedString(tag, Decode(d, 8, n - 8).TrimEnd(' '), null);
            }
            if (t == ExifTagType.Rational && n == 1)
                return new ExifURational(tag, new MathEx.UFraction32(BitConverter.ToUInt32(d, 0), BitConverter.ToUInt32(d, 4)));
            // Other rational arrays, and a latitude or longitude without exactly three parts, stay
            // raw.
            if (t == ExifTagType.Rational && n == 3 && (tag == ExifTag.GPSLatitude || tag == ExifTag.GPSLongitude))
                return new GPSLatitudeLongitude(tag, Enumerable.Range(0, 3).Select(i => new MathEx.UFraction32(BitConverter.ToUInt32(d, 8 * i), BitConverter.ToUInt32(d, 8 * i + 4))).ToArray());
            return new ExifRawProperty(tag, e);
        }
    }

    // Text. ASCII-typed tags are written as UTF-8 (plain ASCII is the same bytes); UserComment and
    // the GPS texts are Undefined with the 8-byte code "ASCII" (Latin-1 bytes) or "UNICODE"
    // (UTF-16 in the file's byte order, for encoding Encoding.Unicode) before the text.
    public class ExifEncodedString : ExifProperty
    {
        string value;

        public ExifEncodedString(ExifTag tag, string value, Encoding encoding) : base(tag)
        {
            this.value = value;
            Encoding = encoding;
        }

        public Encoding Encoding { get; private set; }

        public override object Value
        {
            get { return value; }
        }

        internal override ImageFileDirectoryEntry ToEntry(BitConverterEx.ByteOrder order)
        {
            if (!IsCoded(Tag))
                return Entry(Tag, ExifTagType.Ascii, Encoding.UTF8.GetByteCount(value) + 1, Encoding.UTF8.GetBytes(value + "\0"));
            bool unicode = Encoding is UnicodeEncoding;
            byte[] text = unicode ? (order == BitConverterEx.ByteOrder.BigEndian ? Encoding.BigEndianUnicode : Encoding.Unicode).GetBytes(value) : ASCIIEncoding.ASCII.GetBytes(value);
            // Both codes are exactly 8 bytes, padded with NULs, so Create can read the first 8 and
            // skip them.
            byte[] data = Encoding.ASCII.GetBytes(unicode ? "UNICODE\0" : "ASCII\0\0\0").Concat(text).ToArray();
            return Entry(Tag, ExifTagType.Undefined, data.Length, data);
        }
    }

    // DateTime, DateTimeOriginal and DateTimeDigitized: "yyyy:MM:dd HH:mm:ss" in the file.
    public class ExifDateTime : ExifProperty
    {
        DateTime value;

        public ExifDateTime(ExifTag tag, DateTime value) : base(tag)
        {
            this.value = value;
        }

        public override object Value
        {
            get { return value; }
        }

        public override string ToString()
        {
            return value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        internal override ImageFileDirectoryEntry ToEntry(BitConverterEx.ByteOrder order)
        {
            // Count 20 is the 19 formatted characters plus the NUL.
            return Entry(Tag, ExifTagType.Ascii, 20, Encoding.ASCII.GetBytes(ToString() + "\0"));
        }
    }

    // A tag whose value is one of the enums; written back in the type it was read with.
    public class ExifEnumProperty<T> : ExifProperty where T : struct, Enum
    {
        T value;
        ExifTagType type;

        /// <summary>
        /// Chooses the type the file format expects for the enum: Ascii for the latitude and
        /// longitude references, Byte for the altitude reference, Undefined for FileSource and
        /// SceneType, and Short for all others.
        /// </summary>
        public ExifEnumProperty(ExifTag tag, T value)
            : this(tag, value, value is GPSLatitudeRef || value is GPSLongitudeRef ? ExifTagType.Ascii
                : value is GPSAltitudeRef ? ExifTagType.Byte
                : value is FileSource || value is SceneType ? ExifTagType.Undefined : ExifTagType.Short)
        {
        }

        public ExifEnumProperty(ExifTag tag, T value, ExifTagType type) : base(tag)
        {
            this.value = value;
            this.type = type;
        }

        public override object Value
        {
            get { return value; }
        }

        internal override ImageFileDirectoryEntry ToEntry(BitConverterEx.ByteOrder order)
        {
            // Convert.ToUInt32 gives the member's number; a GPS reference yields its letter's
            // code, e.g. 87 for 'W'.
            uint n = Convert.ToUInt32(value);
            if (type == ExifTagType.Short)
                return Entry(Tag, type, 1, BitConverter.GetBytes((ushort)n));
            if (type == ExifTagType.Long)
                return Entry(Tag, type, 1, BitConverter.GetBytes(n));
            // Byte, Ascii and Undefined share this path: the low byte of the number, then a NUL.
            // Ascii counts both bytes and the others count 1, and Write copies only count bytes.
            return Entry(Tag, type, type == ExifTagType.Ascii ? 2 : 1, new byte[] { (byte)n, 0 });
        }
    }

    // One unsigned rational, e.g. ExposureTime "1/250 sec", FNumber "f/2.8".
    public class ExifURational : ExifProperty
    {
        MathEx.UFraction32 value;

        public ExifURational(ExifTag tag, MathEx.UFraction32 value) : base(tag)
        {
            this.value = value;
        }

        public override object Value
        {
            get { return value; }
        }

        public override string ToString()
        {
            switch (Tag)
            {
                // Exposure time shows the stored fraction as it is, e.g. 10/2500 stays "10/2500
                // sec"; the other cases use UFraction32's decimal text, e.g. 28/10 gives "f/2.8".
                case ExifTag.ExposureTime: return value.Numerator + "/" + value.Denominator + " sec";
                case ExifTag.FNumber: return "f/" + value;
                case ExifTag.FocalLength: return value + " mm";
                case ExifTag.GPSAltitude: return value + " m";
                default: return value.ToString();
            }
        }

        internal override ImageFileDirectoryEntry ToEntry(BitConverterEx.ByteOrder order)
        {
            return Entry(Tag, ExifTagType.Rational, 1, Rationals(value));
        }
    }

    // GPSLatitude or GPSLongitude: degrees, minutes and seconds as three rationals; the sign is in the Ref tag.
    public class GPSLatitudeLongitude : ExifProperty
    {
        MathEx.UFraction32[] parts;

        /// <summary>
        /// Each float goes through UFraction32(float), which throws for a negative or NaN value.
        /// </summary>
        public GPSLatitudeLongitude(ExifTag tag, float degrees, float minutes, float seconds)
            : this(tag, new[] { new MathEx.UFraction32(degrees), new MathEx.UFraction32(minutes), new MathEx.UFraction32(seconds) })
        {
        }

        internal GPSLatitudeLongitude(ExifTag tag, MathEx.UFraction32[] parts) : base(tag)
        {
            this.parts = parts;
        }

        public override object Value
        {
            get { return parts; }
        }

        // Decimal degrees.
        public float ToFloat()
        {
            // Example: 51/1, 30/1 and 36/1 give 51 + 30/60 + 36/3600 = 51.51; a part with a zero
            // denominator counts as 0, and no sign is applied here.
            return (float)(parts[0].ToDouble() + parts[1].ToDouble() / 60 + parts[2].ToDouble() / 3600);
        }

        public override string ToString()
        {
            return parts[0] + "° " + parts[1] + "' " + parts[2] + "\"";
        }

        internal override ImageFileDirectoryEntry ToEntry(BitConverterEx.ByteOrder order)
        {
            return Entry(Tag, ExifTagType.Rational, 3, Rationals(parts));
        }
    }

    // Any other tag, kept as the file's entry. Value: a number (or an array of them) in the entry's
    // type, an unsigned rational as UFraction32, a signed one as double, Undefined as bytes.
    public class ExifRawProperty : ExifProperty
    {
        ImageFileDirectoryEntry entry;

        internal ExifRawProperty(ExifTag tag, ImageFileDirectoryEntry entry) : base(tag)
        {
            this.entry = entry;
        }

        public override object Value
        {
            get
            {
                var t = (ExifTagType)entry.Type;
                if (t == ExifTagType.Undefined)
                    return entry.Data.Take((int)entry.Count).ToArray();
                object[] items = Enumerable.Range(0, (int)entry.Count).Select(i => Item(t, entry.Data, i)).ToArray();
                // A single value is unwrapped; Count 0 gives an empty array, and several values
                // give an object array.
                return items.Length == 1 ? items[0] : items;
            }
        }

        static object Item(ExifTagType t, byte[] d, int i)
        {
            // Create never builds a raw property for an Ascii entry, so there is no Ascii case;
            // Double and any unlisted type fall to the default.
            switch (t)
            {
                case ExifTagType.Byte: return d[i];
                case ExifTagType.SByte: return (sbyte)d[i];
                case ExifTagType.Short: return BitConverter.ToUInt16(d, 2 * i);
                case ExifTagType.SShort: return BitConverter.ToInt16(d, 2 * i);
                case ExifTagType.Long: return BitConverter.ToUInt32(d, 4 * i);
                case ExifTagType.SLong: return BitConverter.ToInt32(d, 4 * i);
                case ExifTagType.Rational: return new MathEx.UFraction32(BitConverter.ToUInt32(d, 8 * i), BitConverter.ToUInt32(d, 8 * i + 4));
                // A signed rational becomes a double quotient, e.g. -1/3 gives about -0.3333.
                case ExifTagType.SRational: return (double)BitConverter.ToInt32(d, 8 * i) / BitConverter.ToInt32(d, 8 * i + 4);
                case ExifTagType.Float: return BitConverter.ToSingle(d, 4 * i);
                default: return BitConverter.ToDouble(d, 8 * i);
            }
        }

        internal override ImageFileDirectoryEntry ToEntry(BitConverterEx.ByteOrder order)
        {
            // Returns the entry as it was read: its Data is already in system order, and Write
            // swaps it to the output's order.
            return entry;
        }
    }
}
