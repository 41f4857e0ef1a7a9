/*
 * Copies a whole stream into a new byte array, rewinding it to the start first so that bytes
 * already read are still included; the stream must therefore support seeking.
 */
using System.IO;

namespace ExifLibrary
{
    public class Utility
    {
        public static byte[] GetStreamBytes(Stream stream)
        {
            using (var data = new MemoryStream())
            {
                stream.Seek(0, SeekOrigin.Begin);

                byte[] buf = new byte[32768];
                int count;
                while ((count = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    data.Write(buf, 0, count);
                }
                return data.ToArray();
            }
        }
    }
}
