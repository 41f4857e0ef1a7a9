// Keeps the text of a crash in isolated storage and offers it by mail at the next start.
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Phone.Tasks;

namespace ImageMap
{
    public static class LittleWatson
    {
        private const string FileName = "LittleWatson.txt";

        /// <summary>
        /// CreateFile replaces any earlier file, so only the latest crash is kept; every failure
        /// while writing, including a null exception, is swallowed so that reporting never throws
        /// from the crash handler.
        /// </summary>
        public static void ReportException(Exception ex, string extra)
        {
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                using (StreamWriter output = new StreamWriter(store.CreateFile(FileName)))
                {
                    // The report holds the caller's tag on the first line, then the message and
                    // the stack trace.
                    output.WriteLine(extra);
                    output.WriteLine(ex.Message);
                    output.WriteLine(ex.StackTrace);
                }
            }
            catch (Exception)
            {
            }
        }

        // True when a report of an earlier crash was there; it is offered once and then deleted.
        public static bool CheckForPreviousException()
        {
            // Stays null when there is no file or reading fails, and that null is what skips the
            // prompt and makes the method return false.
            string contents = null;
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!store.FileExists(FileName))
                    {
                        return false;
                    }
                    using (StreamReader reader = new StreamReader(store.OpenFile(FileName, FileMode.Open, FileAccess.Read)))
                    {
                        contents = reader.ReadToEnd();
                    }
                    // The file is deleted before the user is asked, so a report is offered at most
                    // once, even when the mail is cancelled.
                    store.DeleteFile(FileName);
                }
            }
            catch (Exception)
            {
            }
            // An empty file gives an empty string, not null, so it still triggers the prompt and
            // counts as a report.
            if (contents != null && MessageBox.Show("A problem occurred the last time you ran this application. Would you like to send an email to report it?",
                "Problem Report", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                EmailComposeTask email = new EmailComposeTask();
                email.To = "support@mail.example";
                email.Subject = App.VersionString + " auto-generated problem report";
                email.Body = contents;
                // Only opens the mail composer with the report filled in; the user still decides
                // whether to send it.
                email.Show();
            }
            return contents != null;
        }
    }
}
