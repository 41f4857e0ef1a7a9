/*
 * Converts between strings and bytes at one byte per character, through a lazily created
 * singleton. Characters with a code of at most 0xFF are stored as that byte value, and any higher
 * character becomes '?', so the output length always equals the string length. For example, "é"
 * (233) gives byte 233, while "€" (0x20AC) gives 63. Only the whole-string GetBytes and the ranged
 * GetString do any work; the other conversion and count overrides throw NotSupportedException.
 */
using System;
using System.Text;

namespace ExifLibrary
{
    public class ASCIIEncoding : Encoding
    {
        private static object syncRoot = new Object();

        /// <summary>
        /// This is the upper bound on a character code that is kept as-is; GetBytes replaces
        /// anything above it with '?'.
        /// </summary>
        public const int max = 0x00FF;

        private static ASCIIEncoding ascii = null;

        private ASCIIEncoding() { }

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two threads that both saw null from each building an instance.
        /// </summary>
        public static ASCIIEncoding ASCII
        {
            get
            {
                if (ascii == null)
                {
                    lock (syncRoot)
                    {
                        if (ascii == null)
                        {
                            ascii = new ASCIIEncoding();
                        }
                    }
                }

                return ascii;
            }
        }

        public override string WebName
        {
            get
            {
                return "US-ASCII";
            }
        }

        public override byte[] GetBytes(string s)
        {
            byte[] val = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch <= max)
                {
                    val[i] = (byte)ch;
                }
                else
                {
                    val[i] = (byte)'?';
                }
            }
            return val;
        }

        public override string GetString(byte[] bytes, int index, int count)
        {
            StringBuilder val = new StringBuilder(bytes.Length);
            // Reads exactly count bytes starting at index, and widens each byte to the char with
            // the same code.
            for (int i = index; i < index + count; i++)
            {
                byte b = bytes[i];
                val.Append(b > max ? '?' : (char)b);
            }

            return val.ToString();
        }

        public override Int32 GetMaxCharCount(Int32 byteCount)
        {
            throw new NotSupportedException();
        }

        public override Int32 GetMaxByteCount(Int32 byteCount)
        {
            throw new NotSupportedException();
        }

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            throw new NotSupportedException();
        }

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            throw new NotSupportedException();
        }

        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            throw new NotSupportedException();
        }

        public override int GetByteCount(char[] chars, int index, int count)
        {
            throw new NotSupportedException();
        }
    }
}
