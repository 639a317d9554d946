using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Windows.Storage;
using Xamarin.InsightsCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh local folder for the app and a reporting-server stand-in on a free loopback port.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "reporting-tests", Guid.NewGuid().ToString("N"));
        private readonly HttpListener server;

        public Harness()
        {
            ApplicationData.Current.LocalFolder = new StorageFolder(Path.Combine(root, "local"));
            Host = "http://127.0.0.1:" + FreePort();
            server = ReportServer.Start("127.0.0.1", new Uri(Host).Port, Path.Combine(root, "server"), TextWriter.Null);
        }

        public string Host { get; }

        /// <summary>
        /// Starts the library and waits until its first send has taken the start's journal, so
        /// that a test's records go into the next one.
        /// </summary>
        public void Initialize(string apiKey)
        {
            Insights.Initialize(apiKey, Host);
            WaitFor(() => Received().Contains("/api/v1/device?apikey=" + apiKey));
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Everything the server has written so far: each request's method, path, content type and body.
        /// </summary>
        public string Received()
        {
            return string.Concat(Directory.GetFiles(Path.Combine(root, "server")).OrderBy(f => f).Select(File.ReadAllText));
        }

        public string[] LocalJournals()
        {
            return Directory.GetFiles(Path.Combine(root, "local"), "journal-*").Select(File.ReadAllText).ToArray();
        }

        public static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            server.Stop();
        }
    }
}
