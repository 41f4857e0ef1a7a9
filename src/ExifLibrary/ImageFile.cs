using System.Text;
using System.IO;

namespace ExifLibrary
{
    /// <summary>
    /// Represent a generic image file
    /// </summary>
    public abstract class ImageFile
    {
        /// <summary>
        /// Format stays Unknown until a subclass sets it, and Properties is never null on any
        /// instance.
        /// </summary>
        protected ImageFile()
        {
            this.Format = ImageFileFormat.Unknown;
            this.Properties = new ExifPropertyCollection();
        }

        /// <summary>
        /// Gets the image file format
        /// </summary>
        public ImageFileFormat Format { get; protected set; }

        /// <summary>
        /// Gets the list of EXIF properties of the image
        /// </summary>
        public ExifPropertyCollection Properties { get; private set; }

        /// <summary>
        /// Gets or sets the thumbnail of the image
        /// </summary>
        public ImageFile Thumbnail { get; set; }

        /// <summary>
        /// Defines the property operator [] (get and set).
        /// </summary>
        /// <param name="key">Property type</param>
        /// <returns>Value</returns>
        public ExifProperty this[ExifTag key]
        {
            get
            {
                return this.Properties[key];
            }
            set
            {
                this.Properties[key] = value;
            }
        }

        /// <summary>
        /// Saves an image file to a given path
        /// </summary>
        /// <param name="filename">File path</param>
        public virtual void Save(string filename)
        {
            // FileMode.Create truncates an existing file; the stream is closed even if Save
            // throws.
            using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Save(fs);
            }
        }

        /// <summary>
        /// Saves the image file to the stream
        /// </summary>
        /// <param name="stream">The stream to save the image file to</param>
        public abstract void Save(Stream stream);

        /// <summary>
        /// Creates an ImageFile object from a file
        /// </summary>
        /// <param name="filename">File path</param>
        /// <returns>ImageFile object</returns>
        public static ImageFile FromFile(string filename)
        {
            // FileShare.Read lets other readers open the file while it is parsed; the stream is
            // disposed once FromStream returns.
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return FromStream(fs);
            }
        }

        /// <summary>
        /// Creates an ImageFile object from a stream
        /// </summary>
        /// <param name="stream">The stream to read image data from</param>
        /// <returns>ImageFile object</returns>
        public static ImageFile FromStream(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);

            byte[] ident = new byte[8];

            // The signature is always read from the very start, whatever the stream's current
            // position; fewer than eight bytes means the file cannot be identified.
            stream.Seek(0, SeekOrigin.Begin);
            if (stream.Read(ident, 0, ident.Length) != ident.Length)
            {
                throw new NotValidImageFileException();
            }

            // JPEG files begin with the start-of-image marker 0xFF 0xD8.
            if (ident[0] == 0xFF && ident[1] == 0xD8)
            {
                return new JPEGFile(stream);
            }
            else
            {
                string type = ASCIIEncoding.ASCII.GetString(ident, 0, 4);
                // A TIFF header is the byte order mark "MM" (big-endian) or "II" (little-endian)
                // followed by 42 written in that byte order.
                if (type == "MM\x00\x2A" || type == "II\x2A\x00")
                {
                    return new TIFFFile(stream);
                }
                else
                {
                    throw new NotValidImageFileException();
                }
            }
        }
    }
}
