/*
 * Code-behind for the About page. The constructor prepares the phone tasks (email, review, store
 * search, store detail pages and link sharing) and fills in their targets from the app's version
 * string and resources. Button and tile handlers then just call Show on these tasks and catch any
 * exception. OnNavigatedTo loads application settings the first time a given page instance is
 * shown. A handler for pivot changes freezes or unfreezes the two hub tile groups depending on
 * which pivot item is selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;
using Microsoft.Phone.Tasks;

namespace ImageMap
{
    public partial class About : PhoneApplicationPage
    {
        /// <summary>
        /// Set only in the constructor and cleared on the first OnNavigatedTo, so returning to a
        /// page instance that is still alive does not reload the settings.
        /// </summary>
        private bool _isNewPageInstance;

        Microsoft.Phone.Tasks.MarketplaceReviewTask review;
        Microsoft.Phone.Tasks.EmailComposeTask ect;
        Microsoft.Phone.Tasks.MarketplaceSearchTask search;
        Microsoft.Phone.Tasks.MarketplaceDetailTask marketPlaceDetailTask;
        Microsoft.Phone.Tasks.MarketplaceDetailTask marketPlacePlusDetailTask;
        Microsoft.Phone.Tasks.ShareLinkTask share;

        public About()
        {
            InitializeComponent();

            marketPlaceDetailTask = new MarketplaceDetailTask();
            marketPlacePlusDetailTask = new MarketplaceDetailTask();
            // Fixed at construction, so GetPlusVersion only has to call Show.
            marketPlacePlusDetailTask.ContentIdentifier = "PLUS-APP-ID"; 

            review = new Microsoft.Phone.Tasks.MarketplaceReviewTask();
            ect = new Microsoft.Phone.Tasks.EmailComposeTask();
            ect.To = "support@mail.example";
            // The app's version string is used as the email subject, the pivot title and the share
            // title.
            ect.Subject = App.VersionString;
            search = new Microsoft.Phone.Tasks.MarketplaceSearchTask();
            search.SearchTerms = "ExampleDeveloper";

            AboutPivot.Title = App.VersionString;

            share = new ShareLinkTask();
            share.Title = App.VersionString;
            share.LinkUri = new Uri(@"http://windowsphone.com/s?appid=IMAGE-MAP-APP-ID", UriKind.Absolute);
            share.Message = AppResources.CheckOutImageMap;

            // A single image, with creation delayed until it is first used, is assigned to both
            // tiles.
            var bitmapImage = new System.Windows.Media.Imaging.BitmapImage
            {
                UriSource = new Uri("/Background.png", UriKind.Relative),
                CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation
            };
            ImageMapTile.Source = bitmapImage;
            Plus.Source = bitmapImage;

            _isNewPageInstance = true;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (_isNewPageInstance)
            {
                // Loads settings before any handler can set flags such as FeedbackLeft on this
                // page.
                ApplicationSettings.Instance.ReadFromMemoryOrDisk();
            }

            _isNewPageInstance = false;
        }

        /// <summary>
        /// Any exception from Show is caught and ignored, so the page stays where it is.
        /// </summary>
        private void Contact(object sender, RoutedEventArgs e)
        {
            try
            {
                ect.Show();
            }
            catch (Exception ex)
            {
            }
        }

        private void Review(object sender, RoutedEventArgs e)
        {
            try
            {
                review.Show();
                // The flag is set only after Show returns; if Show throws, the catch skips this
                // line.
                ApplicationSettings.Instance.Settings.FeedbackLeft = true;
            }
            catch (Exception ex)
            {
            }
        }

        private void More(object sender, RoutedEventArgs e)
        {
            try
            {
                search.Show();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Goes back only when there is a back entry; otherwise the tap does nothing.
        /// </summary>
        private void OK(object sender, RoutedEventArgs e)
        {
            if(NavigationService.CanGoBack)
                NavigationService.GoBack();
        }

        /// <summary>
        /// Opens the store detail page for the tapped tile, chosen by the tile's Tag text.
        /// </summary>
        private void HubTile_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                if (sender != null)
                {
                    HubTile tile = sender as HubTile;
                    var detailTask = new MarketplaceDetailTask();
                    // Each known tag sets its own content identifier before the shared Show call
                    // below.
                    switch (tile.Tag.ToString())
                    {
                        case "GPS Calculator":
                            detailTask.ContentIdentifier = "GPS-CALCULATOR-APP-ID";
                            break;
                        case "Image Map Plus":
                            detailTask.ContentIdentifier = "PLUS-APP-ID";
                            break;
                        case "Image Downloader":
                            detailTask.ContentIdentifier = "IMAGE-DOWNLOADER-APP-ID";
                            break;
                        case "Doggie Bags":
                            detailTask.ContentIdentifier = "DOGGIE-BAGS-APP-ID";
                            break;
                        case "Angry Birds Little Helper":
                            detailTask.ContentIdentifier = "LITTLE-HELPER-APP-ID";
                            break;
                        case "Weather Stats":
                            detailTask.ContentIdentifier = "WEATHER-STATS-APP-ID";
                            break;
                    }

                    detailTask.Show();
                }
            } catch (Exception ex) { }
        }

        /// <summary>
        /// Pivot index 0 animates the OtherApps group and freezes PlusApp, and index 1 does the
        /// opposite. Any other index freezes both groups.
        /// </summary>
        private void AboutPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AboutPivot.SelectedIndex == 0)
            {
                HubTileService.FreezeGroup("PlusApp");
                HubTileService.UnfreezeGroup("OtherApps");
            }
            else if (AboutPivot.SelectedIndex == 1)
            {
                HubTileService.FreezeGroup("OtherApps");
                HubTileService.UnfreezeGroup("PlusApp");
            }
            else
            {
                HubTileService.FreezeGroup("OtherApps");
                HubTileService.FreezeGroup("PlusApp");
            }
        }

        private void AboutImageMapTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Tapping the app's own tile acts like the review button, including setting
            // FeedbackLeft.
            Review(sender, e);
        }

        private void GetPlusVersion(object sender, RoutedEventArgs e)
        {
            try
            {
                marketPlacePlusDetailTask.Show();
            }
            catch (Exception ex) { }
        }

        private void ShareThisApp(object sender, RoutedEventArgs e)
        {

            try
            {
                share.Show();
            }
            catch (Exception ex) { }
        }
    }
}
