// Stand-in for XNA's Rectangle and the phone's media library (Microsoft.Xna.Framework.Media) on a folder: each subfolder of MediaLibrary.Folder is an album.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MetadataExtractor;
using Directory = System.IO.Directory;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace Microsoft.Xna.Framework
{
    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public bool Contains(int x, int y)
        {
            return x >= X && x < X + Width && y >= Y && y < Y + Height;
        }
    }
}

// Namespaces MainPage.xaml.cs imports without using any of their types.
namespace Microsoft.Xna.Framework.Audio { internal static class Unused { } }
namespace Microsoft.Xna.Framework.GamerServices { internal static class Unused { } }
namespace Microsoft.Xna.Framework.Graphics { internal static class Unused { } }
namespace Microsoft.Xna.Framework.Input { internal static class Unused { } }

namespace Microsoft.Xna.Framework.Media
{
    public sealed class MediaLibrary : IDisposable
    {
        // Host setting: the pictures folder; its subfolders are the albums.
        public static string Folder { get; set; }

        public PictureCollection Pictures
        {
            get
            {
                List<Picture> pictures = new List<Picture>();
                if (Folder != null && Directory.Exists(Folder))
                {
                    // Only JPEG files directly inside each album folder are listed, in ordinal
                    // name order; files at the top of Folder are left out, and an unset or missing
                    // Folder gives an empty collection, whereas the phone lists every picture in
                    // its library.
                    foreach (string album in Directory.GetDirectories(Folder).OrderBy(d => d, StringComparer.Ordinal))
                    {
                        pictures.AddRange(Directory.GetFiles(album).Where(IsPicture).OrderBy(f => f, StringComparer.Ordinal).Select(f => new Picture(f)));
                    }
                }
                return new PictureCollection(pictures);
            }
        }

        // The library holds pictures only: files that start with a JPEG's start-of-image marker.
        private static bool IsPicture(string path)
        {
            using (FileStream f = File.OpenRead(path))
            {
                return f.ReadByte() == 0xFF && f.ReadByte() == 0xD8;
            }
        }

        // A token is the picture's path relative to Folder, e.g. "Camera Roll/a.jpg".
        public Picture GetPictureFromToken(string token)
        {
            string path = Path.Combine(Folder ?? string.Empty, token);
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("No picture for the token " + token);
            }
            return new Picture(path);
        }

        public Picture SavePicture(string name, Stream source)
        {
            return Save("Saved Pictures", name, source);
        }

        public Picture SavePictureToCameraRoll(string name, Stream source)
        {
            return Save("Camera Roll", name, source);
        }

        private static Picture Save(string album, string name, Stream source)
        {
            if (Folder == null)
            {
                throw new InvalidOperationException("No media library folder");
            }
            string path = Path.Combine(Folder, album, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = File.Create(path))
            {
                source.CopyTo(file);
            }
            return new Picture(path);
        }

        public void Dispose()
        {
        }
    }

    public sealed class PictureCollection : IEnumerable<Picture>
    {
        private readonly List<Picture> pictures;

        internal PictureCollection(List<Picture> pictures)
        {
            this.pictures = pictures;
        }

        public int Count
        {
            get { return pictures.Count; }
        }

        public IEnumerator<Picture> GetEnumerator()
        {
            return pictures.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class PictureAlbum
    {
        internal PictureAlbum(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public sealed class Picture
    {
        private readonly string path;

        internal Picture(string path)
        {
            this.path = path;
            Name = System.IO.Path.GetFileName(path);
            Date = File.GetLastWriteTime(path);
            Album = new PictureAlbum(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path)));
        }

        public string Name { get; private set; }

        public DateTime Date { get; private set; }

        public PictureAlbum Album { get; private set; }

        // The file is read at once, so no handle stays open however the caller treats the stream.
        public Stream GetImage()
        {
            return new MemoryStream(File.ReadAllBytes(path), false);
        }

        // The phone keeps a small thumbnail; here it is the one the camera put in the EXIF block, else the picture.
        public Stream GetThumbnail()
        {
            byte[] data = File.ReadAllBytes(path);
            try
            {
                ExifThumbnailDirectory exif = JpegMetadataReader.ReadMetadata(new MemoryStream(data, false)).OfType<ExifThumbnailDirectory>().FirstOrDefault();
                int tiff = data.AsSpan().IndexOf("Exif\0\0"u8) + 6;
                if (exif != null && tiff > 5 && exif.TryGetInt32(ExifThumbnailDirectory.TagThumbnailOffset, out int offset)
                    && exif.TryGetInt32(ExifThumbnailDirectory.TagThumbnailLength, out int length) && length > 0 && tiff + offset + length <= data.Length)
                {
                    return new MemoryStream(data, tiff + offset, length, false);
                }
            }
            catch (ImageProcessingException)
            {
            }
            return new MemoryStream(data, false);
        }
    }
}
