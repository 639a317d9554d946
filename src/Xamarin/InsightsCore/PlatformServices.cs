using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.InsightsCore.States;
using Xamarin.InsightsCore.Json;
using System.Globalization;
using System.Net.NetworkInformation;
using Windows.ApplicationModel;
using Windows.Graphics.Display;
using Windows.Networking.Connectivity;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Profile;
using Windows.UI.Xaml;
using Windows.Foundation;
using Windows.ApplicationModel.Store;
using Windows.Security.ExchangeActiveSyncProvisioning;
using System.Runtime.CompilerServices;

namespace Xamarin.InsightsCore
{
	internal class PlatformServices : IPlatformServices
	{
		public delegate void UnhandledExceptionMockHandler (Exception exception);

		public PlatformServices ()
		{
			try {
				Windows.UI.Xaml.Application.Current.UnhandledException += this.CurrentDomainOnUnhandledException;
				this.suspendManager = new SuspendManager ();
				this.suspendManager.BackgroundedChanged += (sender, args) => this.BackgroundStateChange.Invoke (this, args);
			} catch {
			}
		}

		public PlatformServices(IMockUnhandledExceptionEventEmitter eventEmitter)
		{
			if (eventEmitter != null) {
				eventEmitter.UnhandledException += MockOnUnhandledException;
			}
		}


		public static DeviceResolution Resolution
		{
			get {
				return new DeviceResolution {
					Height = -1,
					Width = -1
				};
			}
		}

		public DeviceResolution PhysicalSize
		{
			get {
				return new DeviceResolution {
					Height = -1,
					Width = -1
				};
			}
		}

		private readonly SuspendManager suspendManager;
		public event EventHandler <PortableUnhandledExceptionEventArgs> UnhandledException;
		public event EventHandler <PortableUnhandledExceptionEventArgs> InternalException;
		public event EventHandler <BackgroundedChangedEventArgs> BackgroundStateChange;
		public event EventHandler <EventArgs> Terminating;
		public event EventHandler <PortableCrashBlobEventArgs> NewCrashBlob;
		public event EventHandler <FuzzyNetworkChangeEventArgs> NetworkChanged;
		public event EventHandler <PortableTrackEventArgs> TrackEvent;

		public void Ready ()
		{
			this.NetworkChanged.Invoke (this, new FuzzyNetworkChangeEventArgs (FuzzyNetworkState.Unlimited));
		}

		public void InjectMockEventEmitter(IMockUnhandledExceptionEventEmitter eventEmitter)
		{
			if (eventEmitter != null) {
				eventEmitter.UnhandledException += MockOnUnhandledException;
			}
		}

		public IExceptionProcessor GetExceptionProcessor()
		{
			return new DefaultExceptionProcessor();
		}

		public System.Reflection.Assembly[] GetAssemblies()
		{
			return AppDomain.CurrentDomain.GetAssemblies();
		}

		public AppState GetAppStateBlocking()
		{
			return new AppState {
				MemoryUse = -1, 
				Orientation = "unknown",

				Backgrounded = this.IsBackgrounded(),
			};
		}

		public DeviceState GetDeviceStateBlocking()
		{
			return new DeviceState {
				// Can't get this info on this platform
				Charging = false,
				BatteryLevel = -1,
				TotalMemory = -1,

				NetworkState = GetNetworkState(),
				MobileOperator = "Unknown",
				DeviceOrientation = "unknown",
				FreeSpace = -1,
			};
		}

		private void MockOnUnhandledException(object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
		{
			this.UnhandledException.Invoke (sender, portableUnhandledExceptionEventArgs);
		}

		private void HandleException(object sender, Exception exception)
		{
			this.UnhandledException.Invoke (sender, new PortableUnhandledExceptionEventArgs {
				Exception = exception,
			});
		}

		private void CurrentDomainOnUnhandledException(object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs unhandledExceptionEventArgs)
		{
			this.HandleException(sender, unhandledExceptionEventArgs.Exception);
		}

		public bool IsBackgrounded()
		{
			return this.suspendManager != null && this.suspendManager.IsBackgrounded;
		}

		public string GetDeviceId()
		{
			HardwareToken tk = HardwareIdentification.GetPackageSpecificToken (null);
			IBuffer id = tk.Id;
			var di = DataReader.FromBuffer (id);
			byte[] buf = new byte[id.Length];
			di.ReadBytes (buf);
			return BitConverter.ToString (buf);
		}

		public async Task<AppState> GetAppState ()
		{
			return await Task.Run (() => this.GetAppStateBlocking ());
		}

		public async Task<DeviceState> GetDeviceState ()
		{
			return await Task.Run (() => this.GetDeviceStateBlocking ());
		}

		public bool IsCompressedStreamSupported()
		{
			return CompressionHandler.PerformCompressionCheck();
		}

		public Stream GetCompressedStream(Stream stream, CompressionMode compressionMode)
		{
			return CompressionHandler.GetCompressedStream(stream, compressionMode);
		}

		public IWebPoster CreateWebPoster()
		{
			return new WebPoster45();
		}

		public IStopwatch GetStopwatch()
		{
			return new PlatformStopWatch();
		}

		public string GenerateHash(string input)
		{
			var hashProvider = HashAlgorithmProvider.OpenAlgorithm("SHA256");
			var buffMsg = CryptographicBuffer.ConvertStringToBinary(input, BinaryStringEncoding.Utf8);
			var buffHash = hashProvider.HashData(buffMsg);
			return CryptographicBuffer.EncodeToHexString(buffHash);
		}

		public void EmitInternalException(Exception exception, bool disableInsights = false)
		{
			if (this.InternalException == null)
				return;
			try
			{
				this.InternalException(this, new PortableUnhandledExceptionEventArgs(exception, disableInsights));
			}
			catch (NullReferenceException)
			{
				// The crash controller was most likely never initialized, drop the exception
			}
		}

		public long GetMilliSecondsSinceEpoch ()
		{
			return (long)(DateTime.UtcNow - new DateTime (1970, 1, 1)).TotalMilliseconds;
		}

		public string SystemLogs ()
		{
			return "";
		}

		private static string GetNetworkState()
		{
			if (!NetworkInterface.GetIsNetworkAvailable()) return "none";

			return "connected";
		}

		private static string GetOrientation(DisplayOrientations orientation)
		{
			switch (orientation)
			{
			case DisplayOrientations.Landscape:
				return "landscape";

			case DisplayOrientations.LandscapeFlipped:
				return "landscapeFlipped";

			case DisplayOrientations.Portrait:
				return "portrait";

			case DisplayOrientations.PortraitFlipped:
				return "portraitFlipped";

			default:
				return "unknown";
			}
		}

		public Task<Stream> GetFileReadStream(string id)
		{
			return Task.Run(() => this.GetFileReadStreamBlocking(id));
		}

		public Task<Stream> GetFileWriteStream(string id)
		{
			return Task.Run(() => this.GetFileWriteStreamBlocking(id));
		}

		public Stream GetFileWriteStreamBlocking(string id)
		{
			StorageFolder localFolder = ApplicationData.Current.LocalFolder;
			Task<StorageFile> getTask = (localFolder.CreateFileAsync (id, CreationCollisionOption.ReplaceExisting)).AsTask ();
			getTask.Wait ();
			StorageFile file = getTask.Result;
			var openTask = file.OpenStreamForWriteAsync ();
			openTask.Wait ();
			return openTask.Result;
		}

		public Stream GetFileReadStreamBlocking(string id)
		{
			StorageFolder localFolder = ApplicationData.Current.LocalFolder;
			Task<StorageFile> getTask = (localFolder.CreateFileAsync (id, CreationCollisionOption.OpenIfExists)).AsTask ();
			getTask.Wait ();
			StorageFile file = getTask.Result;
			var openTask = file.OpenStreamForReadAsync ();
			openTask.Wait ();
			return openTask.Result;
		}

		private static async Task<ulong> GetFreeSpace (IStorageItem sf)
		{
			var folderProperties = await sf.GetBasicPropertiesAsync ();
			var folderInfo = await
				folderProperties.RetrievePropertiesAsync ((new[] { "System.FreeSpace" }).ToList ());
			return (ulong)folderInfo["System.FreeSpace"];
		}

		public DeviceInfoData GetDeviceInfoDataBlocking ()
		{
			var drives = new List<Drive>() {
				new Drive () 
				{
					Name = "System",
					Size = (long)GetFreeSpace(ApplicationData.Current.LocalFolder).Result
				}
			};
			var deviceInformation = new EasClientDeviceInformation ();
			return new DeviceInfoData {
				ApplicationID = CurrentApp.AppId.ToString(),
				PlatformID = "windows8",
				Model = deviceInformation.SystemSku,
				Manufacturer = deviceInformation.SystemManufacturer,
				MobileOperator = "Unknown",
				Drives = drives.ToArray (),
				TotalMemory = -1,
				OS = deviceInformation.OperatingSystem,
				Version = "81",
				Resolution = PlatformServices.Resolution,
				PhysicalSize = this.PhysicalSize,
				Jailbroken = false,
				CpuCount = Environment.ProcessorCount,
				Locale = CultureInfo.CurrentUICulture.Name
			};
		}

		public Task<DeviceInfoData> GetDeviceInfoData()
		{
			return Task.Run(() => this.GetDeviceInfoDataBlocking());
		}

		public string GetAppVersion()
		{
			var packageVersion = Package.Current.Id.Version;
			return $"{packageVersion.Major}.{packageVersion.Minor}.{packageVersion.Build}.{packageVersion.Revision}";
		}

		public string GetAppExtraVersion()
		{
			return "";
		}

		public string[] GetDirectoryListing()
		{
			StorageFolder localFolder = ApplicationData.Current.LocalFolder;
			Task<IReadOnlyList<StorageFile>> getTask = localFolder.GetFilesAsync ().AsTask ();
			getTask.Wait ();
			IReadOnlyList<StorageFile> files = getTask.Result;
			return files.Select(file => file.Name).ToArray();
		}

		public void DeleteFile(string filename)
		{
			try {
				StorageFolder localFolder = ApplicationData.Current.LocalFolder;
				Task<StorageFile> getTask = localFolder.GetFileAsync (filename).AsTask ();
				getTask.Wait ();
				StorageFile file = getTask.Result;
				file.DeleteAsync ().AsTask ().Wait ();
			} catch {
				// ignored
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LogDebug(string message)
		{
			System.Diagnostics.Debug.WriteLine(message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LogWarning(string message)
		{
			message = "Warning: " + message;
			System.Diagnostics.Debug.WriteLine(message);
		}
	}
}
