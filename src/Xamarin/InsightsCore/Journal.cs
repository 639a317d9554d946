using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
    /// <summary>
    /// Where the library finds the platform layer and the crash controller; Insights.Initialize
    /// sets both.
    /// </summary>
    internal static class Device
    {
        public static IPlatformServices PlatformServices;
        public static CrashController Core;

        /// <summary>
        /// Bits of JsonFieldType.IgnoredType that are not collected; 0 collects everything.
        /// </summary>
        public static int DisabledCollectionTypes;
    }

    /// <summary>
    /// One record on its way to an endpoint of the reporting server.
    /// </summary>
    internal class ApiBlob
    {
        private string dataString;

        public ApiBlob(string endpoint, Envelope payload)
        {
            Endpoint = endpoint;
            Payload = payload;
        }

        public string Endpoint { get; }
        public Envelope Payload { get; }

        public string GetApiPath(string apiKey)
        {
            return "/api/v" + Payload.ApiRevision + "/" + Endpoint + "?apikey=" + Uri.EscapeDataString(apiKey);
        }

        /// <summary>
        /// The payload's JSON, serialized now unless LazyCacheDataString has kept it earlier.
        /// </summary>
        public string DataString
        {
            get { return dataString ?? TinyJson.Serialize(Payload); }
        }

        public void LazyCacheDataString()
        {
            dataString = DataString;
        }
    }

    /// <summary>
    /// The records of one stretch of a run. Close posts them; a journal that could not be posted
    /// stays on disk under JournalName, as a JSON array of endpoint and data pairs.
    /// </summary>
    internal class Journal
    {
        internal const string FilePrefix = "journal-";

        private readonly string apiKey;
        private readonly List<ApiBlob> blobs = new List<ApiBlob>();
        private long approximateJournalSizeInBytes;

        public Journal(string apiKey)
        {
            this.apiKey = apiKey;
            JournalName = FilePrefix + Guid.NewGuid().ToString("N") + ".json";
            Timestamp = Utilities.GetUnixTimestamp();
        }

        public string JournalName { get; }

        /// <summary>
        /// Unix seconds when the journal was made.
        /// </summary>
        public int Timestamp { get; }

        public int Count
        {
            get { return blobs.Count; }
        }

        public long ApproximateJournalSizeInBytes
        {
            get { return approximateJournalSizeInBytes; }
        }

        public void Enqueue(ApiBlob blob)
        {
            blobs.Add(blob);
            approximateJournalSizeInBytes += blob.DataString.Length;
        }

        public string JsonRepresentation
        {
            get
            {
                var builder = new StringBuilder("[");
                foreach (var blob in blobs)
                {
                    if (builder.Length > 1)
                    {
                        builder.Append(",");
                    }
                    builder.Append("{\"endpoint\": \"").Append(blob.Endpoint).Append("\", \"data\": ").Append(blob.DataString).Append("}");
                }
                return builder.Append("]").ToString();
            }
        }

        /// <summary>
        /// Posts every record; when one fails, the whole journal is kept on disk and
        /// JournalDidNotFlush is thrown, otherwise its disk image is deleted.
        /// </summary>
        public void Close()
        {
            var poster = Device.PlatformServices.CreateWebPoster();
            try
            {
                foreach (var blob in blobs)
                {
                    poster.WebPostBlob(Device.Core.Host, apiKey, blob);
                }
            }
            catch (Exception exception)
            {
                IOWriter.WriteDiskImage(JournalName, JsonRepresentation);
                throw new JournalDidNotFlush("Journal " + JournalName + " was not posted and stays on disk", exception);
            }
            Device.PlatformServices.DeleteFile(JournalName);
        }
    }

    internal static class IOWriter
    {
        public static void WriteDiskImage(string name, string json)
        {
            using (var writer = new StreamWriter(Device.PlatformServices.GetFileWriteStreamBlocking(name)))
            {
                writer.Write(json);
            }
        }
    }
}
