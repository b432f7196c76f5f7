// Stand-in for what MAUI's iOS layer gives Essentials: preferences kept in a file, app package
// files read from beside the built app, and facts about this stand-in device and its app.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace StandIn;

internal static class Essentials
{
    public static void Install(string dataDirectory, Assembly app, Size screen)
    {
        Directory.CreateDirectory(dataDirectory);
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataDirectory, "preferences.json")));
        Set(typeof(FileSystem), "SetCurrent", new PackageFileSystem(dataDirectory));
        Set(typeof(DeviceInfo), "SetCurrent", new StandInDeviceInfo());
        Set(typeof(DeviceDisplay), "SetCurrent", new StandInDisplay(screen));
        Set(typeof(AppInfo), "SetCurrent", new StandInAppInfo(app.GetName()));
    }

    // Each Essentials class keeps its implementation behind an internal static setter.
    private static void Set(Type essential, string setter, object implementation) =>
        essential.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    private sealed class FilePreferences(string path) : IPreferences
    {
        private readonly Dictionary<string, string> _values =
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))! : new();

        private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(Key(key, sharedName));

        public void Remove(string key, string? sharedName = null)
        {
            _values.Remove(Key(key, sharedName));
            Save();
        }

        public void Clear(string? sharedName = null)
        {
            foreach (var key in _values.Keys.Where(k => sharedName is null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
                _values.Remove(key);
            Save();
        }

        /// <summary>
        /// Any T is stored here as its invariant-culture text, unlike MAUI, which throws
        /// NotSupportedException for types other than its supported primitives, strings and dates.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null)
        {
            _values[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
            Save();
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            _values.TryGetValue(Key(key, sharedName), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;

        private void Save() => File.WriteAllText(path, JsonSerializer.Serialize(_values));
    }

    private sealed class PackageFileSystem(string dataDirectory) : IFileSystem
    {
        public string CacheDirectory => Path.Combine(dataDirectory, "cache");
        public string AppDataDirectory => dataDirectory;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    private sealed class StandInDeviceInfo : IDeviceInfo
    {
        public string Model => "Console phone stand-in";
        public string Manufacturer => "Stand-in";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.Version.ToString();
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.Create("iOS stand-in on " + Environment.OSVersion.Platform);
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    private sealed class StandInDisplay(Size screen) : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo => new(screen.Width, screen.Height, 1, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
        /// <summary>
        /// Handlers are dropped and the event never fires, so the display info stays fixed. MAUI
        /// raises this event when the display changes, for example on rotation.
        /// </summary>
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }

    private sealed class StandInAppInfo(AssemblyName app) : IAppInfo
    {
        public string PackageName => app.Name!;
        public string Name => app.Name!;
        public string VersionString => Version.ToString();
        public Version Version => app.Version!;
        public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);
        public AppTheme RequestedTheme => AppTheme.Dark;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        /// <summary>
        /// Does nothing here, unlike MAUI, which opens the app's page in the system settings.
        /// </summary>
        public void ShowSettingsUI() { }
    }
}
