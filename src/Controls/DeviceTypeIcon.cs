/*
 * Shows a 40x40 svg whose source is rebuilt whenever IsSelected or ImageSrcName changes, picking
 * the red or gray variant of the named vehicle icon from the embedded resources.
 */
using System;
using FFImageLoading.Svg.Forms;
using Xamarin.Forms;

namespace EvleVia.Controls
{
    /// <summary>
    /// Vehicle type icon: the ImageSrcName svg in red when selected, in gray otherwise. Taps are
    /// handled by whoever adds a gesture recognizer to it.
    /// </summary>
    public class DeviceTypeIcon : ContentView
    {
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(
        propertyName: "IsSelected",
        returnType: typeof(bool),
        declaringType: typeof(DeviceTypeIcon),
        defaultValue: false,
        defaultBindingMode: BindingMode.OneWay);
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public static readonly BindableProperty ImageSrcNameProperty = BindableProperty.Create(
        propertyName: "ImageSrcName",
        returnType: typeof(string),
        declaringType: typeof(DeviceTypeIcon),
        defaultValue: null,
        defaultBindingMode: BindingMode.OneWay);
        public string ImageSrcName
        {
            get { return (string)GetValue(ImageSrcNameProperty); }
            set { SetValue(ImageSrcNameProperty, value); }
        }

        public DeviceTypeIcon()
        {
            // Content is set before any property can change, so the type check in
            // OnPropertyChanged finds the image.
            Content = new SvgCachedImage { WidthRequest = 40, HeightRequest = 40 };
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Same resource names as EvoDeviceModel.SvgModelImage.
            if ((propertyName == IsSelectedProperty.PropertyName || propertyName == ImageSrcNameProperty.PropertyName) && Content is SvgCachedImage image)
            {
                image.Source = string.IsNullOrWhiteSpace(ImageSrcName) ? null :
                    ImageSource.FromUri(new Uri($"resource://EvleVia.Resources.VehiclesIcons.{ImageSrcName}-{(IsSelected ? "red" : "gray")}.svg"));
            }
        }
    }
}
