// Stand-in for Xamarin.Forms.Platform.Android: Xamarin.Forms.Forms.Init and the platform services it
// installs (main-thread dispatcher and timers on the one UI thread, RuntimePlatform "Android", the
// device's idiom and screen, named font sizes, Application.Properties kept in a file of the app's data
// folder, the system resources, registration of [assembly: Dependency] and [assembly: ExportRenderer]),
// and the Xamarin.Essentials platform values (MainThread, DeviceInfo, FileSystem).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>The activity that last called Init.</summary>
        [Obsolete("Context is obsolete as of version 2.5. Please use a local context instead.")]
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
#pragma warning disable CS0618
            Context = activity;
#pragma warning restore CS0618
            // Every assembly the activity's code reaches is loaded, so the registration below sees
            // the attributes of the app and of its head.
            LoadReferences(activity.GetType().Assembly, new HashSet<string>());

            Device.PlatformServices = new AndroidPlatformServices();
            Device.SetIdiom(Emulator.IsTablet ? TargetIdiom.Tablet : TargetIdiom.Phone);
            Device.Info = new AndroidDeviceInfo();
            // Flow direction is always left to right in this stub, whereas Xamarin.Forms on
            // Android takes it from the layout direction of the activity's configuration, so
            // right-to-left locales are not reflected here.
            Device.SetFlowDirection(FlowDirection.LeftToRight);

            Essentials.MainThread.Dispatcher = action => Emulator.Looper.Post(action);
            Essentials.MainThread.IsMainThreadCheck = () => Emulator.Looper.IsCurrentThread;
            Essentials.DeviceInfo.Platform = Essentials.DevicePlatform.Android;
            Essentials.DeviceInfo.Name = Emulator.DeviceName;
            Essentials.DeviceInfo.Version = AndroidVersion(Emulator.SdkInt);
            Essentials.FileSystem.AppDataDirectory = Emulator.DataDirectory;

            if (IsInitialized)
                return;
            DependencyService.Register<ISystemResourcesProvider, ResourcesProvider>();
            DependencyService.Register<IDeserializer, Deserializer>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            IsInitialized = true;
        }

        static void LoadReferences(Assembly assembly, HashSet<string> seen)
        {
            if (!seen.Add(assembly.FullName))
                return;
            foreach (var name in assembly.GetReferencedAssemblies())
            {
                if (name.Name.StartsWith("System") || name.Name.StartsWith("Microsoft") || name.Name == "netstandard")
                    continue;
                try { LoadReferences(Assembly.Load(name), seen); }
                catch (Exception) { }
            }
        }

        static Version AndroidVersion(int sdk) => sdk switch
        {
            >= 34 => new Version(14, 0), 33 => new Version(13, 0), 32 => new Version(12, 1), 31 => new Version(12, 0),
            30 => new Version(11, 0), 29 => new Version(10, 0), 28 => new Version(9, 0), 27 => new Version(8, 1),
            26 => new Version(8, 0), 25 => new Version(7, 1), 24 => new Version(7, 0), 23 => new Version(6, 0),
            _ => new Version(5, 0),
        };
    }

    /// <summary>Registers a renderer for an element type, as in Xamarin.Forms.Platform.Android.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
        public ExportRendererAttribute(Type handler, Type target, Type[] supportedVisuals) : base(handler, target, supportedVisuals) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    sealed class AndroidPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Emulator.Looper.IsCurrentThread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// This stub always reports Light, whereas Xamarin.Forms on Android derives the theme from
        /// the night-mode bits of the current configuration's UI mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Emulator.Looper.Post(action);

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        /// <summary>Android's font sizes (sp) for the named sizes.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Default:
                    return typeof(Entry).IsAssignableFrom(targetElementType) || typeof(Editor).IsAssignableFrom(targetElementType)
                        || typeof(SearchBar).IsAssignableFrom(targetElementType) ? 18 : 14;
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: throw new ArgumentOutOfRangeException(nameof(size));
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(uri, cancellationToken).ConfigureAwait(false);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync().ConfigureAwait(false) : null;
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();

        /// <summary>
        /// This stub only prints the URI, whereas Xamarin.Forms on Android starts an activity with
        /// a view intent for it, so nothing is opened here.
        /// </summary>
        public void OpenUriAction(Uri uri) => Emulator.Print("ActivityManager: VIEW " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Tick()
            {
                if (callback())
                    Emulator.Looper.PostDelayed(Tick, interval);
            }
            Emulator.Looper.PostDelayed(Tick, interval);
        }

        public void QuitApplication() => Emulator.Print("Xamarin.Forms: Platform doesn't implement QuitApp");

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            Platform.GetNativeSize(view, widthConstraint, heightConstraint);
    }

    /// <summary>Drives Xamarin.Forms animations from the UI thread, about 60 times a second.</summary>
    sealed class LooperTicker : Ticker
    {
        bool _enabled;

        protected override void EnableTimer()
        {
            _enabled = true;
            Schedule();
        }

        protected override void DisableTimer() => _enabled = false;

        void Schedule() => Emulator.Looper.PostDelayed(() =>
        {
            if (!_enabled)
                return;
            SendSignals(-1);
            Schedule();
        }, TimeSpan.FromMilliseconds(16));
    }

    sealed class AndroidDeviceInfo : Xamarin.Forms.Internals.DeviceInfo
    {
        public AndroidDeviceInfo()
        {
            UpdateOrientation();
            Emulator.ScreenChanged += () =>
            {
                UpdateOrientation();
                OnPropertyChanged(nameof(ScaledScreenSize));
                OnPropertyChanged(nameof(PixelScreenSize));
            };
        }

        void UpdateOrientation() =>
            CurrentOrientation = Emulator.Screen.Width > Emulator.Screen.Height ? DeviceOrientation.Landscape : DeviceOrientation.Portrait;

        public override Size ScaledScreenSize => new Size(Emulator.Screen.Width, Emulator.Screen.Height);
        public override Size PixelScreenSize => new Size(Emulator.Screen.Width * Emulator.Density, Emulator.Screen.Height * Emulator.Density);
        public override double ScalingFactor => Emulator.Density;
    }

    /// <summary>The app's private files (Android: the isolated storage in the app's data folder).</summary>
    sealed class AppStorage : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(Emulator.DataDirectory, path);

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    /// <summary>Keeps Application.Properties in PropertyStore.forms of the app's data folder.</summary>
    sealed class Deserializer : IDeserializer
    {
        const string PropertyStoreFile = "PropertyStore.forms";
        static readonly object FileLock = new object();

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            var path = Path.Combine(Emulator.DataDirectory, PropertyStoreFile);
            lock (FileLock)
            {
                if (!File.Exists(path))
                    return Task.FromResult<IDictionary<string, object>>(null);
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        var dcs = new DataContractSerializer(typeof(Dictionary<string, object>));
                        return Task.FromResult((IDictionary<string, object>)dcs.ReadObject(stream));
                    }
                }
                catch (Exception e)
                {
                    Emulator.Print("Xamarin.Forms: could not deserialize properties: " + e.Message);
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
            }
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var path = Path.Combine(Emulator.DataDirectory, PropertyStoreFile);
            lock (FileLock)
            {
                using (var stream = File.Create(path))
                {
                    var dcs = new DataContractSerializer(typeof(Dictionary<string, object>));
                    dcs.WriteObject(stream, new Dictionary<string, object>(properties));
                }
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>The system styles (Device.Styles) as Android's text appearances give them.</summary>
    sealed class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            // Font sizes are fixed numbers in this stub, whereas Xamarin.Forms on Android builds
            // each style from a text appearance of the current theme.
            void Add(string key, double size) => resources[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
            Add(Device.Styles.TitleStyleKey, 22);
            Add(Device.Styles.SubtitleStyleKey, 16);
            Add(Device.Styles.BodyStyleKey, 14);
            Add(Device.Styles.CaptionStyleKey, 12);
            Add(Device.Styles.ListItemTextStyleKey, 16);
            Add(Device.Styles.ListItemDetailTextStyleKey, 14);
            return resources;
        }
    }
}
