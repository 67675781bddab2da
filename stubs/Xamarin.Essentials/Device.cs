// Stand-in for Xamarin.Essentials DeviceInfo, DeviceDisplay, Connectivity and VersionTracking: values of
// this machine, the network state from EVLEVIA_OFFLINE and a build history kept in Preferences.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Xamarin.Essentials
{
    public readonly struct DevicePlatform
    {
        readonly string name;

        DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => name ?? "";
    }

    public readonly struct DeviceIdiom
    {
        readonly string name;

        DeviceIdiom(string name) => this.name = name;

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");

        public override string ToString() => name ?? "";
    }

    /// <summary>An Android-like phone named after this machine.</summary>
    public static class DeviceInfo
    {
        /// <summary>
        /// A fixed name on every machine, where Xamarin.Essentials reports the device maker.
        /// </summary>
        public static string Manufacturer => "Generic";

        public static string Model => RuntimeInformation.OSDescription;

        public static string Name => Environment.MachineName;

        public static string VersionString => Environment.OSVersion.Version.ToString();

        /// <summary>
        /// Always Android and a phone, whatever the host runs on; Xamarin.Essentials reports the
        /// real platform and idiom.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Android;

        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// Only stored here; setting it keeps no screen awake, unlike Xamarin.Essentials.
        /// </summary>
        public static bool KeepScreenOn { get; set; }
    }

    public enum NetworkAccess
    {
        None,
        Internet
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) => NetworkAccess = access;

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        /// <summary>Internet, or None while EVLEVIA_OFFLINE is 1.</summary>
        public static NetworkAccess NetworkAccess =>
            Environment.GetEnvironmentVariable("EVLEVIA_OFFLINE") == "1" ? NetworkAccess.None : NetworkAccess.Internet;

#pragma warning disable CS0067 // The machine's network does not change under the app.
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
#pragma warning restore CS0067
    }

    /// <summary>The running app's version, and whether this process is the first to run its build.</summary>
    public static class VersionTracking
    {
        const string BuildsKey = "VersionTracking.Builds";
        static readonly object gate = new object();
        static bool tracked, firstForBuild;
        static string version, build;

        /// <summary>Reads the app assembly's version and records it in the build history, once per process.</summary>
        public static void Track()
        {
            lock (gate)
            {
                if (tracked)
                    return;
                var assembly = Xamarin.Forms.Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly();
                var v = assembly?.GetName().Version ?? new Version(1, 0, 0, 0);
                version = $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
                build = Math.Max(0, v.Revision).ToString();
                var builds = Preferences.Get(BuildsKey, new List<string>());
                firstForBuild = !builds.Contains(v.ToString());
                if (firstForBuild)
                {
                    builds.Add(v.ToString());
                    Preferences.Set(BuildsKey, builds);
                }
                tracked = true;
            }
        }

        public static string CurrentVersion { get { Track(); return version; } }

        public static string CurrentBuild { get { Track(); return build; } }

        public static bool IsFirstLaunchForCurrentBuild { get { Track(); return firstForBuild; } }
    }
}
