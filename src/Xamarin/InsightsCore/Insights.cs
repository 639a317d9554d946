using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    /// <summary>
    /// The library's entry: Initialize once at the app's start, then report, identify and track.
    /// </summary>
    public static class Insights
    {
        public enum Severity
        {
            Warning,
            Error,
            Critical
        }

        /// <summary>
        /// Starts reporting to the reporting server at host (such as http://127.0.0.1:5000); at
        /// the end the platform reports a usable network, which sends what is waiting.
        /// </summary>
        public static void Initialize(string apiKey, string host)
        {
            Device.PlatformServices = new PlatformServices();
            Device.Core = new CrashController(apiKey, host);
            Device.PlatformServices.Ready();
        }

        public static void Report(Exception exception, Severity warningLevel = Severity.Warning)
        {
            Device.Core.Api?.SubmitException(exception, warningLevel);
        }

        /// <summary>
        /// Links the records made from now on to uid, and sends what is known of the user.
        /// </summary>
        public static void Identify(string uid, IDictionary<string, string> data)
        {
            var api = Device.Core.Api;
            if (api == null)
            {
                return;
            }
            api.LinkedIdentity = uid;
            api.SubmitIdentifyInformation(uid, data);
        }

        public static void Track(string identifier, IDictionary<string, string> data = null)
        {
            Device.Core.Api?.SubmitTrackInformation(identifier, data);
        }

        /// <summary>
        /// Starts timing an action; stopping or disposing the handle sends its track, with the
        /// time in milliseconds under "X-Xamarin-Duration".
        /// </summary>
        public static ITrackHandle TrackTime(string identifier, IDictionary<string, string> data = null)
        {
            return new TrackHandle(identifier, data, (sender, args) => Device.Core.Api?.SubmitTrackInformation(args.Uid, args.Table));
        }
    }

    /// <summary>
    /// The crash controller behind Device.Core: it owns the WebApi, answers the platform's events
    /// and sends journals when the network is usable. After an internal exception that asks for
    /// it, Api is null and nothing more is reported.
    /// </summary>
    internal class CrashController
    {
        private readonly string apiKey;
        private readonly WebApi webApi;
        private bool disabled;

        public CrashController(string apiKey, string host)
        {
            this.apiKey = apiKey;
            Host = host;
            webApi = new WebApi(apiKey);

            var platform = Device.PlatformServices;
            platform.UnhandledException += (sender, args) => Api?.SubmitExceptionAndSave(args.Exception, Insights.Severity.Critical, "X-Unhandled-Exception");
            platform.InternalException += (sender, args) =>
            {
                platform.LogWarning("Internal exception: " + args.Exception);
                disabled |= args.DisableInsights;
            };
            platform.BackgroundStateChange += (sender, args) =>
            {
                if (args.Backgrounded)
                {
                    Api?.Save();
                }
            };
            platform.NewCrashBlob += (sender, args) => Api?.SubmitCrashBlob(args.Blob, args.Type);
            platform.TrackEvent += (sender, args) => Api?.SubmitTrackInformation(args.Identifier, args.Data);
            platform.NetworkChanged += (sender, args) =>
            {
                if (args.State != FuzzyNetworkState.None)
                {
                    Task.Run(() => Send());
                }
            };

            webApi.SubmitDeviceInfo(new DeviceInfo(platform.GetDeviceId(), platform.GetAppVersion(), platform.GetDeviceInfoDataBlocking()));
        }

        public string Host { get; }

        public WebApi Api
        {
            get { return disabled ? null : webApi; }
        }

        /// <summary>
        /// Gives back a writable copy without null keys or values, so a duration can be added.
        /// </summary>
        public void SanitizeTrackData(ref IDictionary<string, string> data)
        {
            data = data.Where(entry => entry.Key != null && entry.Value != null).ToDictionary(entry => entry.Key, entry => entry.Value);
        }

        /// <summary>
        /// Closes the current journal, which posts it, then posts the journals that earlier runs
        /// or failed posts left on disk and deletes each one posted.
        /// </summary>
        internal void Send()
        {
            var api = Api;
            if (api == null)
            {
                return;
            }
            var platform = Device.PlatformServices;
            try
            {
                api.TakeJournal().Close();

                var poster = platform.CreateWebPoster();
                foreach (var name in platform.GetDirectoryListing())
                {
                    if (!name.StartsWith(Journal.FilePrefix) || name == api.JournalName)
                    {
                        continue;
                    }
                    string json;
                    using (var reader = new StreamReader(platform.GetFileReadStreamBlocking(name)))
                    {
                        json = reader.ReadToEnd();
                    }
                    poster.WebPostString(Host + "/api/v1/journal?apikey=" + Uri.EscapeDataString(apiKey), json, WebPosterCompression.GZip);
                    platform.DeleteFile(name);
                }
            }
            catch (Exception exception)
            {
                platform.LogWarning("Sending failed: " + exception.Message);
            }
        }
    }
}
