/*
 * Holds three lists, of tags, latitudes and longitudes, marked for data-contract serialization so
 * they can be stored and read back as one object.
 */
using System.Collections.Generic;

namespace ImageMap
{
    using System.Xml.Serialization;
    using System.Runtime.Serialization;

    [DataContractAttribute]
    public class CacheData
    {        
        /// <summary>
        /// Only these three properties are data members, so serialization reads and writes the
        /// lists through them rather than through the public fields below.
        /// </summary>
        [DataMember]
        public List<string> Tags
        {
            get
            {
                return _tags;
            }
            set
            {
                _tags = value;
            }
        }
        [DataMember]
        public List<double> Latitudes
        {
            get
            {
                return _latitudes;
            }
            set
            {
                _latitudes = value;
            }
        }
        [DataMember]
        public List<double> Longitudes
        {
            get
            {
                return _longitudes;
            }
            set
            {
                _longitudes = value;
            }
        }
        /// <summary>
        /// The initializers give a new instance empty lists; nothing keeps the three lists the same
        /// length, so keeping them aligned is up to callers.
        /// </summary>
        public List<string> _tags = new List<string>();
        public List<double> _latitudes = new List<double>();
        public List<double> _longitudes = new List<double>();
    }
}
