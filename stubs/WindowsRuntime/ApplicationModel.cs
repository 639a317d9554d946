// Stand-in for Windows.ApplicationModel (Package), Windows.ApplicationModel.Store (CurrentApp),
// Windows.Security.ExchangeActiveSyncProvisioning (EasClientDeviceInformation) and
// Windows.Graphics.Display (DisplayOrientations): the package is the running application, its
// version the entry assembly's, and the device facts come from the real runtime and OS.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public PackageVersion Version
        {
            get
            {
                var version = (Assembly.GetEntryAssembly() ?? typeof(PackageId).Assembly).GetName().Version ?? new Version();
                return new PackageVersion
                {
                    Major = (ushort)Math.Max(version.Major, 0),
                    Minor = (ushort)Math.Max(version.Minor, 0),
                    Build = (ushort)Math.Max(version.Build, 0),
                    Revision = (ushort)Math.Max(version.Revision, 0)
                };
            }
        }
    }

    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();

        public StorageFolder InstalledLocation
        {
            get { return new StorageFolder(AppContext.BaseDirectory); }
        }
    }
}

namespace Windows.ApplicationModel.Store
{
    public static class CurrentApp
    {
        /// <summary>
        /// Outside a store the application has no store id; the id here is made from the entry
        /// assembly's name, so it is the same at every start of the same application.
        /// </summary>
        public static Guid AppId
        {
            get
            {
                var name = (Assembly.GetEntryAssembly() ?? typeof(CurrentApp).Assembly).GetName().Name;
                return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
            }
        }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        public string SystemSku { get; } = ReadDmi("product_name") ?? RuntimeInformation.OSArchitecture.ToString();

        public string SystemManufacturer { get; } = ReadDmi("sys_vendor") ?? "Unknown";

        public string OperatingSystem { get; } = RuntimeInformation.OSDescription;

        private static string ReadDmi(string name)
        {
            try
            {
                return File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Windows.Graphics.Display
{
    [Flags]
    public enum DisplayOrientations
    {
        None = 0,
        Landscape = 1,
        Portrait = 2,
        LandscapeFlipped = 4,
        PortraitFlipped = 8
    }
}
