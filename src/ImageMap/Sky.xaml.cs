/*
 * Lets a signed-in user browse their SkyDrive through the Live Connect SDK, open JPEG photos into
 * the Exif page, and upload, rename, delete or create items. Signing in stores the session and
 * lists the root. Each folder step pushes a Folder onto FolderHistory, and its top decides which
 * folder is listed and where uploads and new folders go. Each request is preceded by
 * DisableNavigationAndStartProgress, and its completion handler re-enables the controls through
 * EnableNavigationAndStopProgress, usually after relisting the folder. OpenForOpen and OpenForSave
 * show the control and require its Parent to be a Popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Live;
using Microsoft.Live.Controls;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Phone.Tasks;

namespace ImageMap
{
	public partial class Sky : UserControl
	{
		/// <summary>
		/// Classifies listed items: folders and albums are Folder, photos or files ending in .jpg
		/// or .jpeg are JpegImage, and anything else is Unknown. FolderContents_SelectionChanged
		/// uses this to choose between navigating, downloading or opening a browser.
		/// </summary>
		public enum ContentType { Folder,JpegImage,Unknown};

        /// <summary>
        /// One row of FolderContents, built from one entry of the listing's "data" array; Image is
        /// either a shared theme icon or a per-item thumbnail.
        /// </summary>
        public class SkyDriveContent
        {
            public ContentType Type { get; set; }
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Link { get; set; }
            public BitmapImage Image { get; set; }
        }

        /// <summary>
        /// One level of FolderHistory; the root entry has an empty Id and Name.
        /// </summary>
        public class Folder
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Set by OpenForSave and cleared by OpenForOpen; when false, FileName and SaveButton stay
        /// disabled after the first DisableNavigation, because EnableNavigationAndStopProgress only
        /// re-enables them in upload mode.
        /// </summary>
        private bool uploadMode;
        private readonly SignInButton signInButton;
        /// <summary>
        /// Null until the session first connects; every Live request checks it before building a
        /// client.
        /// </summary>
        private LiveConnectSession liveSession;
		/// <summary>
		/// The top is the folder being shown and the bottom is the root entry pushed by
		/// HomeButton_Click; GetSkydriveContent and EnableNavigationAndStopProgress Peek it, so it
		/// must not be empty when they run.
		/// </summary>
		private readonly Stack<Folder> FolderHistory = new Stack<Folder>();
        /// <summary>
        /// These three icons are picked by theme in the constructor, and each single instance is
        /// shared by every row that shows it.
        /// </summary>
        private readonly BitmapImage PictureFile;
        private readonly BitmapImage FolderFile;
        private readonly BitmapImage UnknownFile;
        private readonly Exif ExifPage;
        /// <summary>
        /// Holds the temp-file stream being uploaded so client_UploadCompleted, or the catch in
        /// SaveButton_Click, can close it.
        /// </summary>
        private Stream stream;
        
        /// <summary>
        /// Maps a folder id to the path that lists its children; an empty id means the root, so ""
        /// gives "/me/skydrive/files" and "X" gives "X/files".
        /// </summary>
        private string IdToFolderId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return "/me/skydrive/files";
            }
            return string.Format("{0}/files", id);
        }

        /// <summary>
        /// Maps a folder id to the folder itself, used as the target for uploads and new folders;
        /// an empty id gives "/me/skydrive" and any other id is returned unchanged.
        /// </summary>
        private string IdToFileId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return "/me/skydrive";
            }
            return string.Format("{0}", id);
        }

        /// <summary>
        /// Shows the breadcrumb path, then starts an asynchronous listing of the folder on top of
        /// FolderHistory; the result arrives in clientDataFetch_GetCompleted. With no session it
        /// does nothing.
        /// </summary>
        private void GetSkydriveContent()
        {
            if (liveSession != null)
            {
                Folder folder = FolderHistory.Peek();

                Path.Text = string.Empty;

                // A Stack enumerates from top to bottom and each name is prepended, so the text
                // reads root first: for root, "Pictures", "Trips" it builds "/Trips" and then
                // "/Pictures/Trips", skipping the root's empty name.
                foreach (Folder f in FolderHistory)
                {
                    if (!string.IsNullOrEmpty(f.Name))
                    {
                        Path.Text = string.Format(CultureInfo.CurrentCulture, "/{0}", f.Name) + Path.Text;
                    }
                }

                // At the root every name is empty, so the path would otherwise be blank.
                if (string.IsNullOrEmpty(Path.Text))
                {
                    Path.Text = "/";
                }

                LiveConnectClient client = new LiveConnectClient(liveSession);              
                // A new client is created per request, and the handler is attached before GetAsync
                // so the completion can't be missed.
                client.GetCompleted += clientDataFetch_GetCompleted;
                client.GetAsync(IdToFolderId(folder.Id));
            }
        }

        //this object is used to avoid multiple uploads at the same time
        private readonly object saveButtonLock = new object();

        //this bool variable is used to load thumbnails. Its initial value comes from the application settings.
        private bool loadThumbnails = ApplicationSettings.Instance.Settings.DisplaySkyDriveThumbnails;

        //this handler is called when GetAsync is completed.
        private void clientDataFetch_GetCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // The listing result is a dictionary whose "data" entry is a list of per-item
                // dictionaries.
                var content = (List<object>)((IDictionary<string, object>)e.Result)["data"];
                List<SkyDriveContent> skyDriveContents = new List<SkyDriveContent>(content.Count);

                foreach (IDictionary<string, object> item in content)
                {
                    SkyDriveContent skyDriveContent = new SkyDriveContent();

                    skyDriveContent.Id = (string)item["id"];
                    skyDriveContent.Name = (string)item["name"];
                    skyDriveContent.Description = (string)item["description"];
                    skyDriveContent.Link = (string)item["link"];

                    // Type strings are compared ignoring case; albums are treated the same as
                    // folders so they can be navigated into.
                    if (string.Equals((string)item["type"], "folder", StringComparison.OrdinalIgnoreCase) 
                        || string.Equals((string)item["type"], "album", StringComparison.OrdinalIgnoreCase))
                    {
                        skyDriveContent.Image = FolderFile;
                        skyDriveContent.Type = ContentType.Folder;
                    }
                    else if (string.Equals((string)item["type"], "photo", StringComparison.OrdinalIgnoreCase)
                        || string.Equals((string)item["type"], "file", StringComparison.OrdinalIgnoreCase))
                    {
                        // The extension is lowercased, so "IMG.JPG" gives ".jpg" and counts as a
                        // JPEG.
                        string ext = System.IO.Path.GetExtension(skyDriveContent.Name).ToLower();

                        if (ext == ".jpeg" || ext == ".jpg")
                        {
                            bool thumbnailFound = false;

                            // Thumbnails are used only when the option is on; the first "images"
                            // entry whose type is "thumbnail" supplies the URL, and DelayCreation
                            // defers loading the bitmap until it is needed.
                            if (loadThumbnails)
                            {
                                var images = item["images"] as List<object>;

                                if (images != null)
                                {
                                    foreach (IDictionary<string, object> i in images)
                                    {
                                        if (string.Equals((string)i["type"], "thumbnail", StringComparison.OrdinalIgnoreCase))
                                        {
                                            string url = (string)i["source"];
                                            skyDriveContent.Image = new BitmapImage();
                                            skyDriveContent.Image.UriSource = new Uri(url, UriKind.Absolute);
                                            skyDriveContent.Image.CreateOptions = BitmapCreateOptions.DelayCreation;
                                            thumbnailFound = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            // If thumbnails are off or none was listed, the shared camera icon is
                            // shown.
                            if (!thumbnailFound)
                            {
                                skyDriveContent.Image = PictureFile; 
                            }

                            skyDriveContent.Type = ContentType.JpegImage;
                        }
                        else
                        {
                            skyDriveContent.Image = UnknownFile;
                            skyDriveContent.Type = ContentType.Unknown;
                        }
                    }
                    else
                    {
                        skyDriveContent.Image = UnknownFile;
                        skyDriveContent.Type = ContentType.Unknown;
                    }

                    skyDriveContents.Add(skyDriveContent);
                }

                // SaveButton_Click later reads this list back to check for name clashes in the
                // current folder.
                FolderContents.ItemsSource = skyDriveContents;
            }
            else
            {
                // On failure an empty list is shown, so the overwrite check in SaveButton_Click
                // finds no match.
                Error.Text = e.Error.Message;
                FolderContents.ItemsSource = new List<SkyDriveContent>(0);
            }

            this.EnableNavigationAndStopProgress();                  
        }

        /// <summary>
        /// Undoes DisableNavigation once a request finishes. Clearing the selection first lets the
        /// same row be tapped again; the resulting SelectionChanged carries no item and is ignored.
        /// Back and Home are enabled only when the current folder is not the root (non-empty Id),
        /// so at the root they stay disabled.
        /// </summary>
        private void EnableNavigationAndStopProgress()
        {
            FolderContents.SelectedItem = null;
            FolderContents.IsEnabled = true;

            if (!string.IsNullOrEmpty(FolderHistory.Peek().Id))
            {
                BackButton.IsEnabled = true;
                HomeButton.IsEnabled = true;
            }

            RefreshButton.IsEnabled = true;
            NewFolderButton.IsEnabled = true;

            if (this.uploadMode)
            {
                FileName.IsEnabled = true;
                SaveButton.IsEnabled = true;
            }

            signInButton.IsEnabled = true;
            DisplayThumbnails.IsEnabled = true;

            ExifPage.StopProgress();
        }

		/// <summary>
		/// Keeps the Exif page for progress, opening and saving. It builds the sign-in button with
		/// sign-in, photo and SkyDrive-update scopes and picks icons for the theme. DataPanel stays
		/// hidden until a session connects.
		/// </summary>
		public Sky(Exif page)
		{
			InitializeComponent();

            ExifPage = page;

            string clientId = "YOUR_LIVE_CLIENT_ID";
            signInButton = new SignInButton() { ClientId = clientId,
                Scopes = "wl.signin wl.photos wl.skydrive_update",
                Branding = BrandingType.Skydrive,
                TextType = ButtonTextType.SignIn,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                RedirectUri = string.Empty,
                Visibility = Visibility.Visible };

            // PhoneDarkThemeVisibility is Visible under the dark theme, where white icons are
            // used; otherwise the dark icons are used.
            if (((Visibility)Application.Current.Resources["PhoneDarkThemeVisibility"]) == Visibility.Visible)
            {
                PictureFile = new BitmapImage() { UriSource = new Uri("/gui/buttons/white/camera.png", UriKind.Relative), CreateOptions = BitmapCreateOptions.BackgroundCreation };
                FolderFile = new BitmapImage() { UriSource = new Uri("/gui/buttons/white/folder.png", UriKind.Relative), CreateOptions = BitmapCreateOptions.BackgroundCreation };
                UnknownFile = new BitmapImage() { UriSource = new Uri("/gui/buttons/white/questionmark.png", UriKind.Relative), CreateOptions = BitmapCreateOptions.BackgroundCreation };
            }
            else
            {
                PictureFile = new BitmapImage() { UriSource = new Uri("/gui/buttons/dark/camera.png", UriKind.Relative), CreateOptions = BitmapCreateOptions.BackgroundCreation };
                FolderFile = new BitmapImage() { UriSource = new Uri("/gui/buttons/dark/folder.png", UriKind.Relative), CreateOptions = BitmapCreateOptions.BackgroundCreation };
                UnknownFile = new BitmapImage() { UriSource = new Uri("/gui/buttons/dark/questionmark.png", UriKind.Relative), CreateOptions = BitmapCreateOptions.BackgroundCreation };
            }

            // Any Checked event raised here finds ItemsSource still null, so it triggers no
            // refresh.
            this.DisplayThumbnails.IsChecked = loadThumbnails;

            signInButton.SessionChanged += signInButton_SessionChanged; 
            this.DataPanel.Visibility = Visibility.Collapsed;
            this.ContentPanel.Children.Add(signInButton);
        }

        /// <summary>
        /// On connect, moves the button to SignOutGrid as a sign-out control, shows the data panel,
        /// stores the session and lists the root. On any other status, it hides the panels, moves
        /// the button back to the centre and shows any error.
        /// </summary>
        void signInButton_SessionChanged(object sender, LiveConnectSessionChangedEventArgs e)
        {
            if (e.Status == LiveConnectSessionStatus.Connected)
            {
                ContentPanel.Children.Remove(signInButton);
                signInButton.HorizontalAlignment = HorizontalAlignment.Right;
                SignOutGrid.Children.Add(signInButton);
                DataPanel.Visibility = Visibility.Visible;      
                InputPrompt.Visibility = Visibility.Collapsed;
                liveSession = e.Session;
                // HomeButton_Click does not use its arguments, so nulls are passed.
                HomeButton_Click(null, null);
                return;
            }
            
            InputPrompt.Visibility = Visibility.Collapsed;
            DataPanel.Visibility = Visibility.Collapsed;
                      
            // The button is moved back only if it is in SignOutGrid; adding an element that
            // already has a parent throws.
            if (SignOutGrid.Children.Contains(signInButton))
            {
                SignOutGrid.Children.Remove(signInButton);
                signInButton.HorizontalAlignment = HorizontalAlignment.Center;
                ContentPanel.Children.Add(signInButton);
            }

            if (e.Error != null)
            {
                System.Windows.MessageBox.Show(e.Error.Message, AppResources.Error, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Disables every input and clears the error text. It is also used on its own while the
        /// rename or new-folder prompt is open, before any request starts.
        /// </summary>
        private void DisableNavigation()
        {
            DisplayThumbnails.IsEnabled = false;
            FolderContents.IsEnabled = false;
            BackButton.IsEnabled = false;
            HomeButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            FileName.IsEnabled = false;
            SaveButton.IsEnabled = false;
            NewFolderButton.IsEnabled = false;
            signInButton.IsEnabled = false;
            // Clearing here means an error set by a completion handler stays visible until the
            // next operation begins.
            Error.Text = string.Empty; 
        }

        private void DisableNavigationAndStartProgress()
        {
            DisableNavigation();
            ExifPage.StartProgress();
        }

        /// <summary>
        /// A folder row is pushed and listed, a JPEG is downloaded and opened, and any other item
        /// is opened in the browser at its Link. Null selections are ignored.
        /// </summary>
        private void FolderContents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SkyDriveContent content = (sender as ListBox).SelectedItem as SkyDriveContent;

            if (content != null)
            {
                if (content.Type == ContentType.Folder)
                {
                    DisableNavigationAndStartProgress();
                    
                    // The push must come before GetSkydriveContent, which Peeks the stack to
                    // choose the folder.
                    this.FolderHistory.Push(new Folder() { Id = content.Id, Name = content.Name});
                    GetSkydriveContent();
                }
                else if (content.Type == ContentType.JpegImage)
                {
                    if (liveSession != null)
                    {
                        LiveConnectClient client = new LiveConnectClient(liveSession);
                        client.DownloadCompleted += client_DownloadCompleted;
                        DisableNavigationAndStartProgress();
                        // Appending "/content" to the item id requests the file's bytes rather
                        // than its metadata.
                        client.DownloadAsync(content.Id + "/content");
                    }
                }
                else
                {
                    // Any failure building the Uri from Link or launching the browser is
                    // swallowed, leaving the list usable.
                    try
                    {
                        WebBrowserTask wwwTask = new WebBrowserTask();
                        wwwTask.Uri = new Uri(content.Link, UriKind.Absolute);
                        wwwTask.Show();
                    }
                    catch (Exception)
                    {
                    }
                }               
            }
        }

        /// <summary>
        /// Passes the downloaded stream and the item name to ExifPage.OpenPhoto. Error or not, it
        /// ends by re-enabling the controls.
        /// </summary>
        private void client_DownloadCompleted(object sender, LiveDownloadCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Error.Text = e.Error.Message;
            }
            else
            {
                // The row is still selected here, because the selection is cleared only by
                // EnableNavigationAndStopProgress below.
                SkyDriveContent content = FolderContents.SelectedItem as SkyDriveContent;

                if (content != null)
                {
                    this.ExifPage.OpenPhoto(e.Result, content.Name);
                }        

            }

            this.EnableNavigationAndStopProgress();
        }
        
        /// <summary>
        /// The root entry is never popped, so FolderHistory always keeps at least one entry for
        /// later Peeks.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (FolderHistory.Count > 1)
            {
                FolderHistory.Pop();
                DisableNavigationAndStartProgress();
                GetSkydriveContent();
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            DisableNavigationAndStartProgress();
            GetSkydriveContent();
        }
        
        /// <summary>
        /// Resets history to a single root entry whose empty Id IdToFolderId maps to
        /// "/me/skydrive/files"; also called after sign-in.
        /// </summary>
        private void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            DisableNavigationAndStartProgress();
            this.FolderHistory.Clear();
            this.FolderHistory.Push(new Folder() { Id = string.Empty, Name = string.Empty });   
            GetSkydriveContent();
        }

        /// <summary>
        /// Invoked from a context menu item whose Tag is the row; after deletion,
        /// client_DeleteCompleted relists the folder.
        /// </summary>
        private void DeleteFileOrFolder(object sender, RoutedEventArgs e)
        {
            SkyDriveContent content = ((sender as Microsoft.Phone.Controls.MenuItem).Tag as SkyDriveContent);

            if (content != null && liveSession != null)
            {
                LiveConnectClient client = new LiveConnectClient(liveSession);
                client.DeleteCompleted += client_DeleteCompleted;
                DisableNavigationAndStartProgress();
                client.DeleteAsync(content.Id);
            }
        }

        /// <summary>
        /// Shared by delete, rename, new folder and upload. An error is shown, but the folder is
        /// still relisted, and that relisting re-enables the controls.
        /// </summary>
        private void refreshDataAfterCompleted(LiveOperationCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Error.Text = e.Error.Message;
            }
            
            GetSkydriveContent();
        }

        private void client_DeleteCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            refreshDataAfterCompleted(e);
        }

        /// <summary>
        /// Opens the input prompt with the current name. Input.Tag holds the row so OKClick treats
        /// the entry as a rename; no progress is started because no request is sent yet.
        /// </summary>
        private void RenameFileOrFolder(object sender, RoutedEventArgs e)
        {
            SkyDriveContent content = ((sender as Microsoft.Phone.Controls.MenuItem).Tag as SkyDriveContent);

            if (content != null)
            {
                DisableNavigation();
                Input.Text = content.Name;
                Input.Tag = content;
                InputPrompt.Visibility = Visibility.Visible;
            }
        }

        private void client_PutCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            refreshDataAfterCompleted(e);
        }

        private void client_PostCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            refreshDataAfterCompleted(e);
        }

        /// <summary>
        /// A null Input.Tag tells OKClick to create a folder in the current folder.
        /// </summary>
        private void NewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            DisableNavigation();
            Input.Text = string.Empty;
            Input.Tag = null;
            InputPrompt.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Keeps only the text after the last backslash and rejects blank names. Any name without a
        /// .jpg or .jpeg extension gets ".jpg" appended: "a\pic" gives "pic.jpg" and "photo.png"
        /// gives "photo.png.jpg". A case-insensitive match in the current listing asks before
        /// overwriting, and the answer is passed to UploadAsync.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string[] nameArray = FileName.Text.Split('\\');
            string fName = nameArray[nameArray.Length - 1];

            if (string.IsNullOrWhiteSpace(fName))
            {
                System.Windows.MessageBox.Show(AppResources.pleaseentervalidfilename, AppResources.Error, MessageBoxButton.OK);
            }
            else
            {
                string ext = System.IO.Path.GetExtension(fName).ToLower();

                if (ext != ".jpeg" && ext != ".jpg")
                {
                    fName += ".jpg";
                }

                bool overWrite = false;

                foreach (var item in FolderContents.ItemsSource as List<SkyDriveContent>)
                {
                    if (string.Equals(item.Name, fName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        overWrite = true;
                        break;
                    }
                }

                if (overWrite)
                {
                    if (System.Windows.MessageBox.Show(string.Format(CultureInfo.CurrentCulture, AppResources.filealreadyexists, fName),
                        AppResources.Warning, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    {
                        return;
                    }
                }
                
                // The check is repeated inside the lock because DisableNavigationAndStartProgress
                // disables SaveButton, so a caller that enters after the first finds it disabled
                // and does nothing.
                if (this.SaveButton.IsEnabled)
                {
                    lock (saveButtonLock)
                    {
                        if (this.SaveButton.IsEnabled && liveSession != null)
                        {
                            try
                            {
                                DisableNavigationAndStartProgress();

                                LiveConnectClient client = new LiveConnectClient(liveSession);
                                client.UploadCompleted += new EventHandler<LiveOperationCompletedEventArgs>(client_UploadCompleted);                           
                                // The upload goes to the folder on top of FolderHistory; the root
                                // maps to "/me/skydrive".
                                stream = ExifPage.SaveToTempFile();                            
                                client.UploadAsync(IdToFileId(this.FolderHistory.Peek().Id), fName, overWrite, stream, null);
                            }
                            catch (Exception ex)
                            {
                                // No completion event will follow a failed start, so the stream is
                                // closed and the controls restored here.
                                if (stream != null)
                                {
                                    stream.Close();
                                }
                                EnableNavigationAndStopProgress();
                                System.Windows.MessageBox.Show(ex.Message, AppResources.Error, MessageBoxButton.OK); 
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On success the Exif page confirms the save and a message names the folder. The stream is
        /// closed whatever the outcome, and the folder is relisted to show the new file.
        /// </summary>
        private void client_UploadCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                ExifPage.ConfirmSave();
                // The folder name goes through IdToFileId, so the root's empty name is shown as
                // "/me/skydrive" and any other name unchanged.
                System.Windows.MessageBox.Show(string.Format(CultureInfo.CurrentCulture, AppResources.UploadCompleted, IdToFileId(this.FolderHistory.Peek().Name)), 
                    AppResources.Information, MessageBoxButton.OK);
            }

            if (stream != null)
            {
                stream.Close();
                stream.Dispose();
            }

            refreshDataAfterCompleted(e);           
        }

        /// <summary>
        /// Hides the save controls so the control only browses and opens photos.
        /// </summary>
        public void OpenForOpen()
        {
            this.uploadMode = false;
            this.SaveModeGrid.Visibility = Visibility.Collapsed;
            this.InputPrompt.Visibility = Visibility.Collapsed;
            ((System.Windows.Controls.Primitives.Popup)this.Parent).IsOpen = true;
        }

        /// <summary>
        /// Enables FileName and SaveButton directly because an earlier DisableNavigation may have
        /// left them off, then pre-fills the suggested name.
        /// </summary>
        public void OpenForSave(string fileName)
        {
            this.uploadMode = true;
            this.InputPrompt.Visibility = Visibility.Collapsed;
            this.SaveModeGrid.Visibility = Visibility.Visible;
            SaveButton.IsEnabled = true;
            FileName.IsEnabled = true;
            FileName.Text = fileName;
            ((System.Windows.Controls.Primitives.Popup)this.Parent).IsOpen = true;
        }
             
        /// <summary>
        /// Closes the rename or new-folder prompt without a request; this is the way out of the
        /// disabled state set when the prompt opened.
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e)
        {
            this.InputPrompt.Visibility = Visibility.Collapsed;
            EnableNavigationAndStopProgress();
        }

        /// <summary>
        /// Blank input leaves the prompt open. With a row in Input.Tag it renames via PUT, keeping
        /// the original extension: renaming "a.jpg" to "b" sends "b.jpg". Otherwise it POSTs a
        /// folder with that name into the current folder. Both requests relist on completion.
        /// </summary>
        private void OKClick(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(Input.Text))
            {
                if (liveSession != null)
                {
                    SkyDriveContent content = null;

                    if (Input.Tag != null)
                    {
                        content = (Input.Tag as SkyDriveContent);
                    }

                    if (content != null)
                    {
                        string ext = System.IO.Path.GetExtension(content.Name).ToLower();

                        // For folders and extensionless files, ext is empty and EndsWith("") is
                        // true, so the typed name is sent unchanged.
                        if (!Input.Text.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                        {
                            Input.Text = Input.Text + (ext);
                        }

                        Dictionary<string, object> properties = new Dictionary<string, object>();
                        properties.Add("name", Input.Text);
                        LiveConnectClient client = new LiveConnectClient(liveSession);
                        client.PutCompleted += client_PutCompleted;
                        DisableNavigationAndStartProgress();
                        client.PutAsync(content.Id, properties);
                    }
                    else
                    {
                        Dictionary<string, object> properties = new Dictionary<string, object>();
                        properties.Add("name", Input.Text);
                        LiveConnectClient client = new LiveConnectClient(liveSession);
                        client.PostCompleted += client_PostCompleted;
                        DisableNavigationAndStartProgress();
                        client.PostAsync(IdToFileId(FolderHistory.Peek().Id), properties);
                    }
                }

                this.InputPrompt.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Relists only if a listing already exists, so toggling before sign-in changes just the
        /// flag.
        /// </summary>
        private void DisplayThumbnails_Checked(object sender, RoutedEventArgs e)
        {
            loadThumbnails = true;

            if (FolderContents.ItemsSource != null)
            {
                this.RefreshButton_Click(null, null);
            }
        }

        /// <summary>
        /// Same as checking: the flag drives clientDataFetch_GetCompleted, and an existing listing
        /// is reloaded with icons instead of thumbnails.
        /// </summary>
        private void DisplayThumbnails_Unchecked(object sender, RoutedEventArgs e)
        {
            loadThumbnails = false;

            if (FolderContents.ItemsSource != null)
            {
                this.RefreshButton_Click(null, null);
            }
        }
	}
}
