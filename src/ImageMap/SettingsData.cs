// The settings model that ApplicationSettings keeps in PhoneApplicationService.State and in isolated storage.
using System.Runtime.Serialization;

namespace ImageMap
{
    /// <summary>
    /// DataContractSerializer does not run this constructor when reading, so a member missing from
    /// stored data keeps its type's default (false or 0) and not the value set below;
    /// DisplaySkyDriveThumbnails, for example, would come back false.
    /// </summary>
    [DataContract]
    public class SettingsData
    {
        public const int DefaultView = 0;
        public const int DefaultFormat = 0;
        public const int DefaultMaximumPictures = 100;

        /// <summary>
        /// A new install starts on the road view, DDDMMSS format, Saved Pictures, GPS off, at most
        /// 100 pictures and SkyDrive thumbnails on.
        /// </summary>
        public SettingsData()
        {
            View = DefaultView;
            Format = DefaultFormat;
            SaveTo = 0;
            AllowGps = false;
            DisplayUnknown = false;
            MaximumPictures = DefaultMaximumPictures;
            ShowPins = false;
            DisplaySkyDriveThumbnails = true;
            FeedbackLeft = false;
            NumberOfRuns = 0;
            NumberOfSaves = 0;
        }

        // 0 road, 1 aerial (MapMode)
        [DataMember]
        public int View { get; set; }

        // GPSCalculator.GPSLocation.EntryType: 0 DDDMMSS, 1 DDDMMMMMM, 2 DDDDDDD
        [DataMember]
        public int Format { get; set; }

        // 0 Saved Pictures, 1 Camera Roll, 2 SkyDrive
        [DataMember]
        public int SaveTo { get; set; }

        [DataMember]
        public bool AllowGps { get; set; }

        [DataMember]
        public bool DisplayUnknown { get; set; }

        /// <summary>
        /// No range is enforced here; any int, including 0 or a negative value, is stored as given.
        /// </summary>
        [DataMember]
        public int MaximumPictures { get; set; }

        [DataMember]
        public bool ShowPins { get; set; }

        [DataMember]
        public bool DisplaySkyDriveThumbnails { get; set; }

        [DataMember]
        public bool FeedbackLeft { get; set; }

        /// <summary>
        /// Both counters start at 0 and are only ever changed outside this class.
        /// </summary>
        [DataMember]
        public int NumberOfRuns { get; set; }

        [DataMember]
        public int NumberOfSaves { get; set; }
    }
}
