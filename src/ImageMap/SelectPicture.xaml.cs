/*
 * Runs a picture select-and-save dialog that sits inside a Popup on an Exif page. In select mode
 * it launches the photo chooser, the camera capture task or a SkyDrive picker. The two phone tasks
 * report back through one completion handler, which either hands the chosen photo to the page or
 * reopens selection. In save mode it preselects one of three destinations and shows the proposed
 * file name. On Save it checks the name against the media library before asking the page to write
 * the file. While a save runs, the controls are disabled and the page's progress indicator is on;
 * both are reversed when the save fails or returns nothing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Media;
using Coding4Fun.Phone.Controls;
using System.Threading;

namespace ImageMap
{
    public partial class SelectPicture : UserControl
    {
        /// <summary>
        /// Owning page: it receives chosen photos, writes saved files, shows progress and restores
        /// its buttons when this dialog closes.
        /// </summary>
        private Exif ExifPage;
        private PhotoChooserTask _photoChooserTask;
        private CameraCaptureTask _cameraCaptureTask;

        /// <summary>
        /// Set on first use of SkyDrivePopup; Close reads this field directly, so closing never
        /// creates the popup.
        /// </summary>
        private Popup skydrivePopup;
        /// <summary>
        /// Builds on first access a closed 480×728 popup whose child is a Sky control for the same
        /// page.
        /// </summary>
        private Popup SkyDrivePopup
        {
            get
            {
                if (skydrivePopup == null)
                {
                    skydrivePopup = new Popup();
                    skydrivePopup.Child = new Sky(ExifPage);
                    skydrivePopup.Width = 480;
                    skydrivePopup.Height = 728;
                    skydrivePopup.Margin = new Thickness(0, 0, 0, 0);
                    skydrivePopup.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    skydrivePopup.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    skydrivePopup.Opacity = 1.0;
                    skydrivePopup.IsOpen = false;
                }
                return skydrivePopup;
            }
        }

        /// <summary>
        /// Used with the second IsEnabled check in SaveButton_Click to keep one save from being
        /// started twice.
        /// </summary>
        private Object saveButtonLock = new object();
        /// <summary>
        /// Set by the two Open methods and cleared by Close; DelayInputSelect reads it before
        /// moving focus.
        /// </summary>
        public bool IsOpen;
        /// <summary>
        /// Time of the last chooser or camera launch. A Cancel that comes back less than a second
        /// later gets the same message as the InvalidOperationException error.
        /// </summary>
        DateTime _photoChooserTaskStarted = DateTime.MinValue;
        /// <summary>
        /// Name last passed to OpenForSave and copied into the FileName box; saving reads the box,
        /// not this field.
        /// </summary>
        string fileName = string.Empty;
        /// <summary>
        /// Both tasks report to OnCameraCaptureCompleted, and the chooser hides its camera option,
        /// so the camera is reached through ChooseCameraPicture.
        /// </summary>
        public SelectPicture(Exif exifpage)
        {
            InitializeComponent();

            ExifPage = exifpage;

            _photoChooserTask = new PhotoChooserTask();
            _photoChooserTask.Completed += new EventHandler<PhotoResult>(OnCameraCaptureCompleted);
            _photoChooserTask.ShowCamera = false;

            _cameraCaptureTask = new CameraCaptureTask();
            _cameraCaptureTask.Completed += new EventHandler<PhotoResult>(OnCameraCaptureCompleted);
        }

        /// <summary>
        /// Stores the launch time before Show so the completion handler can tell how soon a Cancel
        /// returned. An exception from Show is swallowed and the dialog stays as it is.
        /// </summary>
        private void ChooseLocalPicture(object sender, GestureEventArgs e)
        {
            try
            {
                _photoChooserTaskStarted = DateTime.Now;
                _photoChooserTask.Show();
            }
            catch (Exception) // already running
            {
            }
        }
        private void OnCameraCaptureCompleted(object sender, PhotoResult e)
        {
            // First we check if there was an Error
            if (e.Error != null)
            {
                // If the Error is a from the Zune software, show a helpful messagebox. Every other Error
                // is ignored.
                if (e.Error is InvalidOperationException)
                {
                    MessageBox.Show(AppResources.ZuneError, AppResources.Information, MessageBoxButton.OK);
                }

                ExifPage.OpenSelectPictureForOpen();
                return;
            }
           
            // A successful pick goes straight to the page and returns without reopening selection;
            // every other outcome ends in OpenSelectPictureForOpen.
            if (e.TaskResult == TaskResult.OK && e.ChosenPhoto != null)
            {
                ExifPage.OpenPhoto(e.ChosenPhoto, e.OriginalFileName);
                return;
            }
            else if (e.TaskResult == TaskResult.Cancel && DateTime.Now - _photoChooserTaskStarted < TimeSpan.FromSeconds(1)) // photoChooser task did not start old style camera -  similar to above zune error case.
            {
                // For example, a Cancel 0.4 s after Show shows this message, while one 5 s after
                // only reopens selection.
                MessageBox.Show(AppResources.ZuneError, AppResources.Information, MessageBoxButton.OK);
            }
            ExifPage.OpenSelectPictureForOpen();
        }

        /// <summary>
        /// Shares the launch timestamp with the chooser, so the one-second Cancel check also
        /// applies to the camera.
        /// </summary>
        private void ChooseCameraPicture(object sender, GestureEventArgs e)
        {
            try
            {
                _photoChooserTaskStarted = DateTime.Now;
                _cameraCaptureTask.Show();
            }
            catch (Exception) // already running , continue later
            {
            }
        }

        /// <summary>
        /// Parent must be the hosting Popup; the cast throws otherwise.
        /// </summary>
        public void OpenForOpen()
        {
            SaveGrid.Visibility = Visibility.Collapsed;
            SelectGrid.Visibility = Visibility.Visible;
            ((Popup)Parent).IsOpen = true;
            IsOpen = true;
        }

        /// <summary>
        /// saveTo 0, 1 and 2 select Saved Pictures, Camera Roll and SkyDrive; any other value
        /// leaves the three toggles as they were. Controls are enabled first because an earlier
        /// save may have left them disabled.
        /// </summary>
        public void OpenForSave(string fileName, int saveTo)
        {
            EnableNavigation();
            this.SelectGrid.Visibility = Visibility.Collapsed;

            switch (saveTo)
            {
                case 0:  // Saved Pictures
                    CameraRoll.IsChecked = false;
                    SkyDrive.IsChecked = false;
                    SavedPictures.IsChecked = true;
                    break;

                case 1:  // Camera Roll
                    SavedPictures.IsChecked = false;
                    SkyDrive.IsChecked = false;
                    CameraRoll.IsChecked = true;
                    break;

                case 2:  // SkyDrive
                    SavedPictures.IsChecked = false;
                    CameraRoll.IsChecked = false;
                    SkyDrive.IsChecked = true;
                    break;
            } //end switch
           
            this.fileName = fileName;
            FileName.Text = this.fileName;

            this.SaveGrid.Visibility = Visibility.Visible;
            ((Popup)Parent).IsOpen = true;
            IsOpen = true;

            // Focus moves after a short delay on a pool thread instead of here.
            ThreadPool.QueueUserWorkItem(DelayInputSelect);
        }

        /// <summary>
        /// The sleep runs on the pool thread. Focus and select-all are posted back to the UI thread
        /// and skipped if Close ran meanwhile or the popup was closed.
        /// </summary>
        private void DelayInputSelect(object value)
        {
            Thread.Sleep(250);

            this.Dispatcher.BeginInvoke(() =>
            {
                if (IsOpen && ((Popup)(this.Parent)).IsOpen)
                {
                    FileName.Focus();
                    FileName.SelectAll();
                }
            });
        }

        /// <summary>
        /// The page's buttons are restored only when the hosting popup was open, so a second Close
        /// does not restore them again.
        /// </summary>
        public void Close()
        {
            IsOpen = false;
            if (skydrivePopup != null && skydrivePopup.IsOpen) 
            {
                skydrivePopup.IsOpen = false;
            }
            if (((Popup)Parent).IsOpen)
            {
                ((Popup)Parent).IsOpen = false;
                ExifPage.RestoreButtons();
            }
        }

        /// <summary>
        /// The first call creates the SkyDrive popup.
        /// </summary>
        private void ChooseSkyDrivePicture(object sender, GestureEventArgs e)
        {
            ((Sky)SkyDrivePopup.Child).OpenForOpen();
        }

        /// <summary>
        /// Paired with EnableNavigationAndStopProgress. EnableNavigation alone, as OpenForSave uses
        /// it, does not touch the page's progress indicator.
        /// </summary>
        private void DisableNavigationAndStartProgress()
        {
            SaveButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            FileName.IsEnabled = false;
            SkyDrive.IsEnabled = false;
            CameraRoll.IsEnabled = false;
            SavedPictures.IsEnabled = false;
            ExifPage.StartProgress();
        }

        private void EnableNavigation()
        {
            SaveButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
            FileName.IsEnabled = true;
            SkyDrive.IsEnabled = true;
            CameraRoll.IsEnabled = true;
            SavedPictures.IsEnabled = true;
        }

        private void EnableNavigationAndStopProgress()
        {
            EnableNavigation();
            ExifPage.StopProgress();
        }

        /// <summary>
        /// Compares names without extension and ignoring case, so "Trip.jpg" clashes with an
        /// existing "trip.png". Returns false at the first clash and true when none is found; the
        /// library is disposed when the scan ends.
        /// </summary>
        private bool CheckFileNameUnique(string fileName)
        {
            fileName = System.IO.Path.GetFileNameWithoutExtension(fileName);
            using (var mediaLibrary = new MediaLibrary())
            {
                var pictureCollection = mediaLibrary.Pictures;

                foreach (var picture in pictureCollection)
                {
                    if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(picture.Name),
                        fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Blank names are rejected before the button is touched. Camera Roll and Saved Pictures
        /// differ only in the flag passed to SaveFile (false or true); any other choice hands the
        /// name to the SkyDrive control's save.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(FileName.Text))
            {
                MessageBox.Show(AppResources.pleaseentervalidfilename, AppResources.Error, MessageBoxButton.OK);
                return;
            }

            // IsEnabled is checked both before and inside the lock, and the button is disabled
            // inside it, so a click that arrives while a save is under way does nothing.
            if (SaveButton.IsEnabled)
            {
                lock (saveButtonLock)  
                {
                    if (SaveButton.IsEnabled)
                    {
                        // Disabled before any work. It is re-enabled on a name clash here, and
                        // on an exception or when no picture comes back through
                        // EnableNavigationAndStopProgress.
                        SaveButton.IsEnabled = false;

                        // On success the dialog closes before the page navigates to the new
                        // picture.
                        if ((bool)CameraRoll.IsChecked)
                        {
                            if (!CheckFileNameUnique(FileName.Text))
                            {
                                MessageBox.Show(AppResources.pleaseenterdifferentname, AppResources.Error, MessageBoxButton.OK);
                                SaveButton.IsEnabled = true;
                                return;
                            }

                            try
                            {
                                DisableNavigationAndStartProgress();
                                var pic = ExifPage.SaveFile(FileName.Text, false);
                                if (pic != null)
                                {
                                    this.Close();
                                    ExifPage.NavigateToNewPicture(pic);
                                }
                                else
                                {
                                    EnableNavigationAndStopProgress();
                                }
                            }
                            catch (Exception ex)
                            {
                                EnableNavigationAndStopProgress();
                                MessageBox.Show(ex.Message, AppResources.Error, MessageBoxButton.OK);
                            }
                        }
                        else if ((bool)SavedPictures.IsChecked)
                        {
                            // Same name check, progress handling and recovery as the Camera Roll
                            // branch.
                            if (!CheckFileNameUnique(FileName.Text))
                            {
                                MessageBox.Show(AppResources.pleaseenterdifferentname, AppResources.Error, MessageBoxButton.OK);
                                SaveButton.IsEnabled = true;
                                return;
                            }
                            try
                            {
                                DisableNavigationAndStartProgress();
                                var pic = ExifPage.SaveFile(FileName.Text, true);
                                if (pic != null)
                                {
                                    this.Close();
                                    ExifPage.NavigateToNewPicture(pic);
                                }
                                else
                                {
                                    EnableNavigationAndStopProgress();
                                }
                            }
                            catch (Exception ex)
                            {
                                EnableNavigationAndStopProgress();
                                MessageBox.Show(ex.Message,AppResources.Error, MessageBoxButton.OK);
                            }
                        }
                        else
                        {
                            ((Sky)SkyDrivePopup.Child).OpenForSave(FileName.Text);
                        }
                    } //end if saveButton enabled
                } // end lock.
            }
                        
        } //end on button event

        /// <summary>
        /// Close also closes any open SkyDrive popup and restores the page's buttons.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
