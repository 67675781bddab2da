// Stand-in for Xamarin.Essentials Browser, Launcher, Map, Share and PhoneDialer: those hand over to other
// apps on a phone, so here each request is recorded in DeviceRequests and printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>What the app asked other apps to do, in order, e.g. "[browser] https://...".</summary>
    public static class DeviceRequests
    {
        static readonly List<string> log = new List<string>();

        public static IReadOnlyList<string> Log { get { lock (log) return log.ToArray(); } }

        public static void Clear() { lock (log) log.Clear(); }

        internal static Task Add(string kind, string text)
        {
            var line = $"[{kind}] {text}";
            lock (log)
                log.Add(line);
            Console.WriteLine(line);
            return Task.CompletedTask;
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred,
        External
    }

    public enum BrowserTitleMode
    {
        Default,
        Show
    }

    public class BrowserLaunchOptions
    {
        public BrowserLaunchMode LaunchMode { get; set; }

        public BrowserTitleMode TitleMode { get; set; }

        public System.Drawing.Color? PreferredToolbarColor { get; set; }

        public System.Drawing.Color? PreferredControlColor { get; set; }
    }

    public static class Browser
    {
        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode) =>
            OpenAsync(uri, new BrowserLaunchOptions { LaunchMode = launchMode });

        /// <summary>
        /// Only the URI text is recorded here. The launch options are ignored, whereas
        /// Xamarin.Essentials opens a browser with them.
        /// </summary>
        public static Task OpenAsync(Uri uri, BrowserLaunchOptions options) =>
            DeviceRequests.Add("browser", (uri ?? throw new ArgumentNullException(nameof(uri))).OriginalString);
    }

    public static class Launcher
    {
        /// <summary>True for the schemes the stand-in apps take: web, phone and geo links.</summary>
        public static Task<bool> CanOpenAsync(string uri)
        {
            JsonFile.NotBlank(uri, nameof(uri));
            // Xamarin.Essentials asks the platform whether an installed app handles the URI. This
            // stub only checks the scheme, and an unparsable or relative URI gets false.
            var scheme = Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ? parsed.Scheme : "";
            return Task.FromResult(scheme == "http" || scheme == "https" || scheme == "tel" || scheme == "geo");
        }

        public static Task OpenAsync(string uri)
        {
            JsonFile.NotBlank(uri, nameof(uri));
            return DeviceRequests.Add("launcher", uri);
        }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public class Placemark
    {
        public Location Location { get; set; }

        public string FeatureName { get; set; }
    }

    public enum NavigationMode
    {
        None
    }

    public class MapLaunchOptions
    {
        public string Name { get; set; }

        public NavigationMode NavigationMode { get; set; }
    }

    public static class Map
    {
        public static Task OpenAsync(Location location, MapLaunchOptions options)
        {
            if (location == null)
                throw new ArgumentNullException(nameof(location));
            // NavigationMode is ignored and only the coordinates and name are recorded.
            // Xamarin.Essentials opens the platform's maps app instead.
            var text = location.Latitude.ToString(CultureInfo.InvariantCulture) + "," + location.Longitude.ToString(CultureInfo.InvariantCulture);
            return DeviceRequests.Add("map", string.IsNullOrEmpty(options?.Name) ? text : text + " " + options.Name);
        }
    }

    public class ShareTextRequest
    {
        public string Title { get; set; }

        public string Uri { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            if (string.IsNullOrEmpty(request?.Uri))
                throw new ArgumentException("Nothing to share.", nameof(request));
            return DeviceRequests.Add("share", string.IsNullOrEmpty(request.Title) ? request.Uri : request.Title + " " + request.Uri);
        }
    }

    public static class PhoneDialer
    {
        public static void Open(string number)
        {
            JsonFile.NotBlank(number, nameof(number));
            DeviceRequests.Add("dialer", number);
        }
    }
}
