/*
 * Loads one JPEG from a stream into a read-only bundle holding the decoded bitmap and its pixel
 * size, the stream length, the parsed image file and its Exif data, and the name, album and date
 * passed in. All the work happens in the constructor, which closes the stream whether or not
 * loading succeeds. On any failure a message box is shown and IsValid stays false, so callers
 * should check IsValid before relying on the other properties.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Globalization;
using ExifLibrary;

namespace ImageMap
{
    public class JpegRuntimeInfo
    {
        private bool _isValid;
        private string _jpegName = string.Empty;
        private string _jpegAlbum = string.Empty;
        private DateTime _jpegDateTime;
        private int _jpegWidth;
        private int _jpegHeight;
        private long _jpegLength;
        private ImageFile _jpegFile;
        private ExifInfo _jpegExifInfo;
        private BitmapImage _jpegBitmap;

        public string Name
        {
            get { return _jpegName; }
        }

        public bool IsValid
        {
            get { return _isValid; }
        }

        public string Album
        {
            get { return _jpegAlbum; }
        }

        public DateTime DateTime
        {
            get { return _jpegDateTime; }
        }

        public int Width
        {
            get { return _jpegWidth; }
        }

        public int Height
        {
            get { return _jpegHeight; }
        }

        public long Length
        {
            get { return _jpegLength; }
        }

        public ImageFile File
        {
            get { return _jpegFile; }
        }

        public ExifInfo Exif
        {
            get { return _jpegExifInfo; }
        }

        public BitmapImage Bitmap
        {
            get { return _jpegBitmap; }
        }

        public JpegRuntimeInfo(Stream jpeg, string name, string album, DateTime dateTime)
        {
            try
            {
                // Keeps only the file name without its folder or extension, so "photos/beach.jpg"
                // becomes "beach".
                _jpegName = Path.GetFileNameWithoutExtension(name);
                _jpegAlbum = album;
                _jpegDateTime = dateTime;

                _jpegBitmap = new BitmapImage();
                // None turns off delayed creation, so PixelWidth and PixelHeight are already set
                // once SetSource returns.
                _jpegBitmap.CreateOptions = BitmapCreateOptions.None;
                _jpegBitmap.SetSource(jpeg);
                _jpegWidth = _jpegBitmap.PixelWidth;
                _jpegHeight = _jpegBitmap.PixelHeight;
                _jpegLength = jpeg.Length;

                // FromStream seeks back to the start itself, so it reads from the first byte even
                // though the bitmap has already read the stream.
                _jpegFile = ImageFile.FromStream(jpeg);
                _jpegExifInfo = new ExifInfo(_jpegFile);

                _isValid = true;
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, AppResources.FailedToReadExif, 
                    _jpegName, e.Message), AppResources.Error, MessageBoxButton.OK);
            }

            // Runs after both success and failure, so the caller must not use the stream once the
            // constructor returns.
            jpeg.Close();
        }
    }
}
