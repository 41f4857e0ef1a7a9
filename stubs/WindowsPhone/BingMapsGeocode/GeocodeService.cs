// Stand-in for the Bing Maps geocode service proxy: looks places up in the list shipped as Places.txt, nothing is sent.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Controls.Maps.Platform;

namespace ImageMap.BingMapsGeocode
{
    public class GeocodeRequest
    {
        public string Query { get; set; }

        public Credentials Credentials { get; set; }
    }

    public class ReverseGeocodeRequest
    {
        public Location Location { get; set; }

        public Credentials Credentials { get; set; }
    }

    public class GeocodeAddress
    {
        public string FormattedAddress { get; set; }
    }

    public class GeocodeLocation : Location
    {
    }

    public class GeocodeResult
    {
        public GeocodeAddress Address { get; set; }

        public ObservableCollection<GeocodeLocation> Locations { get; set; }
    }

    public class GeocodeResponse
    {
        public ObservableCollection<GeocodeResult> Results { get; set; }
    }

    public class GeocodeCompletedEventArgs : EventArgs
    {
        internal GeocodeCompletedEventArgs(GeocodeResponse result, Exception error)
        {
            Result = result;
            Error = error;
        }

        public GeocodeResponse Result { get; private set; }

        public Exception Error { get; private set; }
    }

    public class ReverseGeocodeCompletedEventArgs : GeocodeCompletedEventArgs
    {
        internal ReverseGeocodeCompletedEventArgs(GeocodeResponse result, Exception error)
            : base(result, error)
        {
        }
    }

    public class GeocodeServiceClient
    {
        private static List<GeocodeResult> places;

        /// <summary>
        /// The binding and address go unused in this stub, unlike the generated service client,
        /// which sends each request to that endpoint.
        /// </summary>
        public GeocodeServiceClient(BasicHttpBinding binding, EndpointAddress remoteAddress)
        {
        }

        public event EventHandler<GeocodeCompletedEventArgs> GeocodeCompleted;

        public event EventHandler<ReverseGeocodeCompletedEventArgs> ReverseGeocodeCompleted;

        // The places named exactly as the query come first, then those whose name contains it (case-insensitive).
        public void GeocodeAsync(GeocodeRequest request)
        {
            // The request's Credentials are never read, so a missing key still gets results here,
            // unlike the Bing Maps service, which rejects requests without a valid key.
            string query = (request.Query ?? string.Empty).Trim();
            List<GeocodeResult> all = Places();
            IEnumerable<GeocodeResult> found = all.Where(p => string.Equals(p.Address.FormattedAddress, query, StringComparison.OrdinalIgnoreCase))
                .Concat(all.Where(p => !string.Equals(p.Address.FormattedAddress, query, StringComparison.OrdinalIgnoreCase)
                    && p.Address.FormattedAddress.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0));
            GeocodeResponse response = new GeocodeResponse() { Results = new ObservableCollection<GeocodeResult>(query.Length == 0 ? Enumerable.Empty<GeocodeResult>() : found) };
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                // Error is null in both calls of this stub, whereas the service client reports a
                // failed call through Error.
                GeocodeCompleted?.Invoke(this, new GeocodeCompletedEventArgs(response, null));
            });
        }

        // The nearest listed place within 5 km, else no result.
        public void ReverseGeocodeAsync(ReverseGeocodeRequest request)
        {
            Location at = request.Location;
            GeocodeResult nearest = Places().Select(p => new { Place = p, Km = Distance(at, p.Locations[0]) })
                .Where(p => p.Km <= 5).OrderBy(p => p.Km).Select(p => p.Place).FirstOrDefault();
            GeocodeResponse response = new GeocodeResponse() { Results = new ObservableCollection<GeocodeResult>() };
            if (nearest != null)
            {
                response.Results.Add(nearest);
            }
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                ReverseGeocodeCompleted?.Invoke(this, new ReverseGeocodeCompletedEventArgs(response, null));
            });
        }

        private static double Distance(Location a, Location b)
        {
            double rad = Math.PI / 180;
            double dLat = (b.Latitude - a.Latitude) * rad;
            double dLon = (b.Longitude - a.Longitude) * rad;
            double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a.Latitude * rad) * Math.Cos(b.Latitude * rad) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * 6371 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        private static List<GeocodeResult> Places()
        {
            if (places == null)
            {
                List<GeocodeResult> list = new List<GeocodeResult>();
                using (StreamReader reader = new StreamReader(typeof(GeocodeServiceClient).Assembly.GetManifestResourceStream("Places.txt")))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] parts = line.Split(';');
                        if (line.StartsWith("#", StringComparison.Ordinal) || parts.Length != 4)
                        {
                            continue;
                        }
                        GeocodeLocation location = new GeocodeLocation()
                        {
                            Latitude = double.Parse(parts[1], CultureInfo.InvariantCulture),
                            Longitude = double.Parse(parts[2], CultureInfo.InvariantCulture),
                            Altitude = double.Parse(parts[3], CultureInfo.InvariantCulture)
                        };
                        list.Add(new GeocodeResult() { Address = new GeocodeAddress() { FormattedAddress = parts[0] }, Locations = new ObservableCollection<GeocodeLocation>() { location } });
                    }
                }
                places = list;
            }
            return places;
        }
    }
}
