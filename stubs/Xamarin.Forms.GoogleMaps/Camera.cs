// Stand-in for the Xamarin.Forms.GoogleMaps package: camera positions and camera updates.
using System;

namespace Xamarin.Forms.GoogleMaps
{
    /// <summary>Where the camera looks and how close.</summary>
    public sealed class CameraPosition
    {
        public CameraPosition(Position target, double zoom)
        {
            Target = target;
            Zoom = zoom;
        }

        public Position Target { get; }
        public double Zoom { get; }
    }

    /// <summary>A camera move for Map.AnimateCamera or Map.InitialCameraUpdate.</summary>
    public sealed class CameraUpdate
    {
        internal CameraUpdate(CameraPosition cameraPosition) => CameraPosition = cameraPosition;

        /// <summary>The camera after the move.</summary>
        public CameraPosition CameraPosition { get; }
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewCameraPosition(CameraPosition cameraPosition) =>
            new CameraUpdate(cameraPosition ?? throw new ArgumentNullException(nameof(cameraPosition)));
    }
}
