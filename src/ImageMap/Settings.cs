using System;
using System.Device.Location;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Serialization.Json;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Xna.Framework;
using System.Linq;
using System.Globalization;
namespace ImageMap
{
    public class Storage
    {
        // Helper class for accessing the IsolatedStorageFile
        private static IsolatedStorageFile isoStore;

        public static IsolatedStorageFile IsoStore
        {
            get
            {
                // The store is opened on first access and the same instance is reused afterwards.
                if (isoStore == null)
                {
                    isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                }
                return isoStore;
            }
        }
    }

    // Data model class that is saved in the Isolated storage
    public class ApplicationSettings
    {
        /// <summary>
        /// One lock guards both singleton creation and every read or write of the model, so page
        /// updates and Restore never interleave.
        /// </summary>
        private static object syncRoot = new object();
        private static string FileName = @"settings.xml";
        private static string Key = "ApplicationSettings";


        /// <summary>
        /// Save and SaveInMemory do nothing until this is set. This keeps an unloaded default model
        /// from overwriting stored settings.
        /// </summary>
        public volatile bool Initialized = false;

        public SettingsData Settings
        {
            get
            {
                return settings;
            }
        }

        /// <summary>
        /// Private so Instance is the only source; the model holds defaults until Restore or Read
        /// replaces it.
        /// </summary>
        private ApplicationSettings()
        {
            settings = new SettingsData();
        }

        // Static instance to the data in every application
        public static volatile ApplicationSettings instance = null;

        private SettingsData settings;

        // Static method for loading and getting everything
        // updated to be thread-safe
        public static ApplicationSettings Instance
        {
            get
            {
                // do the lock only if singleton does not exist yet
                if (ApplicationSettings.instance == null)
                {
                    lock (syncRoot)
                    {
                        // recheck the condition after the lock is obtained
                        if (ApplicationSettings.instance == null)
                        {
                            ApplicationSettings.instance = new ApplicationSettings();
                        }
                    }
                }

                // the instance here won't be null in any cases
                return ApplicationSettings.instance;
            }
        }

        // Restore the settings model and prepare it for use
        public void Restore(SettingsData applicationSettings)
        {
            lock (syncRoot)
            {
                // The whole model reference is replaced rather than copied field by field.
                settings = applicationSettings;
                Initialized = true;
            }
        }

        // Updates the settings model and data based off the settings view selection
        public void UpdateDataFromPage(Settings page)
        {
            lock (syncRoot)
            {
                // Update the View
                if (page.DefaultView.SelectedIndex >= 0)
                {
                    settings.View = page.DefaultView.SelectedIndex;
                }
                else
                {
                    settings.View = SettingsData.DefaultView;
                }

                // Update the Format
                if (page.LocationFormat.SelectedIndex >= 0)
                {
                    settings.Format = page.LocationFormat.SelectedIndex;
                }
                else
                {
                    settings.Format = SettingsData.DefaultFormat;
                }

                // Update the Save Location
                if (page.SavedPictures.IsChecked.Value)
                {
                    settings.SaveTo = 0;
                }
                else if (page.CameraRoll.IsChecked.Value)
                {
                    settings.SaveTo = 1;
                }
                else
                {
                    settings.SaveTo = 2;
                }

                // Update the Settings to Allow GPS and if the user accepted our ad needs
                settings.AllowGps = page.AllowAds.IsChecked.Value;

                // Update the Settings allow the user to display pictures without location data
                settings.DisplayUnknown = page.DisplayUnknown.IsChecked.Value;

                // Update the Maximum Pictures to load from service
                try
                {
                    // Parse throws on empty, non-numeric or out-of-range text such as
                    // "99999999999", and the default is used then.
                    settings.MaximumPictures = Int32.Parse(page.MaximumPictures.Text);
                }
                catch (Exception e)
                {
                    settings.MaximumPictures = SettingsData.DefaultMaximumPictures;
                }

                // Zero and negative values also fall back, for example "0" stores the default.
                if (settings.MaximumPictures < 1)
                {
                    Settings.MaximumPictures = SettingsData.DefaultMaximumPictures;
                }

                if (page.Photos.IsChecked.Value)
                {
                    settings.ShowPins = false;
                }
                else
                {
                    settings.ShowPins = true;
                }

                if (page.DisplaySkyDriveThumbnails.IsChecked.Value)
                {
                    settings.DisplaySkyDriveThumbnails = true;
                }
                else
                {
                    settings.DisplaySkyDriveThumbnails = false;
                }
            }
        }

        // Updates the settings view from the settings model
        public void UpdatePageFromData(Settings page)
        {
            lock (syncRoot)
            {
                // Update the View
                try
                {
                    // If the control rejects the stored index, the model takes the control's
                    // current index so the two agree.
                    page.DefaultView.SelectedIndex = settings.View;
                }
                catch (Exception e)
                {
                    settings.View = page.DefaultView.SelectedIndex;
                }

                // Update the Format
                try
                {
                    page.LocationFormat.SelectedIndex = settings.Format;
                }
                catch (Exception e)
                {
                    settings.Format = page.LocationFormat.SelectedIndex;
                }

                // Update displaying pictures without location data
                page.DisplayUnknown.IsChecked = settings.DisplayUnknown;

                // Update the User Accepting GPS
                page.AllowAds.IsChecked = settings.AllowGps;

                // Update the Save Location
                if (settings.SaveTo == 0)
                {
                    page.SavedPictures.IsChecked = true;
                    page.CameraRoll.IsChecked = false;
                    page.SkyDrive.IsChecked = false;
                }
                else if (settings.SaveTo == 1)
                {
                    page.SavedPictures.IsChecked = false;
                    page.CameraRoll.IsChecked = true;
                    page.SkyDrive.IsChecked = false;
                }
                else
                {
                    page.SavedPictures.IsChecked = false;
                    page.CameraRoll.IsChecked = false;
                    page.SkyDrive.IsChecked = true;
                    settings.SaveTo = 2;
                }

                if (settings.ShowPins)
                {
                    page.Photos.IsChecked = false;
                    page.Pins.IsChecked = true;
                }
                else
                {
                    page.Photos.IsChecked = true;
                    page.Pins.IsChecked = false;
                }

                // Update displaying SkyDrive thumbnails
                if (settings.DisplaySkyDriveThumbnails)
                {
                    page.DisplaySkyDriveThumbnails.IsChecked = true;
                }
                else
                {
                    page.DisplaySkyDriveThumbnails.IsChecked = false;
                }

                // Update the Maximum Pictures from service
                page.MaximumPictures.Text = string.Format(CultureInfo.InvariantCulture, "{0}", Settings.MaximumPictures);
            }
        }

        // Save the data in the Phone's dynamic memory
        public void SaveInMemory()
        {
            // Save
            if (Initialized)
            {
                // The State dictionary lives only while the app is suspended or tombstoned. Save
                // is what persists across restarts.
                PhoneApplicationService.Current.State[Key] = Settings;
            }
        }

        // Load the data from the Phone's dynamic memory
        public void ReadFromMemoryOrDisk()
        {
            if (!Initialized)
            {
                // Memory is checked first because after tombstoning it holds the latest values,
                // which may be newer than the file.
                if (PhoneApplicationService.Current.State.ContainsKey(Key))
                {
                    Restore(PhoneApplicationService.Current.State[Key] as SettingsData);
                    return;
                }
                // Read sets Initialized itself, on success, failure or a missing file.
                Read();
            }
        }

        // Save the settings model in the Phone's Isolated Storage
        public void Save()
        {
            if (Initialized)
            {
                // FileMode.Create truncates any existing file before the new settings are written.
                using (IsolatedStorageFileStream fileStream = Storage.IsoStore.OpenFile(FileName,  System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // Serialize the current object
                    CustomBinarySerializer binarySerializer = new CustomBinarySerializer(typeof(SettingsData));
                    // Instance is this object, since the constructor is private.
                    binarySerializer.WriteObject(fileStream, ApplicationSettings.Instance.Settings);
                }
            }
        }

        // Load the data from the Phone's Isolated Storage
        public void Read()
        {
            if (Storage.IsoStore.FileExists(FileName))
            {
                using (IsolatedStorageFileStream fileStream = Storage.IsoStore.OpenFile(FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    try
                    {
                        CustomBinarySerializer binarySerializer = new CustomBinarySerializer(typeof(SettingsData));
                        // Restore also sets Initialized on success.
                        ApplicationSettings.Instance.Restore((SettingsData)binarySerializer.ReadObject(fileStream));
                    }
                    catch (Exception e)
                    {
                    }
                    finally
                    {
                        // Initialized is set even when deserializing throws, so the current
                        // defaults stay in use and the next Save overwrites the unreadable file.
                        Initialized = true;
                    }
                }
            }
            else
            {
                // With no file present, the defaults are used and saving is enabled.
                Initialized = true;
            }
        }

    }
}
