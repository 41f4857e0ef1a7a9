/*
 * Tap handlers keep the Settings page's option check boxes mutually exclusive by setting every box
 * in a group explicitly. Tapping an already checked box unchecks it and checks a fallback partner,
 * so each group never ends up empty. Photos pairs with Pins; CameraRoll, SavedPictures and
 * SkyDrive form a group of three. ResetDefaultView reloads the default view index, and NumberCheck
 * filters keystrokes for a numeric field.
 */
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Input;
using Microsoft.Live;
using Microsoft.Live.Controls;

namespace ImageMap
{
    public partial class Settings : PhoneApplicationPage
    {
        private void OverlayView_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
        }

        private void PhotosMapToggle_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // IsChecked is a nullable bool; an indeterminate null counts as unchecked, so the tap
            // checks Photos.
            if (this.Photos.IsChecked ?? false)
            {
                this.Photos.IsChecked = false;
                this.Pins.IsChecked = true;
                return;
            }
            this.Photos.IsChecked = true;
            this.Pins.IsChecked = false;
        }

        private void SaveInCameraRoll_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Unchecking CameraRoll falls back to SavedPictures, so exactly one of the three save
            // targets stays selected.
            if (this.CameraRoll.IsChecked ?? false)
            {
                this.CameraRoll.IsChecked = false;
                this.SavedPictures.IsChecked = true;
                this.SkyDrive.IsChecked = false;
                return;
            }
            this.CameraRoll.IsChecked = true;
            this.SavedPictures.IsChecked = false;
            this.SkyDrive.IsChecked = false;
        }

        /// <summary>
        /// Unchecking SavedPictures falls back to CameraRoll, mirroring the handler above.
        /// </summary>
        private void SaveInSavedPictures_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (this.SavedPictures.IsChecked ?? false)
            {
                this.SavedPictures.IsChecked = false;
                this.CameraRoll.IsChecked = true;
                this.SkyDrive.IsChecked = false;
                return;
            }
            this.SavedPictures.IsChecked = true;
            this.CameraRoll.IsChecked = false;
            this.SkyDrive.IsChecked = false;
        }

        /// <summary>
        /// Unchecking SkyDrive falls back to CameraRoll rather than SavedPictures.
        /// </summary>
        private void SaveInSkyDrive_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (this.SkyDrive.IsChecked ?? false)
            {
                this.SkyDrive.IsChecked = false;
                this.CameraRoll.IsChecked = true;
                this.SavedPictures.IsChecked = false;
                return;
            }
            this.SkyDrive.IsChecked = true;
            this.CameraRoll.IsChecked = false;
            this.SavedPictures.IsChecked = false;
        }

        private void ResetDefaultView(object sender, RoutedEventArgs e)
        {
            // Uses the SettingsData.DefaultView constant rather than the stored setting.
            this.DefaultView.SelectedIndex = SettingsData.DefaultView;
        }

        private void NumberCheck(object sender, KeyEventArgs e)
        {
            // Only number pad digits, top-row digits and Backspace pass. Any other key shows the
            // message, and setting Handled suppresses it, so the text box receives only digit keys
            // and deletions.
            if ((
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                || e.Key == Key.D0 || e.Key == Key.D1 || e.Key == Key.D2 || e.Key == Key.D3 || e.Key == Key.D4
                || e.Key == Key.D5 || e.Key == Key.D6 || e.Key == Key.D7 || e.Key == Key.D8 || e.Key == Key.D9
                || e.Key == Key.Back
                ))
            {

            }
            else
            {
                MessageBox.Show("Please enter a valid positive number");
                e.Handled = true;
                return;
            }
        }
    }
}
