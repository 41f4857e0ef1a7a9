/*
 * Drives the app through a PhoneHarness created for each test. It checks the about page's task
 * buttons and tile animation, the first-run location prompt, the crash report offered at the next
 * start, and the review prompt. Restart quits, queues message-box answers and starts again, so the
 * start-up logic reruns on whatever settings were saved. Tests set counters such as NumberOfRuns
 * directly on the settings singleton to reach a chosen start.
 */
using System;
using ImageMap;
using Microsoft.Phone.Controls;
using Xunit;

namespace Tests
{
    // The about page, the start prompts, crash report and what survives a restart.
    public class LifecycleTests : IDisposable
    {
        readonly PhoneHarness h = new PhoneHarness();

        public void Dispose()
        {
            h.Dispose();
        }

        static SettingsData S => ApplicationSettings.Instance.Settings;

        /// <summary>
        /// Output is cleared after Quit so the returned text holds only this start. Answers are
        /// queued before Start because the prompts appear while starting.
        /// </summary>
        string Restart(params string[] answers)
        {
            h.Phone.Quit();
            h.Output.GetStringBuilder().Clear();
            foreach (string a in answers)
                h.Phone.Run("answer " + a);
            h.Start();
            return h.Output.ToString();
        }

        [Fact]
        public void AboutPageLaunchesItsTasks()
        {
            h.Start();
            h.Run("menu 4");
            // Each tap must log a "Task: ..." line. Rate also marks feedback as left.
            string o = h.Run("tap Rate", "tap AboutPivot 0 contact", "tap AboutPivot 0 share", "tap AboutPivot 0 more apps", "tap AboutPivot 0 Doggie Bags", "tap GetPlus");
            Assert.True(S.FeedbackLeft);
            foreach (string task in new[] { "MarketplaceReviewTask", "EmailComposeTask To=support@mail.example Subject=Image Map 1.0", "ShareLinkTask Title=Image Map 1.0",
                "MarketplaceSearchTask", "MarketplaceDetailTask ContentIdentifier=DOGGIE-BAGS-APP-ID", "MarketplaceDetailTask ContentIdentifier=PLUS-APP-ID" })
                Assert.Contains("Task: " + task, o);
            h.Run("select AboutPivot 1");
            // The two tiles swap frozen state with the pivot item: item 1 leaves only Plus
            // animating, and item 0 leaves only ImageMapTile animating.
            var (tile, plus) = ((HubTile)h.Phone.Find("ImageMapTile"), (HubTile)h.Phone.Find("Plus"));
            Assert.Equal((true, false), (tile.IsFrozen, plus.IsFrozen));
            h.Run("select AboutPivot 0");
            Assert.Equal((false, true), (tile.IsFrozen, plus.IsFrozen));
            h.Run("tap AboutPivot 0 ok");
            Assert.IsType<MainPage>(h.Phone.Page);
        }

        [Fact]
        public void FirstStartAsksForLocationAndACrashIsOfferedInstead()
        {
            h.AddPicture("gps_north_east.jpg", 1);
            h.Start();
            Assert.Contains("MessageBox: Allow ImageMap", h.Output.ToString());
            Assert.True(S.AllowGps);
            // A crash: the report is kept, the app dies without Closing, so this is the first start again.
            h.Phone.App.RaiseUnhandledException(new InvalidOperationException("boom"));
            h.Output.GetStringBuilder().Clear();
            h.Start();
            string o = h.Output.ToString();
            // The report comes first and OK mails it. AllowGps reads false again and NumberOfRuns
            // is 1, because nothing was saved before the crash.
            Assert.Matches(@"Problem Report: .*\n -> OK\nTask: EmailComposeTask To=support@mail.example Subject=Image Map 1.0 auto-generated problem report Body=Application_UnhandledException\s+boom", o);
            Assert.DoesNotContain("Allow ImageMap", o);
            Assert.Equal((1, false), (S.NumberOfRuns, S.AllowGps));
            S.MaximumPictures = 5;
            // A normal restart keeps MaximumPictures at 5, counts a second run, and still has the
            // one picture tag cached on the first run.
            o = Restart();
            Assert.DoesNotContain("MessageBox", o);
            Assert.Equal((2, 5, 1), (S.NumberOfRuns, S.MaximumPictures, ApplicationCache.Instance.Data.Tags.Count));
        }

        [Fact]
        public void SeventhStartAsksForAReviewUnlessFeedbackWasLeft()
        {
            h.Start();
            // With 5 stored, the next start is the sixth and stays silent. The one after is the
            // seventh and prompts.
            S.NumberOfRuns = 5;
            Assert.DoesNotContain("MessageBox", Restart());
            string o = Restart("ok");
            Assert.Contains("Task: MarketplaceReviewTask", o);
            Assert.True(S.FeedbackLeft);
            // Set back to 6 so the next start is the seventh again. With FeedbackLeft already true
            // it shows nothing.
            S.NumberOfRuns = 6;
            Assert.DoesNotContain("MessageBox", Restart());
            S.NumberOfRuns = 6;
            S.FeedbackLeft = false;
            // Cancelling launches no task, but it still sets FeedbackLeft, so the prompt is not
            // repeated.
            o = Restart("cancel");
            Assert.DoesNotContain("Task:", o);
            Assert.True(S.FeedbackLeft);
        }
    }
}
