namespace EvleVia.Views;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Rg.Plugins.Popup.Extensions;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using EvleVia;
using EvleVia.DB;
using EvleVia.Media;
using EvleVia.Models;
using EvleVia.modules;
using EvleVia.Utils;
using EvleVia.Views;
using Xamarin;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

/// <summary>
/// Map Viex
/// </summary>
/// <seealso cref="Xamarin.Forms.ContentPage" />
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MapPage : ContentPage
{
}
