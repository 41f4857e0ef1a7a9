// Stand-in for Microsoft.Phone.Tasks: launchers print what they launch; the photo chooser and the camera return the file the host names in PhotoChooserTask.NextFile.
using System;
using System.IO;
using System.Windows;

namespace Microsoft.Phone.Tasks
{
    internal static class Launcher
    {
        /// <summary>
        /// On the phone a launcher takes the user out of the app, which raises Deactivated and
        /// later Activated; here only a line is printed, and the app keeps running with no lifetime
        /// events.
        /// </summary>
        internal static void Print(string text)
        {
            Console.WriteLine("Task: " + text);
        }
    }

    public sealed class MarketplaceReviewTask
    {
        public void Show()
        {
            Launcher.Print("MarketplaceReviewTask");
        }
    }

    public sealed class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public void Show()
        {
            Launcher.Print("EmailComposeTask To=" + To + " Subject=" + Subject + (Body == null ? "" : " Body=" + Body));
        }
    }

    public sealed class MarketplaceSearchTask
    {
        public string SearchTerms { get; set; }

        public void Show()
        {
            Launcher.Print("MarketplaceSearchTask SearchTerms=" + SearchTerms);
        }
    }

    public sealed class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            Launcher.Print("MarketplaceDetailTask ContentIdentifier=" + ContentIdentifier);
        }
    }

    public sealed class ShareLinkTask
    {
        public string Title { get; set; }

        public Uri LinkUri { get; set; }

        public string Message { get; set; }

        public void Show()
        {
            Launcher.Print("ShareLinkTask Title=" + Title + " LinkUri=" + LinkUri + " Message=" + Message);
        }
    }

    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            Launcher.Print("WebBrowserTask Uri=" + Uri);
        }
    }

    public enum TaskResult
    {
        None,
        OK,
        Cancel
    }

    public class TaskEventArgs : EventArgs
    {
        public Exception Error { get; set; }

        public TaskResult TaskResult { get; set; }
    }

    public class PhotoResult : TaskEventArgs
    {
        public Stream ChosenPhoto { get; set; }

        public string OriginalFileName { get; set; }
    }

    public class PhotoChooserTask
    {
        // Host setting: the file the next PhotoChooserTask or CameraCaptureTask returns (consumed); null = Cancel.
        public static string NextFile { get; set; }

        public bool ShowCamera { get; set; }

        public event EventHandler<PhotoResult> Completed;

        public void Show()
        {
            Complete(this, Completed);
        }

        internal static void Complete(object task, EventHandler<PhotoResult> completed)
        {
            string file = NextFile;
            NextFile = null;
            // The result comes back on a later dispatcher turn without the app ever being left; on
            // the phone the chooser deactivates the app and Completed follows its reactivation.
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                PhotoResult result = new PhotoResult() { TaskResult = TaskResult.Cancel };
                if (file != null)
                {
                    try
                    {
                        result.ChosenPhoto = new MemoryStream(File.ReadAllBytes(file), false);
                        result.OriginalFileName = file;
                        result.TaskResult = TaskResult.OK;
                    }
                    catch (Exception e)
                    {
                        result.Error = e;
                    }
                }
                if (completed != null)
                {
                    completed(task, result);
                }
            });
        }
    }

    public class CameraCaptureTask
    {
        public event EventHandler<PhotoResult> Completed;

        public void Show()
        {
            PhotoChooserTask.Complete(this, Completed);
        }
    }
}
