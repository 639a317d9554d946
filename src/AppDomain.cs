using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

#if (SILVERLIGHT && !WINDOWS_PHONE)
using System.Windows.Resources;
using System.Windows;
using System.Windows.Threading;
using DependencyPropertyAttribute = System.ComponentModel.DescriptionAttribute;
#elif NETFX_CORE
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Storage;
#else
using System.Windows;
using System.Windows.Markup;
#endif

#if (SILVERLIGHT && !WINDOWS_PHONE)
internal sealed class AppDomain {
	public static AppDomain CurrentDomain { get; private set; }

	static AppDomain() {
		CurrentDomain = new AppDomain();
	}

	public Assembly[] GetAssemblies() {
		var resourceStream = Application.GetResourceStream(new StreamResourceInfo(null, "system/pages.g.resources"));
		return new List<Assembly>().ToArray();
	}
}
#elif (NETFX_CORE)
internal sealed class AppDomain {
	public static AppDomain CurrentDomain { get; private set; }

	static AppDomain() {
		CurrentDomain = new AppDomain();
	}

	public Assembly[] GetAssemblies() {
		return GetAssemblyListAsync().Result.ToArray();
	}

	private async Task<IEnumerable<Assembly>> GetAssemblyListAsync() {
		var folder = Windows.ApplicationModel.Package.Current.InstalledLocation;
		var assemblies = new List<Assembly>();
		var files = await folder.GetFilesAsync();

		foreach (StorageFile file in files) {
			if (file.FileType == ".dll" || file.FileType == ".exe") {
				var name = new AssemblyName { Name = file.Name.Substring(0, file.Name.Length - file.FileType.Length) };
				var assembly = Assembly.Load(name);
				assemblies.Add(assembly);
			}
		}
		return assemblies;
	}
}
#endif
