// Stand-in for Silverlight's System.Windows.Media (+Imaging): colours, brushes, transforms, the tree walker, bitmaps (pixel size only).
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Black { get; } = Color.FromArgb(255, 0, 0, 0);
        public static Color White { get; } = Color.FromArgb(255, 255, 255, 255);
        public static Color Red { get; } = Color.FromArgb(255, 255, 0, 0);
        public static Color Transparent { get; } = Color.FromArgb(0, 255, 255, 255);
    }

    public abstract class Brush : DependencyObject
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public override string ToString()
        {
            return Color.ToString();
        }
    }

    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        public string Source { get; }
    }

    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public abstract class GeneralTransform : DependencyObject
    {
        public abstract Point Transform(Point point);
    }

    internal sealed class Translation : GeneralTransform
    {
        private readonly double x, y;

        public Translation(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public override Point Transform(Point point)
        {
            return new Point(point.X + x, point.Y + y);
        }
    }

    // Walks the logical children: panels, contents, items' containers, context menus, map layers.
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            return reference.AllChildren.Count();
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return reference.AllChildren.ElementAt(childIndex);
        }
    }

    public abstract class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions
    {
        None = 0,
        DelayCreation = 2,
        BackgroundCreation = 16
    }

    public abstract class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        // Reads the pixel size from the JPEG's SOF0/SOF2 marker; anything else leaves 0 x 0.
        public void SetSource(Stream streamSource)
        {
            // Unlike Silverlight, which decodes the whole image, this stub only looks for a size.
            // It clears any earlier size first and rewinds a seekable stream. A stream that ends
            // early is caught as EndOfStreamException and leaves 0 x 0.
            PixelWidth = PixelHeight = 0;
            if (streamSource.CanSeek)
            {
                streamSource.Position = 0;
            }
            BinaryReader r = new BinaryReader(streamSource);
            try
            {
                if (r.ReadByte() != 0xFF || r.ReadByte() != 0xD8)
                {
                    return;
                }
                while (true)
                {
                    if (r.ReadByte() != 0xFF)
                    {
                        return;
                    }
                    int marker = r.ReadByte();
                    while (marker == 0xFF)
                    {
                        marker = r.ReadByte();
                    }
                    if (marker == 0xD9 || marker == 0xDA)
                    {
                        return;
                    }
                    if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                    {
                        continue;
                    }
                    // A segment length is big-endian and counts its own two bytes, so length - 2
                    // data bytes follow. In an SOF segment the first of these is the sample
                    // precision, then two bytes of height, then two of width.
                    int length = (r.ReadByte() << 8) | r.ReadByte();
                    if (length < 2)
                    {
                        return;
                    }
                    if (marker == 0xC0 || marker == 0xC2)
                    {
                        r.ReadByte();
                        int height = (r.ReadByte() << 8) | r.ReadByte();
                        PixelWidth = (r.ReadByte() << 8) | r.ReadByte();
                        PixelHeight = height;
                        return;
                    }
                    r.ReadBytes(length - 2);
                }
            }
            catch (EndOfStreamException)
            {
            }
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
        public BitmapCreateOptions CreateOptions { get; set; }
    }
}
