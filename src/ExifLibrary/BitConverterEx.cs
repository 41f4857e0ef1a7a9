/*
 * Reads and writes 16- and 32-bit unsigned integers in a chosen byte order, and holds the unsigned
 * rational that EXIF tags store. The TIFF code calls these with the file's order and
 * SystemByteOrder as from and to, in either direction, so values cross between the file's bytes
 * and the platform's BitConverter. UFraction32 turns floats into rationals, and rationals back
 * into doubles and text.
 */
using System;
using System.Globalization;

namespace ExifLibrary
{
    // BitConverter for data in a given byte order: the bytes are reversed when "from" and "to" differ.
    public static class BitConverterEx
    {
        public enum ByteOrder
        {
            LittleEndian,
            BigEndian
        }

        public static ByteOrder SystemByteOrder
        {
            get { return BitConverter.IsLittleEndian ? ByteOrder.LittleEndian : ByteOrder.BigEndian; }
        }

        public static ushort ToUInt16(byte[] value, long startIndex, ByteOrder from, ByteOrder to)
        {
            // Example: the bytes 00 2A of a big-endian file, read on a little-endian machine, are
            // copied and reversed to 2A 00, so BitConverter yields 42.
            return BitConverter.ToUInt16(Order(value, startIndex, 2, from, to), 0);
        }

        public static uint ToUInt32(byte[] value, long startIndex, ByteOrder from, ByteOrder to)
        {
            return BitConverter.ToUInt32(Order(value, startIndex, 4, from, to), 0);
        }

        public static byte[] GetBytes(ushort value, ByteOrder from, ByteOrder to)
        {
            // BitConverter.GetBytes gives the system's order, so callers pass SystemByteOrder as
            // from; the bytes are reversed only when the target order differs.
            return Order(BitConverter.GetBytes(value), 0, 2, from, to);
        }

        public static byte[] GetBytes(uint value, ByteOrder from, ByteOrder to)
        {
            return Order(BitConverter.GetBytes(value), 0, 4, from, to);
        }

        private static byte[] Order(byte[] value, long startIndex, int length, ByteOrder from, ByteOrder to)
        {
            // Works on a copy of the slice, so the caller's array is never reversed in place; a
            // slice past the array's end makes Array.Copy throw.
            byte[] b = new byte[length];
            Array.Copy(value, startIndex, b, 0, length);
            if (from != to)
                Array.Reverse(b);
            return b;
        }
    }

    public static class MathEx
    {
        // An unsigned EXIF rational.
        public struct UFraction32
        {
            public uint Numerator;
            public uint Denominator;

            public UFraction32(uint numerator, uint denominator)
            {
                Numerator = numerator;
                Denominator = denominator;
            }

            // The shortest power-of-ten fraction that holds the float's precision: 123.4f is 1234/10.
            public UFraction32(float value)
            {
                double v = value;
                // The negated test also rejects NaN, because every comparison with NaN is false.
                if (!(v >= 0 && v <= uint.MaxValue))
                    throw new ArgumentOutOfRangeException("value", "A fraction of 32-bit unsigned parts can't hold " + value + ".");
                uint den = 1;
                // Each pass multiplies the denominator by ten and stops when rounding is within a
                // relative 1e-7 of the value, at 1000000000, or before the numerator would pass
                // uint.MaxValue. Example 0.5f: at 1 it rounds to 0, which is off by 0.5, so den
                // becomes 10 and the result is 5/10, left unreduced; 0 stops at once as 0/1.
                while (den < 1000000000 && v * den * 10 <= uint.MaxValue && Math.Abs(Math.Round(v * den) / den - v) > v * 1e-7)
                    den *= 10;
                Numerator = (uint)Math.Round(v * den);
                Denominator = den;
            }

            // Zero when the denominator is 0.
            public double ToDouble()
            {
                return Denominator == 0 ? 0 : (double)Numerator / Denominator;
            }

            // Decimal text, e.g. "2.8" or "72"; "n/0" for a zero denominator.
            public override string ToString()
            {
                // Example: 7/2 gives "3.5" and 1/3 gives "0.3333", with at most four decimals.
                return Denominator == 0 ? Numerator + "/0" : ToDouble().ToString("0.####", CultureInfo.InvariantCulture);
            }
        }
    }
}
