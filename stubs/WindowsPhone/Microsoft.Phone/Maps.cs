// Stand-in for the Bing Maps control for Windows Phone (Microsoft.Phone.Controls.Maps, .Core, .Platform): no tiles, only the view's state and the Web Mercator projection that places pins.
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls.Maps.Core;

namespace Microsoft.Phone.Controls.Maps.Platform
{
    [DataContract]
    public class Location
    {
        [DataMember]
        public double Latitude { get; set; }

        [DataMember]
        public double Longitude { get; set; }

        [DataMember]
        public double Altitude { get; set; }

        public static implicit operator GeoCoordinate(Location location)
        {
            return location == null ? null : new GeoCoordinate(location.Latitude, location.Longitude) { Altitude = location.Altitude };
        }

        public static implicit operator Location(GeoCoordinate coordinate)
        {
            return coordinate == null ? null : new Location() { Latitude = coordinate.Latitude, Longitude = coordinate.Longitude, Altitude = coordinate.Altitude };
        }
    }
}

namespace Microsoft.Phone.Controls.Maps.Core
{
    public abstract class MapMode
    {
    }
}

namespace Microsoft.Phone.Controls.Maps
{
    public class RoadMode : MapMode
    {
    }

    public class AerialMode : MapMode
    {
    }

    public class Credentials
    {
        public string ApplicationId { get; set; }
    }

    public struct PositionOrigin
    {
        public static readonly PositionOrigin Center = new PositionOrigin(0.5, 0.5);

        public PositionOrigin(double horizontalOrigin, double verticalOrigin)
            : this()
        {
            X = horizontalOrigin;
            Y = verticalOrigin;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    // The bounding box of some locations.
    public class LocationRect
    {
        public double North { get; set; }

        public double South { get; set; }

        public double East { get; set; }

        public double West { get; set; }

        public GeoCoordinate Center
        {
            get { return new GeoCoordinate((North + South) / 2, (East + West) / 2); }
        }

        public static LocationRect CreateLocationRect(params GeoCoordinate[] locations)
        {
            return new LocationRect()
            {
                North = locations.Max(l => l.Latitude),
                South = locations.Min(l => l.Latitude),
                East = locations.Max(l => l.Longitude),
                West = locations.Min(l => l.Longitude)
            };
        }
    }

    // The map keeps its view (Center, ZoomLevel 1..21, Mode) and projects by Web Mercator: the world is 256 * 2^ZoomLevel pixels wide and high.
    public class Map : Control
    {
        public Map()
        {
            Children = new UIElementCollection(this);
            Mode = new RoadMode();
            Center = new GeoCoordinate(0, 0);
            ZoomLevel = 1;
        }

        public UIElementCollection Children { get; private set; }

        public MapMode Mode { get; set; }

        public GeoCoordinate Center { get; set; }

        private double zoomLevel;

        public double ZoomLevel
        {
            get { return zoomLevel; }
            set { zoomLevel = Math.Max(1, Math.Min(21, value)); }
        }

        /// <summary>
        /// With no Width set, this stub takes the view as 480 wide (and 800 high below), where the
        /// real map uses its laid-out size.
        /// </summary>
        private double ViewWidth
        {
            get { return double.IsNaN(Width) ? 480 : Width; }
        }

        private double ViewHeight
        {
            get { return double.IsNaN(Height) ? 800 : Height; }
        }

        // The element's size is the view's (taps are placed on it).
        public override double ActualWidth
        {
            get { return ViewWidth; }
        }

        public override double ActualHeight
        {
            get { return ViewHeight; }
        }

        public void SetView(GeoCoordinate center, double zoomLevel)
        {
            Center = center;
            ZoomLevel = zoomLevel;
        }

        // Centres the box and takes the largest whole zoom level at which it fits the map.
        public void SetView(LocationRect boundingRectangle)
        {
            Point northWest = ToWorld(boundingRectangle.North, boundingRectangle.West, 1);
            Point southEast = ToWorld(boundingRectangle.South, boundingRectangle.East, 1);
            int zoom = 21;
            while (zoom > 1 && ((southEast.X - northWest.X) * WorldSize(zoom) > ViewWidth || (southEast.Y - northWest.Y) * WorldSize(zoom) > ViewHeight))
            {
                zoom--;
            }
            Center = ToLocation((northWest.X + southEast.X) / 2, (northWest.Y + southEast.Y) / 2, 1);
            ZoomLevel = zoom;
        }

        public GeoCoordinate ViewportPointToLocation(Point viewportPoint)
        {
            double size = WorldSize(zoomLevel);
            Point center = ToWorld(Center.Latitude, Center.Longitude, size);
            return ToLocation(center.X + viewportPoint.X - ViewWidth / 2, center.Y + viewportPoint.Y - ViewHeight / 2, size);
        }

        public Point LocationToViewportPoint(GeoCoordinate location)
        {
            double size = WorldSize(zoomLevel);
            Point center = ToWorld(Center.Latitude, Center.Longitude, size);
            Point point = ToWorld(location.Latitude, location.Longitude, size);
            return new Point(point.X - center.X + ViewWidth / 2, point.Y - center.Y + ViewHeight / 2);
        }

        private static double WorldSize(double zoom)
        {
            return 256 * Math.Pow(2, zoom);
        }

        private static Point ToWorld(double latitude, double longitude, double size)
        {
            double sin = Math.Sin(Math.Max(-85.05112878, Math.Min(85.05112878, latitude)) * Math.PI / 180);
            return new Point((longitude + 180) / 360 * size, (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * size);
        }

        private static GeoCoordinate ToLocation(double x, double y, double size)
        {
            double longitude = x / size * 360 - 180;
            longitude -= 360 * Math.Floor((longitude + 180) / 360);
            double latitude = 90 - 360 * Math.Atan(Math.Exp((Math.Max(0, Math.Min(size, y)) / size - 0.5) * 2 * Math.PI)) / Math.PI;
            return new GeoCoordinate(latitude, longitude);
        }

        // Offset of a child placed by MapLayer.AddChild (or a Pushpin by its Location): its viewport point minus its size times the origin.
        internal Point Place(UIElement child)
        {
            Tuple<GeoCoordinate, PositionOrigin> position = MapLayer.Position(child);
            if (position == null)
            {
                return new Point();
            }
            Point point = LocationToViewportPoint(position.Item1);
            Size size = child.RenderSize;
            return new Point(point.X - size.Width * position.Item2.X, point.Y - size.Height * position.Item2.Y);
        }

        protected internal override Point GetChildOffset(UIElement child)
        {
            return Place(child);
        }

        protected internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get { return Children; }
        }
    }

    public class MapLayer : Panel
    {
        private static readonly ConditionalWeakTable<UIElement, Tuple<GeoCoordinate, PositionOrigin>> positions = new ConditionalWeakTable<UIElement, Tuple<GeoCoordinate, PositionOrigin>>();

        public void AddChild(UIElement element, GeoCoordinate location, PositionOrigin origin)
        {
            positions.AddOrUpdate(element, Tuple.Create(location, origin));
            Children.Add(element);
        }

        // Host: the location a child was added at, or a Pushpin's Location.
        public static GeoCoordinate GetPosition(DependencyObject child)
        {
            Tuple<GeoCoordinate, PositionOrigin> position = Position(child as UIElement);
            return position == null ? null : position.Item1;
        }

        internal static Tuple<GeoCoordinate, PositionOrigin> Position(UIElement child)
        {
            Tuple<GeoCoordinate, PositionOrigin> position;
            if (child != null && positions.TryGetValue(child, out position))
            {
                return position;
            }
            Pushpin pin = child as Pushpin;
            return pin == null || pin.Location == null ? null : Tuple.Create(pin.Location, PositionOrigin.Center);
        }

        protected internal override Point GetChildOffset(UIElement child)
        {
            Map map = Parent as Map;
            return map == null ? new Point() : map.Place(child);
        }
    }

    // A pin has a body to tap even without Width/Height (no text is measured: a fixed 48 x 48 box).
    public class Pushpin : ContentControl
    {
        public GeoCoordinate Location { get; set; }

        /// <summary>
        /// Without Width the pin is 48 wide (and 48 high below) in this stub, where the real
        /// pushpin's size comes from its template and content.
        /// </summary>
        public override double ActualWidth
        {
            get { return double.IsNaN(Width) ? 48 : Width; }
        }

        public override double ActualHeight
        {
            get { return double.IsNaN(Height) ? 48 : Height; }
        }
    }
}
