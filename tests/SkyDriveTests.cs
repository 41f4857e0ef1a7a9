/*
 * Tests for the drive browser that the Exif page's picture picker opens. Each test builds a small
 * folder tree under the harness root and points LiveConnectClient.Folder at it, so listings,
 * uploads, renames and deletes all act on real files the assertions can inspect. SignIn drives the
 * harness through start, picker and sign-in. OpenAndSave builds on SignIn to edit tokyo.JPG and
 * reach the drive's save view. Tests then issue harness commands and check the printed control
 * tree, the listing's items, message-box text and the settings' save counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ExifLibrary;
using ImageMap;
using Microsoft.Live;
using Xunit;
using static ImageMap.Sky.ContentType;

namespace Tests
{
    // SkyDrive: the drive reached from the Exif page's picker (SelectPicture → Sky), on a drive folder made per test.
    public class SkyDriveTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own harness and
        /// root folder, and Dispose releases them.
        /// </summary>
        readonly PhoneHarness h = new PhoneHarness();
        readonly string drive;

        /// <summary>
        /// The expected name arrays in these tests are in ordinal order, capitals before lower
        /// case, so Tokyo2.jpg comes ahead of notes.txt.
        /// </summary>
        public SkyDriveTests()
        {
            drive = Path.Combine(h.Root, "drive");
            Directory.CreateDirectory(D("Albums"));
            Directory.CreateDirectory(D("Trips/Inner"));
            // The three JPEGs use .jpg, .JPG and .jpeg, so the type check must ignore case and
            // accept both extensions.
            File.Copy(Path.Combine(PhoneHarness.Data, "gps_north_east.jpg"), D("Trips/paris.jpg"));
            File.Copy(Path.Combine(PhoneHarness.Data, "big_endian.jpg"), D("tokyo.JPG"));
            File.Copy(Path.Combine(PhoneHarness.Data, "gps_south_west.jpg"), D("w.jpeg"));
            File.WriteAllText(D("notes.txt"), "hi");
            // The file holds only text, so whether it counts as an image can only come from its
            // name.
            File.WriteAllText(D("pic.png"), "png");
            // The static folder is set again in each test, so a test never sees the previous
            // test's tree.
            LiveConnectClient.Folder = drive;
        }

        public void Dispose()
        {
            h.Dispose();
        }

        string D(string p) => Path.Combine(drive, p);
        static string Message(string caption, string text) => "MessageBox: " + caption + ": " + text;
        /// <summary>
        /// ToList takes a snapshot, so call this again after any command that reloads the listing.
        /// </summary>
        List<Sky.SkyDriveContent> Items() => ((IEnumerable<Sky.SkyDriveContent>)((ListBox)h.Phone.Find("FolderContents")).ItemsSource).ToList();
        string[] Names() => Items().Select(c => c.Name).ToArray();
        /// <summary>
        /// Uses dynamic because the named control can be any control with a Text property.
        /// </summary>
        string Text(string name) => ((dynamic)h.Phone.Find(name)).Text;

        // Starts the app, opens the picker (main page's "choose" → /Exif.xaml?choosepicture=true), SkyDrive, and signs in.
        string SignIn()
        {
            h.Start();
            h.Run("appbar 1");
            // Both outputs are joined so callers can search the tree as printed after either step.
            return h.Run("tap SelectGrid 0 SkyDrive") + h.Run("tap ContentPanel 1");
        }

        // Opens tokyo.JPG from the drive, edits its description and saves with SkyDrive as the target.
        void OpenAndSave()
        {
            SignIn();
            // Index 4 of the root listing is tokyo.JPG.
            h.Run("tap FolderContents 4", "select Pivot 5", "type DescriptionListBox 0 Ginza");
            ApplicationSettings.Instance.Settings.SaveTo = 2;
            h.Run("appbar 2", "tap SaveButton");
        }

        [Fact]
        public void OpenSignsInBrowsesAndOpensAJpegOnTheExifPage()
        {
            string s = SignIn();
            Assert.Contains("DataPanel Grid (collapsed)", s);
            Assert.Contains("SignInButton \"Sign in\"", s);
            Assert.Equal(new[] { "Albums", "Trips", "notes.txt", "pic.png", "tokyo.JPG", "w.jpeg" }, Names());
            Assert.Equal("/", Text("Path"));
            // Index 1 is Trips, then index 0 inside it is Inner.
            h.Run("tap FolderContents 1", "tap FolderContents 0");
            Assert.Equal("/Trips/Inner", Text("Path"));
            Assert.Empty(Items());
            h.Run("tap BackButton");
            Assert.Equal("/Trips", Text("Path"));
            Assert.Equal(new[] { "Inner", "paris.jpg" }, Names());
            // Thumbnails on: the drive's thumbnail; off: the camera icon.
            Assert.True(Items()[1].Image.UriSource.IsAbsoluteUri);
            h.Run("tap DisplayThumbnails");
            Assert.False(Items()[1].Image.UriSource.IsAbsoluteUri);
            // HomeButton goes back to the root from any depth.
            h.Run("tap FolderContents 0", "tap HomeButton");
            Assert.Equal("/", Text("Path"));
            Assert.Equal(6, Items().Count);
            h.Run("tap FolderContents 4");
            // The title drops the file's extension.
            Assert.Equal("EXIF 'tokyo'", ((Microsoft.Phone.Controls.Pivot)h.Phone.Find("Pivot")).Title);
            // Opening a picture also closes the picker popup.
            Assert.DoesNotContain(Popup.OpenPopups, p => p.Child is Sky);
        }

        [Fact]
        public void ItemTypesComeFromTheDriveTypeAndTheJpegExtension()
        {
            SignIn();
            Assert.Equal(new[] { Folder, Folder, Unknown, Unknown, JpegImage, JpegImage }, Items().Select(c => c.Type));
            // Anything but a folder or JPEG opens its link in the browser.
            Assert.Contains("Task: WebBrowserTask Uri=" + new Uri(D("pic.png")).AbsoluteUri, h.Run("tap FolderContents 3"));
            // A folder gone from the drive: the listing fails, says why and is emptied.
            Directory.Delete(D("Trips"), true);
            h.Run("tap FolderContents 1");
            Assert.Equal("/Trips", Text("Path"));
            Assert.Contains("not found", Text("Error"));
            Assert.Empty(Items());
        }

        [Fact]
        public void SaveUploadsTheEditedJpegIntoTheCurrentFolder()
        {
            OpenAndSave();
            // The name field starts with the picture's name and no extension.
            Assert.Equal("tokyo", Text("FileName"));
            // The upload goes into the folder currently shown, here Trips.
            h.Run("tap FolderContents 1", "type FileName ginza");
            Assert.Contains(Message(AppResources.Information, AppResources.UploadCompleted), h.Run("tap SaveButton"));
            // The typed name ginza gets .jpg added.
            Assert.Equal(new[] { "Inner", "ginza.jpg", "paris.jpg" }, Names());
            Assert.Equal("Ginza", new ExifInfo(ImageFile.FromFile(D("Trips/ginza.jpg"))).ExifDescription);
            Assert.Equal(1, ApplicationSettings.Instance.Settings.NumberOfSaves);
        }

        [Fact]
        public void SaveNamesGetJpgAndAnExistingNameAsksBeforeOverwriting()
        {
            OpenAndSave();
            long paris = new FileInfo(D("Trips/paris.jpg")).Length;
            // The cancel answer is queued before the save, so the overwrite prompt is declined.
            h.Run("tap FolderContents 1", "answer cancel", "type FileName paris");
            Assert.Contains(Message(AppResources.Warning, AppResources.filealreadyexists), h.Run("tap SaveButton"));
            // The old file's size and the save count are unchanged, so nothing was uploaded.
            Assert.Equal((paris, 0), (new FileInfo(D("Trips/paris.jpg")).Length, ApplicationSettings.Instance.Settings.NumberOfSaves));
            // PARIS.JPG matches paris.jpg regardless of case, so the listing still has one
            // paris.jpg, and it now carries the new description.
            h.Run("type FileName PARIS.JPG", "tap SaveButton");
            Assert.Equal(new[] { "Inner", "paris.jpg" }, Names());
            Assert.Equal("Ginza", new ExifInfo(ImageFile.FromFile(D("Trips/paris.jpg"))).ExifDescription);
            // Everything up to the last backslash is dropped, and the .jpeg extension is kept
            // rather than replaced.
            h.Run("type FileName a\\b\\x.jpeg", "tap SaveButton");
            Assert.Equal(new[] { "Inner", "paris.jpg", "x.jpeg" }, Names());
            // A name ending in a backslash leaves nothing after it and is rejected.
            Assert.Contains(Message(AppResources.Error, AppResources.pleaseentervalidfilename), h.Run("type FileName dir\\", "tap SaveButton"));
            Assert.Equal(2, ApplicationSettings.Instance.Settings.NumberOfSaves);
            // The trial limit holds for SkyDrive too: the 8th save is refused before the picker.
            ApplicationSettings.Instance.Settings.NumberOfSaves = 6;
            h.Run("type FileName seventh", "tap SaveButton", "back");
            Assert.Equal(7, ApplicationSettings.Instance.Settings.NumberOfSaves);
            Assert.Contains(Message(AppResources.Sorry, AppResources.MaxSavesLimitReached), h.Run("appbar 2"));
            Assert.Empty(Popup.OpenPopups);
        }

        [Fact]
        public void RenameDeleteAndNewFolderReloadTheListing()
        {
            SignIn();
            // The rename prompt opens with the item's full name, extension included.
            h.Run("tap FolderContents 4 rename");
            Assert.Equal("tokyo.JPG", Text("Input"));
            // Deleting index 0 hits Albums, because New sorts after it in the reloaded listing.
            h.Run("type Input Tokyo2", "tap InputPrompt 1 ok", "tap NewFolderButton", "type Input New", "tap InputPrompt 1 ok", "tap FolderContents 0 delete");
            Assert.Equal(new[] { "New", "Trips", "Tokyo2.jpg", "notes.txt", "pic.png", "w.jpeg" }, Names());
            Assert.True(Directory.Exists(D("New")) && File.Exists(D("Tokyo2.jpg")) && !Directory.Exists(D("Albums")));
        }

        [Fact]
        public void RenameKeepsTheExtensionAndAnEmptyNameDoesNothing()
        {
            SignIn();
            // The original extension is added unless the new name already ends with it in any
            // case: notes.md becomes notes.md.txt, W.JPEG stays as typed, and the folder gets
            // nothing added.
            h.Run("tap FolderContents 2 rename", "type Input notes.md", "tap InputPrompt 1 ok", "tap FolderContents 1 rename", "type Input Travel", "tap InputPrompt 1 ok",
                "tap FolderContents 5 rename", "type Input W.JPEG", "tap InputPrompt 1 ok");
            Assert.Equal(new[] { "Albums", "Travel", "W.JPEG", "notes.md.txt", "pic.png", "tokyo.JPG" }, Names());
            // An empty name leaves the prompt open and sends nothing; cancel closes it.
            Assert.Contains("InputPrompt Grid\n", h.Run("tap NewFolderButton", "type Input  ", "tap InputPrompt 1 ok").Replace("\r", ""));
            Assert.Contains("InputPrompt Grid (collapsed)", h.Run("tap InputPrompt 1 cancel"));
            Assert.Equal(6, Items().Count);
            // A name the folder already has (in any case): the service's error, nothing renamed.
            h.Run("tap FolderContents 0 rename", "type Input travel", "tap InputPrompt 1 ok");
            Assert.Contains("already exists", Text("Error"));
            Assert.Equal(new[] { "Albums", "Travel" }, Names().Take(2));
        }
    }
}
