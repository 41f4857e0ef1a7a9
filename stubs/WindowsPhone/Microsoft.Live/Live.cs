// Stand-in for the Live SDK's cloud drive (Microsoft.Live): LiveConnectClient works on the folder LiveConnectClient.Folder; an item's id is its path relative to it, the root is "/me/skydrive".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Microsoft.Live
{
    public enum LiveConnectSessionStatus
    {
        Connected,
        NotConnected
    }

    public class LiveConnectSession
    {
    }

    public class LiveConnectSessionChangedEventArgs : EventArgs
    {
        internal LiveConnectSessionChangedEventArgs(LiveConnectSessionStatus status, LiveConnectSession session, Exception error)
        {
            Status = status;
            Session = session;
            Error = error;
        }

        public LiveConnectSessionStatus Status { get; private set; }

        public LiveConnectSession Session { get; private set; }

        public Exception Error { get; private set; }
    }

    public class LiveOperationCompletedEventArgs : EventArgs
    {
        internal LiveOperationCompletedEventArgs(IDictionary<string, object> result, Exception error)
        {
            Result = result;
            Error = error;
        }

        public IDictionary<string, object> Result { get; private set; }

        public Exception Error { get; private set; }
    }

    public class LiveDownloadCompletedEventArgs : EventArgs
    {
        internal LiveDownloadCompletedEventArgs(Stream result, Exception error)
        {
            Result = result;
            Error = error;
        }

        public Stream Result { get; private set; }

        public Exception Error { get; private set; }
    }

    // Every operation is done and completed on the dispatcher, with Error set where it failed.
    public class LiveConnectClient
    {
        private const string Root = "/me/skydrive";

        // Host setting: the cloud drive's root folder.
        public static string Folder { get; set; }

        /// <summary>
        /// The session is ignored in this stub, unlike the Live SDK client, which authorizes each
        /// request with it.
        /// </summary>
        public LiveConnectClient(LiveConnectSession session)
        {
        }

        public event EventHandler<LiveOperationCompletedEventArgs> GetCompleted;

        public event EventHandler<LiveOperationCompletedEventArgs> PutCompleted;

        public event EventHandler<LiveOperationCompletedEventArgs> PostCompleted;

        public event EventHandler<LiveOperationCompletedEventArgs> DeleteCompleted;

        public event EventHandler<LiveOperationCompletedEventArgs> UploadCompleted;

        public event EventHandler<LiveDownloadCompletedEventArgs> DownloadCompleted;

        // "ID/files" lists a folder as {"data": [item, ...]}.
        public void GetAsync(string path)
        {
            Run(() =>
            {
                // Any path not ending in /files ends here with an ArgumentException in Error,
                // unlike the Live SDK, where GetAsync on an item's id returns that item's
                // properties.
                if (!path.EndsWith("/files", StringComparison.Ordinal))
                {
                    throw new ArgumentException("Not a folder listing: " + path);
                }
                string dir = FullPath(path.Substring(0, path.Length - "/files".Length), true);
                List<object> data = Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal)
                    .Concat(Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal)).Select(Item).ToList<object>();
                return new Dictionary<string, object>() { { "data", data } };
            }, () => GetCompleted);
        }

        // "ID/content" gives the file's bytes.
        public void DownloadAsync(string path)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                Stream result = null;
                Exception error = null;
                try
                {
                    string id = path.EndsWith("/content", StringComparison.Ordinal) ? path.Substring(0, path.Length - "/content".Length) : path;
                    result = new MemoryStream(File.ReadAllBytes(FullPath(id, false)), false);
                }
                catch (Exception e)
                {
                    error = e;
                }
                DownloadCompleted?.Invoke(this, new LiveDownloadCompletedEventArgs(result, error));
            });
        }

        /// <summary>
        /// userState is ignored and the completed arguments carry no UserState, unlike the Live
        /// SDK, which hands it back with the result.
        /// </summary>
        public void UploadAsync(string path, string fileName, bool overwrite, Stream inputStream, object userState)
        {
            Run(() =>
            {
                string dir = FullPath(path, true), file = Existing(dir, CheckName(fileName));
                if (file != null && (!overwrite || Directory.Exists(file)))
                {
                    throw new IOException("An item named " + fileName + " already exists.");
                }
                file = file ?? Path.Combine(dir, fileName);
                using (FileStream output = new FileStream(file, FileMode.Create))
                {
                    inputStream.CopyTo(output);
                }
                return Item(file);
            }, () => UploadCompleted);
        }

        // Renames the item to body["name"].
        public void PutAsync(string path, IDictionary<string, object> body)
        {
            Run(() =>
            {
                string old = FullPath(path, null), dir = Path.GetDirectoryName(old), other = Existing(dir, CheckName((string)body["name"]));
                string renamed = Path.Combine(dir, (string)body["name"]);
                if (other != null && other != old)
                {
                    throw new IOException("An item named " + body["name"] + " already exists.");
                }
                if (renamed != old && Directory.Exists(old))
                {
                    Directory.Move(old, renamed);
                }
                else if (renamed != old)
                {
                    File.Move(old, renamed);
                }
                return Item(renamed);
            }, () => PutCompleted);
        }

        // Creates the folder body["name"] in the folder path.
        public void PostAsync(string path, IDictionary<string, object> body)
        {
            Run(() =>
            {
                string parent = FullPath(path, true), dir = Path.Combine(parent, CheckName((string)body["name"]));
                if (Existing(parent, (string)body["name"]) != null)
                {
                    throw new IOException("An item named " + body["name"] + " already exists.");
                }
                Directory.CreateDirectory(dir);
                return Item(dir);
            }, () => PostCompleted);
        }

        public void DeleteAsync(string path)
        {
            Run(() =>
            {
                string item = FullPath(path, null);
                if (Directory.Exists(item))
                {
                    Directory.Delete(item, true);
                }
                else
                {
                    File.Delete(item);
                }
                return new Dictionary<string, object>();
            }, () => DeleteCompleted);
        }

        private void Run(Func<IDictionary<string, object>> work, Func<EventHandler<LiveOperationCompletedEventArgs>> completed)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                IDictionary<string, object> result = null;
                Exception error = null;
                try
                {
                    result = work();
                }
                catch (Exception e)
                {
                    error = e;
                }
                completed()?.Invoke(this, new LiveOperationCompletedEventArgs(result, error));
            });
        }

        private static string CheckName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name == "." || name == "..")
            {
                throw new ArgumentException("Invalid name: " + name);
            }
            return name;
        }

        // The service's names ignore case: the item of that name in dir, else null.
        private static string Existing(string dir, string name)
        {
            return Directory.EnumerateFileSystemEntries(dir).FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
        }

        // The full path of an id that must exist: a folder (true), a file (false) or either (null); the root can't be renamed or deleted.
        private static string FullPath(string id, bool? folder)
        {
            if (Folder == null)
            {
                throw new InvalidOperationException("No drive folder");
            }
            string root = Path.GetFullPath(Folder);
            if (id == Root && folder == true)
            {
                return root;
            }
            string full = Path.GetFullPath(Path.Combine(root, id));
            bool isDir = Directory.Exists(full);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !(isDir || File.Exists(full)) || (folder.HasValue && folder.Value != isDir))
            {
                throw new FileNotFoundException("The item " + id + " was not found.");
            }
            return full;
        }

        // An item as the service describes it: id, name, description, link, type ("folder", "photo" for pictures, "file") and a photo's images.
        private static IDictionary<string, object> Item(string full)
        {
            string name = Path.GetFileName(full);
            string ext = Path.GetExtension(name).ToLowerInvariant();
            string type = Directory.Exists(full) ? "folder" : new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp" }.Contains(ext) ? "photo" : "file";
            Dictionary<string, object> item = new Dictionary<string, object>()
            {
                { "id", Path.GetRelativePath(Path.GetFullPath(Folder), full).Replace(Path.DirectorySeparatorChar, '/') },
                { "name", name },
                { "description", null },
                { "link", new Uri(full).AbsoluteUri },
                { "type", type }
            };
            if (type == "photo")
            {
                item["images"] = new List<object>() { new Dictionary<string, object>() { { "type", "thumbnail" }, { "source", new Uri(full).AbsoluteUri } } };
            }
            return item;
        }
    }
}
