/*
 * Declares the contract between the portable core and a platform layer. IPlatformServices raises
 * the events that CrashController subscribes to in its constructor, and supplies the facts,
 * storage, logging and web posters that the rest of the library uses through
 * Device.PlatformServices. Insights.Initialize sets Device.PlatformServices first, builds the
 * CrashController, which subscribes to these events, and only then calls Ready. Journal.Close
 * posts each record through IWebPoster, and CrashController.Send posts saved journals the same
 * way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    /// <summary>
    /// What the platform layer offers the rest of the library through Device.PlatformServices.
    /// </summary>
    internal interface IPlatformServices
    {
        /// <summary>
        /// CrashController submits and saves each one with Critical severity.
        /// </summary>
        event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
        /// <summary>
        /// CrashController logs each one as a warning, and one with DisableInsights set turns Api
        /// null for good, since the flag is only ever OR-ed in.
        /// </summary>
        event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;
        /// <summary>
        /// Only a change with Backgrounded true saves the journal; a move back to the foreground
        /// does nothing.
        /// </summary>
        event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;
        event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;
        /// <summary>
        /// Any state other than None starts CrashController.Send on the thread pool.
        /// </summary>
        event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;
        event EventHandler<PortableTrackEventArgs> TrackEvent;

        /// <summary>
        /// Called last in Initialize, after the handlers above are attached, so a network report
        /// raised here is not missed.
        /// </summary>
        void Ready();
        IExceptionProcessor GetExceptionProcessor();
        AppState GetAppStateBlocking();
        DeviceState GetDeviceStateBlocking();
        DeviceInfoData GetDeviceInfoDataBlocking();
        string GetDeviceId();
        string GetAppVersion();
        bool IsCompressedStreamSupported();
        Stream GetCompressedStream(Stream stream, CompressionMode compressionMode);
        IWebPoster CreateWebPoster();
        IStopwatch GetStopwatch();
        long GetMilliSecondsSinceEpoch();
        Stream GetFileWriteStreamBlocking(string id);
        Stream GetFileReadStreamBlocking(string id);
        /// <summary>
        /// Send keeps only names starting with Journal.FilePrefix and skips the running journal's
        /// own name.
        /// </summary>
        string[] GetDirectoryListing();
        void DeleteFile(string filename);
        void LogDebug(string message);
        void LogWarning(string message);
    }

    internal interface IWebPoster
    {
        /// <summary>
        /// The request path comes from blob.GetApiPath; a throw here makes Journal.Close write the
        /// whole journal to disk.
        /// </summary>
        void WebPostBlob(string host, string apiKey, ApiBlob blob);
        /// <summary>
        /// Send passes the full URL with its apikey query and asks for GZip.
        /// </summary>
        void WebPostString(string endpoint, string json, WebPosterCompression compressionType);
        IDictionary<string, string> TestPing(string host);
    }

    internal interface IStopwatch
    {
        void Start();
        void Stop();
        void Restart();
        long ElapsedMilliseconds { get; }
    }

    /// <summary>
    /// A timed action from Insights.TrackTime; Stop or Dispose ends it and sends its track.
    /// </summary>
    public interface ITrackHandle : IDisposable
    {
        void Start();
        void Stop();
        IDictionary<string, string> Data { get; }
    }

    internal interface IExceptionProcessor
    {
        string GetStackTrace(Exception exception);
        IDictionary GatherExtraDataForException(Exception exception);
        IEnumerable<global::Xamarin.InsightsCore.Json.Log> GatherLogs();
    }

    /// <summary>
    /// A source of unhandled exceptions that a caller, such as a test, hands to PlatformServices.
    /// </summary>
    internal interface IMockUnhandledExceptionEventEmitter
    {
        event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
    }

    internal class BackgroundedChangedEventArgs : EventArgs
    {
        public BackgroundedChangedEventArgs(bool backgrounded)
        {
            Backgrounded = backgrounded;
        }

        public bool Backgrounded { get; }
    }

    /// <summary>
    /// TrackTime's handler sends args.Uid and args.Table as a track.
    /// </summary>
    internal delegate void TrackHandleReadyEvent(object sender, TrackHandleReadyEventArgs args);

    internal class WebPostFailed : Exception
    {
        public WebPostFailed(string message) : base(message)
        {
        }
    }
}
