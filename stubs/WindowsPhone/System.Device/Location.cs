// Stand-in for System.Device.Location (the phone's GPS): a watcher that reports the position the host sets in GeoCoordinateWatcher.HostLocation.
using System;
using System.Windows;

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        private double latitude;
        private double longitude;

        public GeoCoordinate(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude
        {
            get { return latitude; }
            set
            {
                // NaN fails this test and throws, here and for Longitude; the library's setters
                // let NaN through, since NaN is how it marks an unknown coordinate.
                if (!(value >= -90 && value <= 90))
                {
                    throw new ArgumentOutOfRangeException("Latitude");
                }
                latitude = value;
            }
        }

        public double Longitude
        {
            get { return longitude; }
            set
            {
                if (!(value >= -180 && value <= 180))
                {
                    throw new ArgumentOutOfRangeException("Longitude");
                }
                longitude = value;
            }
        }

        public double Altitude { get; set; }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, {1}", latitude, longitude);
        }
    }

    public enum GeoPositionAccuracy
    {
        Default
    }

    public enum GeoPositionStatus
    {
        Ready,
        Initializing,
        NoData,
        Disabled
    }

    public class GeoPosition<T>
    {
        public GeoPosition(T location)
        {
            Location = location;
        }

        public T Location { get; set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            Position = position;
        }

        public GeoPosition<T> Position { get; private set; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status)
        {
            Status = status;
        }

        public GeoPositionStatus Status { get; private set; }
    }

    // A device: Start reports Initializing, then Ready and the position (or Disabled without HostLocation), on the dispatcher.
    public class GeoCoordinateWatcher : IDisposable
    {
        public static GeoCoordinate HostLocation { get; set; }

        private bool started;

        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
            // Before any report, Position holds a null Location here; the library starts with
            // GeoCoordinate.Unknown instead, so reading Position.Location before Ready gives null
            // in this stub.
            Position = new GeoPosition<GeoCoordinate>(null);
        }

        /// <summary>
        /// MovementThreshold is stored but never read: each Start reports at most one position,
        /// while the library raises PositionChanged again whenever the device moves at least this
        /// far.
        /// </summary>
        public double MovementThreshold { get; set; }

        public GeoPosition<GeoCoordinate> Position { get; private set; }

        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        public void Start()
        {
            Start(false);
        }

        public void Start(bool suppressPermissionPrompt)
        {
            started = true;
            GeoCoordinate host = HostLocation;
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                if (!started)
                {
                    return;
                }
                if (host == null)
                {
                    RaiseStatus(GeoPositionStatus.Disabled);
                    return;
                }
                RaiseStatus(GeoPositionStatus.Initializing);
                Position = new GeoPosition<GeoCoordinate>(new GeoCoordinate(host.Latitude, host.Longitude) { Altitude = host.Altitude });
                RaiseStatus(GeoPositionStatus.Ready);
                EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> handler = PositionChanged;
                if (started && handler != null)
                {
                    handler(this, new GeoPositionChangedEventArgs<GeoCoordinate>(Position));
                }
            });
        }

        private void RaiseStatus(GeoPositionStatus status)
        {
            EventHandler<GeoPositionStatusChangedEventArgs> handler = StatusChanged;
            if (started && handler != null)
            {
                handler(this, new GeoPositionStatusChangedEventArgs(status));
            }
        }

        public void Stop()
        {
            started = false;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
