/*
 * Runs the reporting library end to end against the harness's local folder and loopback server,
 * and checks what reaches the server and what stays in local journal files. Each test first builds
 * a Harness, which repoints ApplicationData.Current.LocalFolder and starts the server. It then
 * drives the library through the static Insights calls and Device.Core.Api, and plays the host by
 * raising window and application events on the stubs. The library and the stubs keep static state,
 * so these tests depend on the assembly-wide switch that turns off parallel runs. Waits poll
 * through Harness.WaitFor, which fails after 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Json;
using Xunit;

namespace Tests
{
    public class InsightsTests
    {
        [Fact]
        public void InitializeSendsTheDeviceRecord()
        {
            using (var harness = new Harness())
            {
                // Calls Insights.Initialize directly instead of harness.Initialize, because
                // waiting for the device post is what this test checks.
                Insights.Initialize("key-1", harness.Host);

                Harness.WaitFor(() => harness.Received().Contains("POST /api/v1/device?apikey=key-1"));
                Assert.Contains("\"DeviceId\": ", harness.Received());
                Assert.Contains("\"PlatformID\": \"windows8\"", harness.Received());
            }
        }

        [Fact]
        public void RecordsSavedWhenBackgroundedAreSentByTheNextStart()
        {
            using (var harness = new Harness())
            {
                harness.Initialize("key-2");
                Insights.Identify("user-7", new Dictionary<string, string> { { "Email", "user7@example.test" } });
                Insights.Track("opened", new Dictionary<string, string> { { "screen", "main" } });
                using (Insights.TrackTime("loading"))
                {
                    Thread.Sleep(30);
                }
                Insights.Report(new InvalidOperationException("reported on purpose"), Insights.Severity.Error);
                Device.Core.Api.SubmitCrashBlob(new byte[] { 1, 2, 3 }, "minidump");

                // Hiding the window is expected to save the pending records to a local journal
                // file. The wait checks that the report and the crash blob both reached a journal
                // before the window is shown again.
                Window.Current.CoreWindow.RaiseVisibilityChanged(false);
                Harness.WaitFor(() => harness.LocalJournals().Any(j => j.Contains("reported on purpose") && j.Contains("minidump")));
                Window.Current.CoreWindow.RaiseVisibilityChanged(true);

                // A second Initialize stands for the next start of the app, which is expected to
                // post the journal saved above.
                Insights.Initialize("key-2", harness.Host);

                Harness.WaitFor(() => harness.Received().Contains("POST /api/v1/journal?apikey=key-2"));
                var received = harness.Received();
                Assert.Contains("\"Uid\": \"user-7\"", received);
                Assert.Contains("\"Identifier\": \"opened\"", received);
                // The [^}]* keeps the match inside one JSON object, so the duration has to belong
                // to the loading record.
                Assert.Matches("\"Identifier\": \"loading\"[^}]*\"X-Xamarin-Duration\": \"[0-9]+\"", received);
                Assert.Contains("\"Message\": \"reported on purpose\"", received);
                Assert.Contains("\"LinkedIdentity\": \"user-7\"", received);
                // AQID is the Base64 form of the bytes 1, 2, 3 passed to SubmitCrashBlob.
                Assert.Contains("\"Data\": \"AQID\"", received);
                // Once the journal is posted, its local file is expected to be removed.
                Harness.WaitFor(() => !harness.LocalJournals().Any(j => j.Contains("reported on purpose")));
            }
        }

        [Fact]
        public void UnhandledExceptionIsSavedToDisk()
        {
            using (var harness = new Harness())
            {
                harness.Initialize("key-3");

                Application.Current.RaiseUnhandledException(new ArgumentException("nobody caught this"));

                Harness.WaitFor(() => harness.LocalJournals().Any(j => j.Contains("nobody caught this")));
                var journal = harness.LocalJournals().First(j => j.Contains("nobody caught this"));
                // The unhandled exception is only expected on disk, not at the server, and it is
                // marked Critical with its own source tag.
                Assert.Contains("\"Source\": \"X-Unhandled-Exception\"", journal);
                Assert.Contains("\"Severity\": Critical", journal);
                Assert.Contains("\"type\": \"ArgumentException\"", journal);
            }
        }

        [Fact]
        public void FailedPostKeepsTheJournalAndThrowsJournalDidNotFlush()
        {
            using (var harness = new Harness())
            {
                // The library points at a port that was just freed, which nothing should be
                // listening on, so its posts fail. The harness's server goes unused here.
                Insights.Initialize("key-4", "http://127.0.0.1:" + Harness.FreePort());
                Harness.WaitFor(() => harness.LocalJournals().Any());
                Insights.Report(new Exception("not delivered"));
                // Takes the journal directly so the test can call Close on it.
                var journal = Device.Core.Api.TakeJournal();

                // Close is expected to throw JournalDidNotFlush when the post fails, and to leave
                // the journal file in place.
                Assert.Throws<JournalDidNotFlush>(() => journal.Close());

                Assert.Contains(harness.LocalJournals(), j => j.Contains("not delivered"));
            }
        }

        [Fact]
        public void InternalExceptionAskingToDisableStopsReporting()
        {
            using (var harness = new Harness())
            {
                harness.Initialize("key-5");

                ((PlatformServices)Device.PlatformServices).EmitInternalException(new Exception("internal"), false);
                // A false flag leaves reporting on. The true flag below is expected to set
                // Device.Core.Api to null.
                Assert.NotNull(Device.Core.Api);
                ((PlatformServices)Device.PlatformServices).EmitInternalException(new Exception("internal"), true);

                Assert.Null(Device.Core.Api);
                // Reporting after disabling must not throw; finishing without an exception is the
                // whole check.
                Insights.Report(new Exception("after disabling"));
            }
        }

        [Fact]
        public void TrackTimeCopiesReadOnlyDataWithoutNulls()
        {
            using (var harness = new Harness())
            {
                harness.Initialize("key-6");
                var data = new ReadOnlyDictionary<string, string>(new Dictionary<string, string> { { "kept", "1" }, { "dropped", null } });

                var handle = Insights.TrackTime("readonly", data);
                handle.Dispose();

                // The duration key is added by Dispose, and the entry with a null value is
                // dropped. Ordinal order puts "X-..." before "kept", because upper-case X sorts
                // below lower-case k.
                Assert.Equal(new[] { "X-Xamarin-Duration", "kept" }, handle.Data.Keys.OrderBy(k => k, StringComparer.Ordinal));
                // A second stop after Dispose is expected to throw TrackAlreadyFired.
                Assert.Throws<TrackAlreadyFired>(() => handle.Stop());
            }
        }

        [Fact]
        public void LargeJournalIsRotatedAndPosted()
        {
            using (var harness = new Harness())
            {
                harness.Initialize("key-7");
                var api = Device.Core.Api;
                api.CacheApi("track", 1, new Track("", "big", new Dictionary<string, string> { { "blob", new string('x', 300000) } })).Wait();
                // Waits just over a second before the next write to the same journal.
                Thread.Sleep(1100);

                api.CacheApi("track", 1, new Track("", "next", null)).Wait();

                // Checked without WaitFor, so the oversized journal must already be posted when
                // the second CacheApi task completes. The new record is expected to stay in the
                // fresh journal.
                Assert.Contains("\"Identifier\": \"big\"", harness.Received());
                Assert.DoesNotContain("\"Identifier\": \"next\"", harness.Received());
            }
        }

        [Fact]
        public void FailedSaveReleasesTheJournalLock()
        {
            using (var harness = new Harness())
            {
                harness.Initialize("key-8");
                var api = Device.Core.Api;
                var folder = Path.Combine(Path.GetTempPath(), "reporting-tests", Guid.NewGuid().ToString("N"));
                // The StorageFolder constructor creates the folder. The folder is then deleted and
                // a plain file takes its path, so saving under it fails.
                ApplicationData.Current.LocalFolder = new StorageFolder(folder);
                Directory.Delete(folder);
                File.WriteAllText(folder, "not a folder");

                Assert.ThrowsAny<Exception>(() => api.Save().Wait());

                // If the failed Save had kept the journal lock, this CacheApi would block and Join
                // would return false after five seconds.
                var thread = new Thread(() => api.CacheApi("track", 1, new Track("", "after", null)));
                thread.Start();
                Assert.True(thread.Join(5000));
            }
        }
    }
}
