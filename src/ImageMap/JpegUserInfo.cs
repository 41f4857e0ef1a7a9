using System;
using System.Runtime.Serialization;
using System.IO.IsolatedStorage;
using System.Windows.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Tasks;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Phone.Controls.Maps;
using System.Device.Location;
using System.Runtime.Serialization.Json;

namespace ImageMap
{
    [DataContract]
    public class JpegUserInfo
    {
        /// <summary>
        /// Name and the text fields start as null, unlike the coordinates.
        /// </summary>
        private string _name;
        [DataMember]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// The coordinates are nullable but start at 0 rather than null, so a new instance reads as
        /// the point 0,0 until it is set, and a missing location has to be marked by assigning
        /// null. DataContractSerializer does not run field initializers, so a coordinate absent
        /// from the stored data comes back null rather than 0.
        /// </summary>
        private Nullable<float> _latitude = 0.0f;
        [DataMember]
        public Nullable<float> Latitude
        {
            get { return _latitude; }
            set
            {
                _latitude = value;
            }
        }

        private Nullable<float> _longitude = 0.0f;
        [DataMember]
        public Nullable<float> Longitude
        {
            get { return _longitude; }
            set
            {
                _longitude = value;
            }
        }

        /// <summary>
        /// Altitude follows the same rule: 0 by default, null only when assigned or missing from
        /// the data.
        /// </summary>
        private Nullable<float> _altitude = 0.0f;
        [DataMember]
        public Nullable<float> Altitude
        {
            get { return _altitude; }
            set
            {
                _altitude = value;
            }
        }

        private string _description;
        [DataMember]
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
            }
        }

        private string _software;
        [DataMember]
        public string Software
        {
            get { return _software; }
            set
            {
                _software = value;
            }
        }

        private string _artist;
        [DataMember]
        public string Artist
        {
            get { return _artist; }
            set
            {
                _artist = value;
            }
        }

        private string _copyright;
        [DataMember]
        public string Copyright
        {
            get { return _copyright; }
            set
            {
                _copyright = value;
            }
        }

        private string _comment;
        [DataMember]
        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value;
            }
        }
    }
}
