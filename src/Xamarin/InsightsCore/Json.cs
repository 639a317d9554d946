using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.InsightsCore.States;
using Xamarin.InsightsCore.Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore.Json
{
    /// <summary>
    /// Base of every record that WebApi sends; TinyJson serializes its public members.
    /// </summary>
    internal abstract class Envelope
    {
        protected Envelope()
        {
            Time = Utilities.GetMillisecondsSinceEpoch();
        }

        /// <summary>
        /// The record's API version; it goes into the request path, not into the record.
        /// </summary>
        [JsonIgnore]
        public int ApiRevision
        {
            get { return 1; }
        }

        /// <summary>
        /// Milliseconds since the epoch when the record was made.
        /// </summary>
        public long Time { get; }
    }

    /// <summary>
    /// A log line gathered with a crash; the platforms here gather none.
    /// </summary>
    internal class Log
    {
    }

    /// <summary>
    /// A crash record: the exception's type, message and stack trace, with what the platform's
    /// exception processor adds and the app and device state at the time.
    /// </summary>
    internal class RawException : Envelope
    {
        public string LinkedIdentity { get; private set; }
        public string Type { get; private set; }
        public string Message { get; private set; }
        public string StackTrace { get; private set; }
        public IDictionary ExtraData { get; private set; }
        public IEnumerable<Log> Logs { get; private set; }
        public AppState AppState { get; private set; }
        public DeviceState DeviceState { get; private set; }
        public Insights.Severity Severity { get; private set; }
        public string Source { get; set; }

        public static RawException GetRawException(string linkedIdentity, Exception exception, Insights.Severity severity)
        {
            var processor = Device.PlatformServices.GetExceptionProcessor();
            return new RawException
            {
                LinkedIdentity = linkedIdentity,
                Type = exception.GetType().FullName,
                Message = exception.Message,
                StackTrace = processor.GetStackTrace(exception),
                ExtraData = processor.GatherExtraDataForException(exception),
                Logs = processor.GatherLogs(),
                AppState = Device.PlatformServices.GetAppStateBlocking(),
                DeviceState = Device.PlatformServices.GetDeviceStateBlocking(),
                Severity = severity
            };
        }
    }

    /// <summary>
    /// A platform crash dump; its bytes are sent as base64.
    /// </summary>
    internal class CrashBlob : Envelope
    {
        public CrashBlob(string linkedIdentity, byte[] blob, string type)
        {
            LinkedIdentity = linkedIdentity;
            Data = Convert.ToBase64String(blob);
            Type = type;
        }

        public string LinkedIdentity { get; }
        public string Data { get; }
        public string Type { get; }
    }

    internal class Identity : Envelope
    {
        public Identity(string uid, IDictionary<string, string> data)
        {
            Uid = uid;
            Data = data;
        }

        public string Uid { get; }
        public IDictionary<string, string> Data { get; }
    }

    internal class Track : Envelope
    {
        public Track(string linkedIdentity, string identifier, IDictionary<string, string> table)
        {
            LinkedIdentity = linkedIdentity;
            Identifier = identifier;
            Data = table;
        }

        public string LinkedIdentity { get; }
        public string Identifier { get; }
        public IDictionary<string, string> Data { get; }
    }

    internal class DeviceInfo : Envelope
    {
        public DeviceInfo(string deviceId, string appVersion, DeviceInfoData info)
        {
            DeviceId = deviceId;
            AppVersion = appVersion;
            Info = info;
        }

        public string DeviceId { get; }
        public string AppVersion { get; }
        public DeviceInfoData Info { get; }
    }
}
