// Stand-in for the Android platform services of Xamarin.Forms (Forms.Init): main-thread dispatch,
// timers, the animation ticker, device metrics, named sizes and the app's file store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhonePlatform
{
    sealed class PlatformServices : IPlatformServices
    {
        static readonly HttpClient s_http = new HttpClient();

        public bool IsInvokeRequired => !Phone.OnMainThread;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Phone.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => Phone.StartTimer(interval, callback);

        public Ticker CreateTicker() => new PhoneTicker();

        /// <summary>The loaded assemblies, with the app's and the stand-ins it references (XAML looks up xmlns definitions in them).</summary>
        public Assembly[] GetAssemblies()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();
            foreach (var name in assemblies.Where(a => a == Phone.AppAssembly || a == typeof(Phone).Assembly).SelectMany(a => a.GetReferencedAssemblies()).ToList())
            {
                try
                {
                    var assembly = Assembly.Load(name);
                    if (!assemblies.Contains(assembly))
                        assemblies.Add(assembly);
                }
                catch (IOException)
                {
                }
            }
            return assemblies.ToArray();
        }

        public string GetHash(string input) => Hash(SHA256.Create(), input);

        public string GetMD5Hash(string input) => Hash(MD5.Create(), input);

        static string Hash(HashAlgorithm algorithm, string input)
        {
            using (algorithm)
                return string.Concat(algorithm.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        /// <summary>Android's text sizes, in device-independent units.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await s_http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new FileStore();

        public void OpenUriAction(Uri uri) => Console.WriteLine("[browser] " + uri);

        public void QuitApplication() => Phone.Quit();

        /// <summary>The size a native control would ask for: text measured at about half an em a character.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var fontSize = view is IFontElement font ? font.FontSize : 14;
            var text = view is Label label ? label.FormattedText?.ToString() ?? label.Text : view is Button button ? button.Text : view is InputView input ? input.Text ?? input.Placeholder : null;
            double width = 40, height = 40;
            if (text != null || view is InputView)
            {
                width = Math.Max(1, (text?.Length ?? 0) * fontSize * 0.55);
                var lines = double.IsInfinity(widthConstraint) ? 1 : Math.Ceiling(width / Math.Max(1, widthConstraint));
                width = Math.Min(width, widthConstraint);
                height = Math.Max(1, lines) * fontSize * 1.3;
                if (view is Button || view is InputView)
                {
                    width = view is InputView && !double.IsInfinity(widthConstraint) ? widthConstraint : width + 32;
                    height = Math.Max(48, height);
                }
            }
            return new SizeRequest(new Size(Math.Min(width, widthConstraint), Math.Min(height, heightConstraint)));
        }
    }

    /// <summary>A phone screen: 1080 x 2340 pixels at 2.625 pixels per unit.</summary>
    sealed class PhoneDeviceInfo : DeviceInfo
    {
        public PhoneDeviceInfo() => CurrentOrientation = DeviceOrientation.Portrait;

        public override Size PixelScreenSize => new Size(1080, 2340);

        public override Size ScaledScreenSize => new Size(PixelScreenSize.Width / ScalingFactor, PixelScreenSize.Height / ScalingFactor);

        public override double ScalingFactor => 2.625;
    }

    /// <summary>Drives Xamarin.Forms animations from the main thread at about 60 frames a second.</summary>
    sealed class PhoneTicker : Ticker
    {
        Timer _timer;
        int _queued;

        protected override void EnableTimer()
        {
            _timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref _queued, 1) == 0)
                    Phone.Post(() => { _queued = 0; SendSignals(); });
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>The system resources Application merges under its own.</summary>
    sealed class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>The app's private file store (used by Xamarin.Forms' image cache).</summary>
    sealed class FileStore : IIsolatedStorageFile
    {
        static readonly string s_root = Path.Combine(Path.GetTempPath(), "PhonePlatform-store");

        static string Full(string path) => Path.Combine(s_root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}
