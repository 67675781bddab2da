// Stand-in for the Xamarin.Forms.GoogleMaps package: pins and their icons.
using System;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms.GoogleMaps
{
    /// <summary>A marker on the map; a bound view sees its changes.</summary>
    public class Pin : BindableObject
    {
        PinType type;
        string label, address;
        Position position;
        BitmapDescriptor icon;
        bool isDraggable;
        float rotation, transparency;
        int zIndex;
        Point anchor = new Point(0.5, 1);

        public PinType Type { get => type; set => Set(ref type, value); }
        public string Label { get => label; set => Set(ref label, value); }
        public string Address { get => address; set => Set(ref address, value); }
        public Position Position { get => position; set => Set(ref position, value); }
        public BitmapDescriptor Icon { get => icon; set => Set(ref icon, value); }
        public bool IsDraggable { get => isDraggable; set => Set(ref isDraggable, value); }
        public float Rotation { get => rotation; set => Set(ref rotation, value); }
        /// <summary>0 is opaque, 1 is invisible.</summary>
        public float Transparency { get => transparency; set => Set(ref transparency, value); }
        public int ZIndex { get => zIndex; set => Set(ref zIndex, value); }
        /// <summary>The icon point placed on the position, in fractions of the icon size.</summary>
        public Point Anchor { get => anchor; set => Set(ref anchor, value); }

        void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            OnPropertyChanged(name);
        }
    }

    public enum PinType { Place }

    /// <summary>A latitude and longitude in degrees.</summary>
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public override string ToString() => FormattableString.Invariant($"{Latitude},{Longitude}");
    }

    /// <summary>A pin icon: the name of an image bundled with the app.</summary>
    public sealed class BitmapDescriptor
    {
        internal BitmapDescriptor(string bundleName) => BundleName = bundleName;

        public string BundleName { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromBundle(string bundleName) =>
            new BitmapDescriptor(string.IsNullOrEmpty(bundleName) ? throw new ArgumentNullException(nameof(bundleName)) : bundleName);
    }
}
