// Stand-in for the Xamarin.Forms.GoogleMaps package: the map view. It keeps its pins, camera,
// style and map type and raises the camera and pin events; no renderer draws it.
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Xamarin.Forms.GoogleMaps
{
    /// <summary>A Google map view without a renderer: the state a renderer would draw.</summary>
    public class Map : View
    {
        public static readonly BindableProperty MapTypeProperty = BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);
        public static readonly BindableProperty MapStyleProperty = BindableProperty.Create(nameof(MapStyle), typeof(MapStyle), typeof(Map));
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Map), default(Thickness));
        public static readonly BindableProperty HasZoomEnabledProperty = BindableProperty.Create(nameof(HasZoomEnabled), typeof(bool), typeof(Map), true);
        public static readonly BindableProperty SelectedPinProperty = BindableProperty.Create(nameof(SelectedPin), typeof(Pin), typeof(Map), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Map)b).SelectedPinChanged?.Invoke(b, new SelectedPinChangedEventArgs((Pin)n)));
        public static readonly BindableProperty InitialCameraUpdateProperty = BindableProperty.Create(nameof(InitialCameraUpdate), typeof(CameraUpdate), typeof(Map),
            propertyChanged: (b, o, n) => ((Map)b).OnInitialCameraUpdate((CameraUpdate)n));
        static readonly BindablePropertyKey CameraPositionPropertyKey = BindableProperty.CreateReadOnly(nameof(CameraPosition), typeof(CameraPosition), typeof(Map), null);
        public static readonly BindableProperty CameraPositionProperty = CameraPositionPropertyKey.BindableProperty;

        bool cameraMoved;

        public Map()
        {
            // A removed pin can no longer be the selected one.
            Pins.CollectionChanged += (s, e) =>
            {
                if (SelectedPin != null && !Pins.Contains(SelectedPin))
                    SelectedPin = null;
            };
        }

        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public UiSettings UiSettings { get; } = new UiSettings();

        public MapType MapType { get => (MapType)GetValue(MapTypeProperty); set => SetValue(MapTypeProperty, value); }
        public MapStyle MapStyle { get => (MapStyle)GetValue(MapStyleProperty); set => SetValue(MapStyleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool HasZoomEnabled { get => (bool)GetValue(HasZoomEnabledProperty); set => SetValue(HasZoomEnabledProperty, value); }
        public Pin SelectedPin { get => (Pin)GetValue(SelectedPinProperty); set => SetValue(SelectedPinProperty, value); }

        /// <summary>Where the camera starts; it places the camera only while the camera has not been moved yet.</summary>
        public CameraUpdate InitialCameraUpdate { get => (CameraUpdate)GetValue(InitialCameraUpdateProperty); set => SetValue(InitialCameraUpdateProperty, value); }

        /// <summary>The current camera; null until a camera update has placed it.</summary>
        public CameraPosition CameraPosition => (CameraPosition)GetValue(CameraPositionProperty);

        public event EventHandler<CameraIdledEventArgs> CameraIdled;
        public event EventHandler<PinClickedEventArgs> PinClicked;
        public event EventHandler<SelectedPinChangedEventArgs> SelectedPinChanged;

        /// <summary>
        /// Moves the camera and raises CameraIdled. With no frames to draw, the move ends at once
        /// whatever the duration.
        /// </summary>
        public Task AnimateCamera(CameraUpdate cameraUpdate, TimeSpan? duration = null)
        {
            if (cameraUpdate == null)
                throw new ArgumentNullException(nameof(cameraUpdate));
            cameraMoved = true;
            SetValue(CameraPositionPropertyKey, cameraUpdate.CameraPosition);
            CameraIdled?.Invoke(this, new CameraIdledEventArgs(cameraUpdate.CameraPosition));
            return Task.CompletedTask;
        }

        void OnInitialCameraUpdate(CameraUpdate update)
        {
            if (update != null && !cameraMoved)
                SetValue(CameraPositionPropertyKey, update.CameraPosition);
        }
    }

    /// <summary>The map's own controls and gestures.</summary>
    public class UiSettings
    {
        public bool CompassEnabled { get; set; } = true;
        public bool ZoomControlsEnabled { get; set; } = true;
        public bool RotateGesturesEnabled { get; set; } = true;
        public bool MyLocationButtonEnabled { get; set; }
    }

    public enum MapType { Street, Hybrid }

    /// <summary>A map style given as Google's JSON style text.</summary>
    public sealed class MapStyle
    {
        MapStyle(string jsonStyle) => JsonStyle = jsonStyle;

        public string JsonStyle { get; }

        public static MapStyle FromJson(string json) => new MapStyle(json ?? throw new ArgumentNullException(nameof(json)));
    }

    public class CameraIdledEventArgs : EventArgs
    {
        public CameraIdledEventArgs(CameraPosition position) => Position = position;

        public CameraPosition Position { get; }
    }

    public class PinClickedEventArgs : EventArgs
    {
        public PinClickedEventArgs(Pin pin) => Pin = pin;

        public Pin Pin { get; }

        /// <summary>Set by a handler that deals with the click itself, so the map does not select the pin.</summary>
        public bool Handled { get; set; }
    }

    public class SelectedPinChangedEventArgs : EventArgs
    {
        public SelectedPinChangedEventArgs(Pin selectedPin) => SelectedPin = selectedPin;

        public Pin SelectedPin { get; }
    }
}
