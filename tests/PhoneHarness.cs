// Test helper: runs the app as stubs/PhoneHost does, on a pictures folder and an isolated store made for the test.
using System;
using System.IO;
using System.IO.IsolatedStorage;
using ImageMap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class PhoneHarness : IDisposable
    {
        public static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
        public readonly string Root = Directory.CreateTempSubdirectory("imagemap").FullName;
        public readonly StringWriter Output = new StringWriter();
        public PhoneHost.Phone Phone;
        readonly TextWriter _console = Console.Out;

        static PhoneHarness()
        {
            string store = Directory.CreateTempSubdirectory("imagemap-store").FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", store);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(store, true);
        }

        // A fresh phone: empty isolated store, no settings in memory, the album "Camera Roll" in Root/pictures.
        public PhoneHarness()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                foreach (string f in store.GetFileNames("*"))
                    store.DeleteFile(f);
            Microsoft.Xna.Framework.Media.MediaLibrary.Folder = Path.Combine(Root, "pictures");
            Directory.CreateDirectory(Album("Camera Roll"));
            Console.SetOut(Output);
        }

        public string Album(string name)
        {
            return Path.Combine(Root, "pictures", name);
        }

        // Copies a fixture into the Camera Roll with the given age (the library's picture date is the file time).
        public string AddPicture(string fixture, int daysOld, string name = null)
        {
            string path = Path.Combine(Album("Camera Roll"), name ?? fixture);
            File.Copy(Path.Combine(Data, fixture), path, true);
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        // Starts the app like a new process (the app's singletons are dropped, as at a real start).
        public PhoneHost.Phone Start()
        {
            ApplicationSettings.instance = null;
            ApplicationCache.instance = null;
            Phone = new PhoneHost.Phone(Output) { QuietMilliseconds = 100 };
            Phone.Start();
            return Phone;
        }

        public string Run(params string[] actions)
        {
            Output.GetStringBuilder().Clear();
            foreach (string a in actions)
                Phone.Run(a);
            return Output.ToString();
        }

        public void Dispose()
        {
            if (Phone != null)
                Phone.Quit();
            Console.SetOut(_console);
            System.Windows.MessageBox.Answers.Clear();
            Directory.Delete(Root, true);
        }
    }
}
