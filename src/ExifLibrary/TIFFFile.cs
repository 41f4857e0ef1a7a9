/*
 * Reads and writes the TIFF structure of tags, both as a whole TIFF file and for the Exif block
 * inside a JPEG. Read walks IFD0, follows its Exif and GPS pointers and the Exif IFD's Interop
 * pointer, then reads the chained IFD1. It keys each entry by IFD and id and drops the pointer and
 * thumbnail-location entries. Write rebuilds those pointers: it writes the IFDs one after another
 * and leaves placeholder values that Link later fills with the offset where each target was
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExifLibrary
{
    // A TIFF file, and the TIFF structure (header, IFD0, Exif, GPS, Interop, IFD1) that a JPEG's
    // Exif block holds too.
    public class TIFFFile : ImageFile
    {
        /// <summary>
        /// Structural tags: Read consumes them and Write creates them, so they don't reach
        /// Properties from Read.
        /// </summary>
        const ushort ExifPointer = 0x8769, GPSPointer = 0x8825, InteropPointer = 0xA005, ThumbnailOffset = 0x201, ThumbnailLength = 0x202;
        /// <summary>
        /// Byte size of one element by TIFF type code, e.g. 3 (Short) is 2 and 5 (Rational) is 8;
        /// index 0 is unused.
        /// </summary>
        static readonly int[] TypeSizes = { 1, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };

        byte[] data;
        BitConverterEx.ByteOrder order;

        public TIFFFile(Stream stream)
        {
            Format = ImageFileFormat.TIFF;
            data = Utility.GetStreamBytes(stream);
            Thumbnail = ThumbnailFrom(Read(data, Properties, out order));
        }

        // Keeps every byte of the file (strips stay where their offsets point) and appends the
        // IFDs rebuilt from Properties, the header pointing to the new IFD0.
        public override void Save(Stream stream)
        {
            byte[] b = Write(Properties, order, ThumbnailBytes(Thumbnail), data);
            stream.Write(b, 0, b.Length);
        }

        internal static ImageFile ThumbnailFrom(byte[] bytes)
        {
            try
            {
                // The IFD1 thumbnail is parsed as a JPEG; bytes that aren't a valid JPEG give a
                // null Thumbnail instead of an error.
                return bytes == null ? null : new JPEGFile(new MemoryStream(bytes));
            }
            catch (Exception e) when (e is NotValidImageFileException || e is NotValidExifFileException)
            {
                return null;
            }
        }

        internal static byte[] ThumbnailBytes(ImageFile thumbnail)
        {
            if (thumbnail == null)
                return null;
            var ms = new MemoryStream();
            thumbnail.Save(ms);
            return ms.ToArray();
        }

        // Reads the tags of a TIFF structure into props and returns the IFD1 JPEG thumbnail, if any.
        // A header or IFD outside the data, or an IFD met twice, throws NotValidExifFileException
        // (a damaged IFD1 is skipped); an entry that can't be read is skipped.
        internal static byte[] Read(byte[] d, ExifPropertyCollection props, out BitConverterEx.ByteOrder order)
        {
            // The first two bytes must be "II" (little-endian) or "MM" (big-endian), followed by
            // 42 in that order.
            if (d.Length < 8 || d[0] != d[1] || (d[0] != 'I' && d[0] != 'M'))
                throw new NotValidExifFileException();
            // o copies the out parameter, because the local function below can't capture an out
            // parameter.
            var o = order = d[0] == 'I' ? BitConverterEx.ByteOrder.LittleEndian : BitConverterEx.ByteOrder.BigEndian;
            var sys = BitConverterEx.SystemByteOrder;
            if (BitConverterEx.ToUInt16(d, 2, o, sys) != 42)
                throw new NotValidExifFileException();
            var seen = new HashSet<uint>();
            uint thumbAt = 0, thumbLength = 0;

            uint ReadIFD(uint at, IFD ifd)
            {
                // seen stops pointer cycles: any offset visited twice throws, even one shared by
                // two IFDs.
                if (!seen.Add(at) || at + 2L > d.Length)
                    throw new NotValidExifFileException();
                int n = BitConverterEx.ToUInt16(d, at, o, sys);
                // Each entry is 12 bytes after a 2-byte count: 3 entries at offset 8 end at 8 + 2
                // + 36 = 46, where the next-IFD offset sits.
                long end = at + 2L + 12L * n;
                if (end > d.Length)
                    throw new NotValidExifFileException();
                for (int i = 0; i < n; i++)
                {
                    ImageFileDirectoryEntry e;
                    try
                    {
                        e = ImageFileDirectoryEntry.FromBytes(d, (uint)(at + 2 + 12 * i), o);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    // Data is in system order, so BitConverter reads a pointer directly; a pointer
                    // tag that isn't a single Long reads as 0 and is stored as an ordinary tag
                    // instead of being followed.
                    uint v = e.Type == (ushort)ExifTagType.Long && e.Count == 1 ? BitConverter.ToUInt32(e.Data, 0) : 0;
                    if (ifd == IFD.IFD0 && e.Tag == ExifPointer && v != 0)
                        ReadIFD(v, IFD.Exif);
                    else if (ifd == IFD.IFD0 && e.Tag == GPSPointer && v != 0)
                        ReadIFD(v, IFD.GPS);
                    else if (ifd == IFD.Exif && e.Tag == InteropPointer && v != 0)
                        ReadIFD(v, IFD.Interop);
                    else if (ifd == IFD.IFD1 && e.Tag == ThumbnailOffset)
                        thumbAt = v;
                    else if (ifd == IFD.IFD1 && e.Tag == ThumbnailLength)
                        thumbLength = v;
                    else
                    {
                        // The IFD goes in the upper 16 bits, so the same id in IFD0 and IFD1 gives
                        // two different keys.
                        var tag = (ExifTag)((int)ifd << 16 | e.Tag);
                        props[tag] = ExifProperty.Create(tag, e, o);
                    }
                }
                // A missing next-IFD offset, when the IFD ends flush with the data, reads as 0 and
                // ends the chain.
                return end + 4 <= d.Length ? BitConverterEx.ToUInt32(d, end, o, sys) : 0;
            }

            uint next = ReadIFD(BitConverterEx.ToUInt32(d, 4, o, sys), IFD.IFD0);
            try
            {
                if (next != 0)
                    ReadIFD(next, IFD.IFD1);
            }
            catch (NotValidExifFileException)
            {
            }
            // The thumbnail is returned only when its length is set and it lies wholly inside d;
            // the long sum keeps offset plus length from wrapping.
            return thumbLength > 0 && thumbAt + (long)thumbLength <= d.Length ? d.Skip((int)thumbAt).Take((int)thumbLength).ToArray() : null;
        }

        // Writes a TIFF structure of props: after head (a whole TIFF file, kept) or a new header.
        // Offsets count from the structure's start; each IFD and value begins on an even offset.
        internal static byte[] Write(ExifPropertyCollection props, BitConverterEx.ByteOrder order, byte[] thumbnail, byte[] head)
        {
            // Six lists indexed by IFD number; index 0 and numbers above 5 are never written, so
            // properties in those are dropped.
            var ifds = Enumerable.Range(0, 6).Select(i => new List<ImageFileDirectoryEntry>()).ToArray();
            foreach (ExifProperty p in props.Values)
            {
                int i = (int)ExifProperty.IFDOf(p.Tag);
                if (i >= 1 && i <= 5)
                    ifds[i].Add(p.ToEntry(order));
            }
            List<ImageFileDirectoryEntry> ifd0 = ifds[1], exif = ifds[2], gps = ifds[3], interop = ifds[4], ifd1 = ifds[5];
            // A GPS IFD lacking an entry with id 0 gets one of 4 Bytes added.
            if (gps.Count > 0 && !gps.Any(e => e.Tag == 0))
                gps.Add(new ImageFileDirectoryEntry(0, (ushort)ExifTagType.Byte, 4, new byte[] { 2, 3, 0, 0 }));
            // Pointers are added child-first, so each parent that gains a non-empty child also
            // gets its pointer: Interop entries force a pointer in Exif, which then forces one in
            // IFD0.
            if (interop.Count > 0)
                exif.Add(Pointer(InteropPointer));
            if (exif.Count > 0)
                ifd0.Add(Pointer(ExifPointer));
            if (gps.Count > 0)
                ifd0.Add(Pointer(GPSPointer));
            if (thumbnail != null)
            {
                ifd1.Add(Pointer(ThumbnailOffset));
                ifd1.Add(new ImageFileDirectoryEntry(ThumbnailLength, (ushort)ExifTagType.Long, 1, BitConverter.GetBytes((uint)thumbnail.Length)));
            }

            var ms = new MemoryStream();
            bool big = order == BitConverterEx.ByteOrder.BigEndian;
            if (head == null)
                ms.Write(new byte[] { (byte)(big ? 'M' : 'I'), (byte)(big ? 'M' : 'I'), (byte)(big ? 0 : 42), (byte)(big ? 42 : 0), 0, 0, 0, 0 });
            else
                ms.Write(head);
            if (ms.Length % 2 == 1)
                ms.WriteByte(0);
            // Bytes 4-7 hold the IFD0 offset; with a kept TIFF file this overwrites the old
            // pointer and leaves the old IFDs as unreferenced bytes.
            Link(ms, 4, order);
            var at0 = WriteIFD(ms, ifd0, order);
            if (exif.Count > 0)
            {
                // Each Link fills a pointer written as zeros earlier with the current end of the
                // stream, just before that IFD is written there.
                Link(ms, at0[ExifPointer], order);
                var at = WriteIFD(ms, exif, order);
                if (interop.Count > 0)
                {
                    Link(ms, at[InteropPointer], order);
                    WriteIFD(ms, interop, order);
                }
            }
            if (gps.Count > 0)
            {
                Link(ms, at0[GPSPointer], order);
                WriteIFD(ms, gps, order);
            }
            if (ifd1.Count > 0)
            {
                // IFD1 hangs off IFD0's next-IFD link (key -1), not off a tag; without IFD1 that
                // link stays 0.
                Link(ms, at0[-1], order);
                var at = WriteIFD(ms, ifd1, order);
                if (thumbnail != null)
                {
                    // The thumbnail goes right after IFD1 and its values, and ThumbnailOffset
                    // points to it.
                    Link(ms, at[ThumbnailOffset], order);
                    ms.Write(thumbnail);
                }
            }
            return ms.ToArray();
        }

        static ImageFileDirectoryEntry Pointer(ushort tag)
        {
            // A one-Long entry with a zero value, filled by Link once the target's offset is
            // known.
            return new ImageFileDirectoryEntry(tag, (ushort)ExifTagType.Long, 1, new byte[4]);
        }

        // Points the 4 bytes at "at" to the end of the stream, where the next part goes.
        static void Link(MemoryStream ms, long at, BitConverterEx.ByteOrder order)
        {
            // The offset is the stream length in the output's byte order; returning to the end
            // afterwards lets the next part append right where the pointer says.
            byte[] b = BitConverterEx.GetBytes((uint)ms.Length, BitConverterEx.SystemByteOrder, order);
            ms.Position = at;
            ms.Write(b);
            ms.Position = ms.Length;
        }

        // Writes an IFD at the end of ms, its entries sorted by tag and their long values after it;
        // returns where each entry's value field (key: tag id) and the next-IFD link (key -1) are.
        static Dictionary<int, long> WriteIFD(MemoryStream ms, List<ImageFileDirectoryEntry> entries, BitConverterEx.ByteOrder order)
        {
            var sys = BitConverterEx.SystemByteOrder;
            var at = new Dictionary<int, long>();
            var values = new MemoryStream();
            // Values longer than 4 bytes go after the count, 12 bytes per entry and the 4-byte
            // next link: 3 entries at offset 100 put them from 142.
            long valuesAt = ms.Position + 2 + 12 * entries.Count + 4;
            // Sorted in place, so the caller's list ends up ordered by tag too.
            entries.Sort((a, b) => a.Tag.CompareTo(b.Tag));
            ms.Write(BitConverterEx.GetBytes((ushort)entries.Count, sys, order));
            foreach (ImageFileDirectoryEntry e in entries)
            {
                // Data back to the file's order: element by element, a rational's two Longs each.
                int size = TypeSizes[e.Type], unit = e.Type == (ushort)ExifTagType.Rational || e.Type == (ushort)ExifTagType.SRational ? 4 : size;
                // Sized from Count and the type: short Data is zero-filled and extra Data is cut.
                byte[] b = new byte[size * e.Count];
                Array.Copy(e.Data, b, Math.Min(b.Length, e.Data.Length));
                if (order != sys)
                    for (int i = 0; i + unit <= b.Length; i += unit)
                        Array.Reverse(b, i, unit);
                ms.Write(BitConverterEx.GetBytes(e.Tag, sys, order));
                ms.Write(BitConverterEx.GetBytes(e.Type, sys, order));
                ms.Write(BitConverterEx.GetBytes(e.Count, sys, order));
                // Records where the value field is, so Link can later write a pointer's target
                // there.
                at[e.Tag] = ms.Position;
                if (b.Length > 4)
                {
                    // Points to where this value will sit once the values buffer follows the IFD;
                    // each value is padded to an even length.
                    byte[] offset = BitConverterEx.GetBytes((uint)(valuesAt + values.Length), sys, order);
                    values.Write(b);
                    if (values.Length % 2 == 1)
                        values.WriteByte(0);
                    b = offset;
                }
                ms.Write(b);
                // Values of 4 bytes or fewer sit inline, left-aligned and zero-padded to 4.
                ms.Write(new byte[4 - b.Length]);
            }
            at[-1] = ms.Position;
            ms.Write(new byte[4]);
            // The IFD and its values each have an even length, so the next part written at the end
            // also starts on an even offset.
            values.WriteTo(ms);
            return at;
        }
    }
}
