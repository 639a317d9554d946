// Stand-in for Windows.Storage (ApplicationData, StorageFolder, StorageFile, IStorageItem,
// BasicProperties) and for the System.IO stream extensions on StorageFile: a StorageFolder is a
// real directory, and a StorageFile a real file in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        FailIfExists,
        OpenIfExists
    }

    public interface IStorageItem
    {
        IAsyncOperation<BasicProperties> GetBasicPropertiesAsync();
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        /// <summary>
        /// Settable so that a host or a test can point local storage at a folder of its own.
        /// </summary>
        public StorageFolder LocalFolder { get; set; } = new StorageFolder(Path.Combine(DefaultRoot(), AppDomain.CurrentDomain.FriendlyName, "LocalState"));

        private static string DefaultRoot()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return localAppData != "" ? localAppData : Path.GetTempPath();
        }
    }

    public sealed class StorageFolder : IStorageItem
    {
        public StorageFolder(string path)
        {
            Path = path;
            Directory.CreateDirectory(path);
        }

        public string Path { get; }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(token => Task.Run(() =>
            {
                var file = new StorageFile(global::System.IO.Path.Combine(Path, desiredName));
                // Only ReplaceExisting is told apart: GenerateUniqueName and FailIfExists both
                // open or create the named file here, unlike Windows, which picks a new name or
                // fails when the file exists.
                var mode = options == CreationCollisionOption.ReplaceExisting ? FileMode.Create : FileMode.OpenOrCreate;
                new FileStream(file.Path, mode, FileAccess.Write, FileShare.ReadWrite).Dispose();
                return file;
            }));
        }

        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            return AsyncInfo.Run(token => Task.Run(() =>
            {
                var path = global::System.IO.Path.Combine(Path, name);
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("No such file in " + Path, name);
                }
                return new StorageFile(path);
            }));
        }

        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            return AsyncInfo.Run(token => Task.Run(() =>
                (IReadOnlyList<StorageFile>)Directory.GetFiles(Path).Select(path => new StorageFile(path)).ToList()));
        }

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync()
        {
            return AsyncInfo.Run(token => Task.FromResult(new BasicProperties(Path)));
        }
    }

    /// <summary>
    /// Unlike the Windows class, this StorageFile does not implement IStorageItem and has no
    /// GetBasicPropertiesAsync.
    /// </summary>
    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string Name
        {
            get { return global::System.IO.Path.GetFileName(Path); }
        }

        public string FileType
        {
            get { return global::System.IO.Path.GetExtension(Path); }
        }

        public IAsyncAction DeleteAsync()
        {
            return AsyncInfo.Run(token => Task.Run(() => File.Delete(Path)));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        private readonly string path;

        internal BasicProperties(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Knows "System.FreeSpace", the free bytes of the item's drive as a ulong; other names
        /// are left out of the result.
        /// </summary>
        public IAsyncOperation<IDictionary<string, object>> RetrievePropertiesAsync(IEnumerable<string> propertiesToRetrieve)
        {
            return AsyncInfo.Run(token => Task.Run(() =>
            {
                IDictionary<string, object> properties = new Dictionary<string, object>();
                if (propertiesToRetrieve.Contains("System.FreeSpace"))
                {
                    properties["System.FreeSpace"] = (ulong)new DriveInfo(path).AvailableFreeSpace;
                }
                return properties;
            }));
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForReadAsync(this StorageFile file)
        {
            return Task.Run(() => (Stream)new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        public static Task<Stream> OpenStreamForWriteAsync(this StorageFile file)
        {
            return Task.Run(() => (Stream)new FileStream(file.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite));
        }
    }
}
