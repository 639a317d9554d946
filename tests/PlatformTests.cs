/*
 * Tests the platform layer on its own: the two web posters against the harness's server, the
 * assembly list, the cancellable delay and the logging path. xUnit builds a new instance for each
 * test, so the constructor installs a fresh PlatformServices in the static Device.PlatformServices
 * every time. A test therefore does not depend on what an earlier test left there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.States;
using Xunit;

namespace Tests
{
    public class PlatformTests
    {
        private const string Json = "{\"Identifier\": \"posted\", \"Data\": null}";

        public PlatformTests()
        {
            Device.PlatformServices = new PlatformServices(null);
        }

        [Fact]
        public void WebPoster45PostsGzipThatTheServerUnpacks()
        {
            using (var harness = new Harness())
            {
                Assert.True(Device.PlatformServices.IsCompressedStreamSupported());

                new WebPoster45().WebPostString(harness.Host + "/api/v1/track", Json, WebPosterCompression.GZip);

                // The server writes each request as its method, path and content type, then the
                // body. The body matches Json only if the server has unpacked the gzip.
                Assert.Equal("POST /api/v1/track (application/x-gzip)\n" + Json + "\n", harness.Received());
            }
        }

        [Fact]
        public void WebPoster40PostsTheBodyAndPings()
        {
            using (var harness = new Harness())
            {
                var poster = new WebPoster40();

                poster.WebPostString(harness.Host + "/api/v1/track", Json, WebPosterCompression.GZip);
                poster.WebPostString(harness.Host + "/api/v1/plain", Json, WebPosterCompression.None);
                var headers = poster.TestPing(harness.Host);

                Assert.Equal("POST /api/v1/track (application/x-gzip)\n" + Json + "\nPOST /api/v1/plain (application/json)\n" + Json + "\n", harness.Received());
                // The server's X-Received-Posts header is expected to count the two posts made
                // above.
                Assert.Equal("2", headers["X-Received-Posts"]);
                // A ping to a port that nothing listens on is expected to return an empty header
                // set rather than throw.
                Assert.Empty(poster.TestPing("http://127.0.0.1:" + Harness.FreePort()));
            }
        }

        [Fact]
        public void GetAssembliesListsTheInstalledAssemblies()
        {
            Assert.Contains(typeof(Insights).Assembly, new PlatformServices(null).GetAssemblies());
        }

        [Fact]
        public void DelayCompletesAfterItsTimeAndNotWhenCancelled()
        {
            var watch = Stopwatch.StartNew();
            Utilities.Delay(200, CancellationToken.None).Wait();
            // 190 rather than 200 leaves slack for timer resolution.
            Assert.True(watch.ElapsedMilliseconds >= 190, watch.ElapsedMilliseconds + " ms");

            var cancelled = new CancellationTokenSource();
            var task = Utilities.Delay(50, cancelled.Token);
            cancelled.Cancel();
            // Task.Wait would throw if the task were cancelled or faulted. Returning false means
            // it is still pending after 400 ms, which is what a cancelled Delay is expected to do.
            Assert.False(task.Wait(400));
        }

        [Fact]
        public void LogsGoToTheDebugOutput()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                Device.PlatformServices.LogDebug("debug line");
                Device.PlatformServices.LogWarning("careful");
                listener.Flush();
            }
            finally
            {
                // Removed in finally so that later tests do not write into this listener.
                Trace.Listeners.Remove(listener);
            }

            // Carriage returns are stripped so the check holds for either line ending. Warnings
            // get a "Warning: " prefix.
            Assert.Equal("debug line\nWarning: careful\n", output.ToString().Replace("\r", ""));
        }
    }
}
