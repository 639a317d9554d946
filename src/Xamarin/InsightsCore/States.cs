using System;
using System.Collections.Generic;

namespace Xamarin.InsightsCore.States
{
    /// <summary>
    /// The application's state when a crash record is made.
    /// </summary>
    internal class AppState
    {
        public long MemoryUse { get; set; }
        public string Orientation { get; set; }
        public bool Backgrounded { get; set; }
    }

    /// <summary>
    /// The device's changing state when a crash record is made; -1 stands for what the platform
    /// cannot tell.
    /// </summary>
    internal class DeviceState
    {
        public bool Charging { get; set; }
        public int BatteryLevel { get; set; }
        public long TotalMemory { get; set; }
        public string NetworkState { get; set; }
        public string MobileOperator { get; set; }
        public string DeviceOrientation { get; set; }
        public long FreeSpace { get; set; }
    }

    /// <summary>
    /// The device's fixed facts, sent once a start in the device record.
    /// </summary>
    internal class DeviceInfoData
    {
        public string ApplicationID { get; set; }
        public string PlatformID { get; set; }
        public string Model { get; set; }
        public string Manufacturer { get; set; }
        public string MobileOperator { get; set; }
        public Drive[] Drives { get; set; }
        public long TotalMemory { get; set; }
        public string OS { get; set; }
        public string Version { get; set; }
        public DeviceResolution Resolution { get; set; }
        public DeviceResolution PhysicalSize { get; set; }
        public bool Jailbroken { get; set; }
        public int CpuCount { get; set; }
        public string Locale { get; set; }
    }

    internal class DeviceResolution
    {
        public int Height { get; set; }
        public int Width { get; set; }
    }

    internal class Drive
    {
        public string Name { get; set; }
        public long Size { get; set; }
    }

    internal enum CompressionMode
    {
        Compress,
        Decompress
    }

    internal enum WebPosterCompression
    {
        None,
        GZip
    }

    /// <summary>
    /// How usable the network is; anything but None lets journals be sent.
    /// </summary>
    internal enum FuzzyNetworkState
    {
        None,
        Unlimited
    }

    /// <summary>
    /// An exception for the crash controller; DisableInsights asks it to stop reporting.
    /// </summary>
    internal class PortableUnhandledExceptionEventArgs : EventArgs
    {
        public PortableUnhandledExceptionEventArgs()
        {
        }

        public PortableUnhandledExceptionEventArgs(Exception exception, bool disableInsights)
        {
            Exception = exception;
            DisableInsights = disableInsights;
        }

        public Exception Exception { get; set; }
        public bool DisableInsights { get; }
    }

    internal class PortableCrashBlobEventArgs : EventArgs
    {
        public PortableCrashBlobEventArgs(byte[] blob, string type)
        {
            Blob = blob;
            Type = type;
        }

        public byte[] Blob { get; }
        public string Type { get; }
    }

    internal class PortableTrackEventArgs : EventArgs
    {
        public PortableTrackEventArgs(string identifier, IDictionary<string, string> data)
        {
            Identifier = identifier;
            Data = data;
        }

        public string Identifier { get; }
        public IDictionary<string, string> Data { get; }
    }

    internal class FuzzyNetworkChangeEventArgs : EventArgs
    {
        public FuzzyNetworkChangeEventArgs(FuzzyNetworkState state)
        {
            State = state;
        }

        public FuzzyNetworkState State { get; }
    }
}
