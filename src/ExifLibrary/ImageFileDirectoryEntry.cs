/*
 * Parses one 12-byte IFD entry from a raw TIFF/EXIF byte buffer into tag, type, count and value
 * bytes. FromBytes reads the three header fields in the file's byte order and copies the 4-byte
 * value-or-offset field. It sizes the value with GetBaseLength; if the value exceeds 4 bytes, it
 * follows that field as an offset and copies the out-of-line value. When the file order differs
 * from the system order, each element is byte-reversed, so Data holds system-order values.
 * Out-of-range offsets, oversized values and unknown types throw ArgumentException.
 */
using System;
using System.Linq;
using System.Text;

namespace ExifLibrary
{
    // Struct Image File Directory (IFD) Entry
    public struct ImageFileDirectoryEntry
    {
        #region Fields
        public ushort Tag;
        public ushort Type;
        public UInt32 Count;
        /// <summary>
        /// After FromBytes, holds the 4 inline bytes when the value fits in 4 bytes (even for a
        /// count of 0), otherwise exactly Count times the element size bytes copied from the value
        /// offset.
        /// </summary>
        public byte[] Data; 
        #endregion

        #region Constructor

        public ImageFileDirectoryEntry( ushort tag, ushort type, UInt32 count, byte[] data )
        {
            this.Tag = tag;
            this.Type = type;
            this.Count = count;
            this.Data = data;
        }

        #endregion

        #region Public methods

        public static ImageFileDirectoryEntry FromBytes( byte[] data, UInt32 offset, BitConverterEx.ByteOrder byteOrder )
        {
            // Widening to ulong keeps offset + 12 from wrapping around UInt32.MaxValue and
            // slipping past the check.
            if ((ulong)offset + 12 > (ulong)data.Length)
            {
                throw new ArgumentException("Entry offset is outside the data.", "offset");
            }

            // Convert the 2 first bytes to unsigned 16-bit integer, then convert them back (if needed)
            UInt16 tag = BitConverterEx.ToUInt16(data, offset, byteOrder, BitConverterEx.SystemByteOrder);
            UInt16 type = BitConverterEx.ToUInt16(data, offset + 2, byteOrder, BitConverterEx.SystemByteOrder);
            UInt32 count = BitConverterEx.ToUInt32(data, offset + 4, byteOrder, BitConverterEx.SystemByteOrder);
            // These 4 bytes are the value itself when it fits, otherwise a file-order offset to
            // it, resolved below.
            byte[] valueOrOffset = new byte[4];
            Array.Copy(data, (int)offset + 8, valueOrOffset, 0, 4);

            UInt32 baseLength = GetBaseLength(type);

            // The ulong product cannot overflow even for a Count near UInt32.MaxValue times 8; for
            // example, 3 Shorts give 6 bytes. Bounding it by data.Length also makes the UInt32 and
            // int casts below lossless.
            ulong totalLength = (ulong)count * baseLength;
            if (totalLength > (ulong)data.Length)
            {
                throw new ArgumentException("Entry length exceeds the available data.", "data");
            }

            UInt32 length = (UInt32)totalLength;
            // Example: 2 Shorts (4 bytes) stay inline, while 3 Shorts (6 bytes) are read from
            // valueOffset.
            if (length > 4)
            {
                // The offset is decoded in the file's byte order before it is used to index data.
                UInt32 valueOffset = BitConverterEx.ToUInt32(valueOrOffset, 0, byteOrder, BitConverterEx.SystemByteOrder);
                if ((ulong)valueOffset + length > (ulong)data.Length)
                {
                    throw new ArgumentException("Entry value is outside the data.", "data");
                }
                valueOrOffset = new byte[length];
                Array.Copy(data, (int)valueOffset, valueOrOffset, 0, (int)length);
            }

            // Convert the value data back
            if (byteOrder != BitConverterEx.SystemByteOrder)
            {
                // Each element of baseLength bytes is reversed in place so Data ends up in system
                // byte order; a rational's numerator and denominator are reversed each. For inline
                // values shorter than 4 bytes, the trailing padding is left as is.
                if (type == (ushort)ExifTagType.Rational || type == (ushort)ExifTagType.SRational)
                    baseLength = 4;
                // Example: 2 Rationals give length 16 and, with baseLength reset to 4, four 4-byte
                // reversals. A Count of 0 gives length 0 and no iterations.
                for (uint i = 0; i < length / baseLength; i++)
                {
                    byte[] swapBuffer = new byte[baseLength];
                    Array.Copy(valueOrOffset, (int)(i * baseLength), swapBuffer, 0, (int)baseLength);
                    Array.Reverse(swapBuffer);
                    Array.Copy(swapBuffer, 0, valueOrOffset, (int)(i * baseLength), (int)baseLength);
                }
            }

            return new ImageFileDirectoryEntry(tag, type, count, valueOrOffset);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Maps an EXIF type code to its element size in bytes, which FromBytes uses both for the
        /// total length and as the swap unit.
        /// </summary>
        private static uint GetBaseLength(ushort type)
        {
            if (type == (ushort)ExifTagType.Byte || type == (ushort)ExifTagType.SByte)
            {
                return 1;
            }
            else if (type == (ushort)ExifTagType.Ascii || type == (ushort)ExifTagType.Undefined)
            {
                return 1;
            }
            else if (type == (ushort)ExifTagType.Short || type == (ushort)ExifTagType.SShort)
            {
                return 2;
            }
            else if (type == (ushort)ExifTagType.Long || type == (ushort)ExifTagType.SLong)
            {
                return 4;
            }
            else if (type == (ushort)ExifTagType.Rational || type == (ushort)ExifTagType.SRational)
            {
                return 8;
            }
            else if (type == (ushort)ExifTagType.Float)
            {
                return 4;
            }
            else if (type == (ushort)ExifTagType.Double)
            {
                return 8;
            }
            else
            {
                // Because this throws, FromBytes rejects an entry of unrecognised type before
                // touching its value.
                throw new ArgumentException("Unknown type identifier.", "type");
            }
        }

        #endregion
    }
}
