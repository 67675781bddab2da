/*
 * Builds a device card in code: a frame holding a three-column grid with the ringed picture, the
 * name and status labels, and a column of icons above the alarm switch. Most properties reach the
 * child views through bindings whose source is the control itself. The name, the status colour,
 * the border colour, the ring width and the transport icon opacity are pushed by UpdateView
 * whenever OnPropertyChanged sees one of their properties change. The alarm switch is kept equal
 * to AlarmArmed on property and binding-context changes, and only a toggle that differs from
 * AlarmArmed reaches the alarm command.
 */
using System.Windows.Input;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using Xamarin.Forms;

namespace EvleVia.Controls
{
    /// <summary>
    /// Card of one device in the device list: picture, name (VehicleNamePlaceholder when the name
    /// is empty), status text, info, lock and transport icons and the alarm switch. Every tap runs
    /// its command with CommandDeviceInfoParameter.
    /// </summary>
    public class DeviceCardControl : ContentView
    {
        /// <summary>
        /// Every property is made with Create, so without an explicit default it starts at
        /// default(T): null for strings, commands and bool?, and false for bools.
        /// </summary>
        public static readonly BindableProperty VehicleNameProperty = Create<string>(nameof(VehicleName));
        public static readonly BindableProperty VehicleNamePlaceholderProperty = Create<string>(nameof(VehicleNamePlaceholder));
        public static readonly BindableProperty StatusTextProperty = Create<string>(nameof(StatusText));
        /// <summary>
        /// Nullable: only true selects ErrorColor in UpdateView, while null and false both use
        /// TextColor.
        /// </summary>
        public static readonly BindableProperty IsAlarmProperty = Create<bool?>(nameof(IsAlarm));
        public static readonly BindableProperty IsTransportModeAvailableProperty = Create<bool>(nameof(IsTransportModeAvailable));
        public static readonly BindableProperty IsTransportModeEnabledProperty = Create<bool>(nameof(IsTransportModeEnabled));
        public static readonly BindableProperty AlarmArmedProperty = Create<bool>(nameof(AlarmArmed));
        /// <summary>
        /// The d suffix makes T double, which matches the double cast in the CardTextSize getter.
        /// </summary>
        public static readonly BindableProperty CardTextSizeProperty = Create(nameof(CardTextSize), 14d);
        public static readonly BindableProperty CardNameSizeProperty = Create(nameof(CardNameSize), 16d);
        public static readonly BindableProperty CardBackgroundColorProperty = Create(nameof(CardBackgroundColor), Color.White);
        public static readonly BindableProperty CardHasShadowProperty = Create<bool>(nameof(CardHasShadow));
        public static readonly BindableProperty CardBorderHiddenProperty = Create<bool>(nameof(CardBorderHidden));
        public static readonly BindableProperty ImageBorderIsLargeSizeProperty = Create<bool>(nameof(ImageBorderIsLargeSize));
        /// <summary>
        /// Color.Default until set; it colours the picture ring, the switch's on colour and,
        /// through UpdateView, the card border.
        /// </summary>
        public static readonly BindableProperty IconsAccentColorProperty = Create(nameof(IconsAccentColor), Color.Default);
        public static readonly BindableProperty ImageSourceProperty = Create<string>(nameof(ImageSource));
        public static readonly BindableProperty LockIconSvgSourceProperty = Create<string>(nameof(LockIconSvgSource));
        /// <summary>
        /// The same object goes to every tap command and to the alarm command.
        /// </summary>
        public static readonly BindableProperty CommandDeviceInfoParameterProperty = Create<object>(nameof(CommandDeviceInfoParameter));
        public static readonly BindableProperty InfoIconTapCommandProperty = Create<ICommand>(nameof(InfoIconTapCommand));
        public static readonly BindableProperty PictureTapCommandProperty = Create<ICommand>(nameof(PictureTapCommand));
        public static readonly BindableProperty PinIconTapCommandProperty = Create<ICommand>(nameof(PinIconTapCommand));
        public static readonly BindableProperty AlarmSwitchTapCommandProperty = Create<ICommand>(nameof(AlarmSwitchTapCommand));
        public static readonly BindableProperty TransportModeIconTapCommandProperty = Create<ICommand>(nameof(TransportModeIconTapCommand));

        /// <summary>
        /// Each wrapper stores its value in the bindable property, so that bindings and
        /// OnPropertyChanged see every set.
        /// </summary>
        public string VehicleName { get => (string)GetValue(VehicleNameProperty); set => SetValue(VehicleNameProperty, value); }
        public string VehicleNamePlaceholder { get => (string)GetValue(VehicleNamePlaceholderProperty); set => SetValue(VehicleNamePlaceholderProperty, value); }
        public string StatusText { get => (string)GetValue(StatusTextProperty); set => SetValue(StatusTextProperty, value); }
        public bool? IsAlarm { get => (bool?)GetValue(IsAlarmProperty); set => SetValue(IsAlarmProperty, value); }
        public bool IsTransportModeAvailable { get => (bool)GetValue(IsTransportModeAvailableProperty); set => SetValue(IsTransportModeAvailableProperty, value); }
        public bool IsTransportModeEnabled { get => (bool)GetValue(IsTransportModeEnabledProperty); set => SetValue(IsTransportModeEnabledProperty, value); }
        public bool AlarmArmed { get => (bool)GetValue(AlarmArmedProperty); set => SetValue(AlarmArmedProperty, value); }
        public double CardTextSize { get => (double)GetValue(CardTextSizeProperty); set => SetValue(CardTextSizeProperty, value); }
        public double CardNameSize { get => (double)GetValue(CardNameSizeProperty); set => SetValue(CardNameSizeProperty, value); }
        public Color CardBackgroundColor { get => (Color)GetValue(CardBackgroundColorProperty); set => SetValue(CardBackgroundColorProperty, value); }
        public bool CardHasShadow { get => (bool)GetValue(CardHasShadowProperty); set => SetValue(CardHasShadowProperty, value); }
        public bool CardBorderHidden { get => (bool)GetValue(CardBorderHiddenProperty); set => SetValue(CardBorderHiddenProperty, value); }
        public bool ImageBorderIsLargeSize { get => (bool)GetValue(ImageBorderIsLargeSizeProperty); set => SetValue(ImageBorderIsLargeSizeProperty, value); }
        public Color IconsAccentColor { get => (Color)GetValue(IconsAccentColorProperty); set => SetValue(IconsAccentColorProperty, value); }
        /// <summary>Photo path or URI of the picture.</summary>
        public string ImageSource { get => (string)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
        public string LockIconSvgSource { get => (string)GetValue(LockIconSvgSourceProperty); set => SetValue(LockIconSvgSourceProperty, value); }
        public object CommandDeviceInfoParameter { get => GetValue(CommandDeviceInfoParameterProperty); set => SetValue(CommandDeviceInfoParameterProperty, value); }
        public ICommand InfoIconTapCommand { get => (ICommand)GetValue(InfoIconTapCommandProperty); set => SetValue(InfoIconTapCommandProperty, value); }
        public ICommand PictureTapCommand { get => (ICommand)GetValue(PictureTapCommandProperty); set => SetValue(PictureTapCommandProperty, value); }
        public ICommand PinIconTapCommand { get => (ICommand)GetValue(PinIconTapCommandProperty); set => SetValue(PinIconTapCommandProperty, value); }
        public ICommand AlarmSwitchTapCommand { get => (ICommand)GetValue(AlarmSwitchTapCommandProperty); set => SetValue(AlarmSwitchTapCommandProperty, value); }
        public ICommand TransportModeIconTapCommand { get => (ICommand)GetValue(TransportModeIconTapCommandProperty); set => SetValue(TransportModeIconTapCommandProperty, value); }

        /// <summary>
        /// These children are fields because UpdateView or the switch handler change them after
        /// construction; the picture, info and lock icons are locals because only bindings touch
        /// them.
        /// </summary>
        readonly Frame card = new Frame { Padding = 10 };
        /// <summary>
        /// Clipping cuts the picture to the rounded frame; the frame's padding (1 or 3, from
        /// UpdateView) shows its background as a ring around the photo.
        /// </summary>
        readonly Frame pictureBorder = new Frame { Padding = 1, CornerRadius = 30, HasShadow = false, IsClippedToBounds = true };
        readonly Label nameLabel = new Label { FontAttributes = FontAttributes.Bold };
        readonly Label statusLabel = new Label();
        readonly SvgCachedImage transportIcon = new SvgCachedImage { WidthRequest = 28, HeightRequest = 28, Source = "resource://EvleVia.Resources.transport_ico.svg" };
        /// <summary>
        /// A field so that the Toggled handler, OnPropertyChanged and OnBindingContextChanged can
        /// all reset IsToggled.
        /// </summary>
        readonly Switch alarmSwitch = new Switch { HorizontalOptions = LayoutOptions.End };

        public DeviceCardControl()
        {
            // AspectFill fills the 60x60 box and crops the longer side of the photo.
            var picture = new CachedImage { WidthRequest = 60, HeightRequest = 60, Aspect = Aspect.AspectFill };
            var infoIcon = new SvgCachedImage { WidthRequest = 28, HeightRequest = 28, Source = "resource://EvleVia.Resources.info_ico.svg" };
            // No source is set here; it comes from the LockIconSvgSource binding.
            var lockIcon = new SvgCachedImage { WidthRequest = 28, HeightRequest = 28 };
            var texts = new StackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { nameLabel, statusLabel } };
            var icons = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End, Children = { transportIcon, lockIcon, infoIcon } };
            pictureBorder.Content = picture;
            // The auto columns size to the picture and to the icons, and the middle star column
            // gives the texts all the remaining width.
            var grid = new Grid { ColumnSpacing = 10, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
            grid.Children.Add(pictureBorder, 0, 0);
            grid.Children.Add(texts, 1, 0);
            grid.Children.Add(new StackLayout { VerticalOptions = LayoutOptions.Center, Children = { icons, alarmSwitch } }, 2, 0);
            card.Content = grid;
            Content = card;

            // The source is this control, so the bindings ignore the card's BindingContext; that
            // context only feeds the card's own properties from outside.
            Bind(card, BackgroundColorProperty, nameof(CardBackgroundColor));
            Bind(card, Frame.HasShadowProperty, nameof(CardHasShadow));
            Bind(pictureBorder, BackgroundColorProperty, nameof(IconsAccentColor));
            Bind(picture, Image.SourceProperty, nameof(ImageSource));
            Bind(lockIcon, Image.SourceProperty, nameof(LockIconSvgSource));
            // Availability hides the icon entirely, while IsTransportModeEnabled only dims it in
            // UpdateView.
            Bind(transportIcon, IsVisibleProperty, nameof(IsTransportModeAvailable));
            Bind(nameLabel, Label.FontSizeProperty, nameof(CardNameSize));
            Bind(statusLabel, Label.FontSizeProperty, nameof(CardTextSize));
            Bind(statusLabel, Label.TextProperty, nameof(StatusText));
            Bind(alarmSwitch, Switch.OnColorProperty, nameof(IconsAccentColor));
            // The picture and the text block both run PictureTapCommand, so either area opens the
            // same action.
            AddTap(pictureBorder, nameof(PictureTapCommand));
            AddTap(texts, nameof(PictureTapCommand));
            AddTap(infoIcon, nameof(InfoIconTapCommand));
            AddTap(lockIcon, nameof(PinIconTapCommand));
            AddTap(transportIcon, nameof(TransportModeIconTapCommand));

            // Toggled fires both for user taps and for the IsToggled sets made by this class.
            alarmSwitch.Toggled += (s, e) =>
            {
                // The alarm command requests the opposite of the device's current armed state, so it
                // runs only for a user toggle: the switch then differs from AlarmArmed. Model-side
                // changes set the switch equal to AlarmArmed and are ignored here.
                if (e.Value == AlarmArmed)
                {
                    return;
                }
                var command = AlarmSwitchTapCommand;
                // Example: AlarmArmed is false and the user flips the switch on, so e.Value is
                // true. With no command, or when CanExecute is false, the switch is set back to
                // false. That raises Toggled with false, which equals AlarmArmed, so the handler
                // returns at once and no loop follows.
                if (command?.CanExecute(CommandDeviceInfoParameter) == true)
                {
                    // The switch stays in the requested position; OnPropertyChanged aligns it once
                    // AlarmArmed changes.
                    command.Execute(CommandDeviceInfoParameter);
                }
                else
                {
                    alarmSwitch.IsToggled = AlarmArmed;
                }
            };
            // Applies the defaults before any property is set: the placeholder name, the TextColor
            // resource, a border in IconsAccentColor, padding 1 and transport opacity 0.4.
            UpdateView();
        }

        /// <summary>
        /// The type of defaultValue fixes the property type, so the default literal must match the
        /// wrapper's cast.
        /// </summary>
        static BindableProperty Create<T>(string name, T defaultValue = default)
        {
            return BindableProperty.Create(name, typeof(T), typeof(DeviceCardControl), defaultValue);
        }

        void Bind(BindableObject target, BindableProperty property, string path)
        {
            // Every Bind call uses this control as source, so the property path names one of its
            // own properties.
            target.SetBinding(property, new Binding(path, source: this));
        }

        /// <summary>
        /// Each view gets its own recognizer. Because both the command and the parameter are bound
        /// rather than copied, later changes to either reach recognizers that already exist.
        /// </summary>
        void AddTap(View view, string commandPath)
        {
            var tap = new TapGestureRecognizer();
            Bind(tap, TapGestureRecognizer.CommandProperty, commandPath);
            Bind(tap, TapGestureRecognizer.CommandParameterProperty, nameof(CommandDeviceInfoParameter));
            view.GestureRecognizers.Add(tap);
        }

        /// <summary>
        /// Handles the values that combine several properties or transform one, which a plain
        /// binding cannot do.
        /// </summary>
        void UpdateView()
        {
            // An empty or whitespace name falls back to the placeholder; if that is null too, the
            // label is empty.
            nameLabel.Text = string.IsNullOrWhiteSpace(VehicleName) ? VehicleNamePlaceholder : VehicleName;
            // A dynamic resource, so the colour follows later changes to the ErrorColor or
            // TextColor app resources.
            statusLabel.SetDynamicResource(Label.TextColorProperty, IsAlarm == true ? "ErrorColor" : "TextColor");
            card.BorderColor = CardBorderHidden ? Color.Transparent : IconsAccentColor;
            pictureBorder.Padding = ImageBorderIsLargeSize ? 3 : 1;
            // A mode that is available but not enabled shows the transport icon at 40% opacity.
            transportIcon.Opacity = IsTransportModeEnabled ? 1 : 0.4;
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Setting the switch equal to AlarmArmed makes the Toggled handler return early, so
            // model changes never run the alarm command.
            if (propertyName == AlarmArmedProperty.PropertyName)
            {
                alarmSwitch.IsToggled = AlarmArmed;
            }
            else if (propertyName == VehicleNameProperty.PropertyName || propertyName == VehicleNamePlaceholderProperty.PropertyName
                || propertyName == IsAlarmProperty.PropertyName || propertyName == CardBorderHiddenProperty.PropertyName
                || propertyName == IconsAccentColorProperty.PropertyName || propertyName == ImageBorderIsLargeSizeProperty.PropertyName
                || propertyName == IsTransportModeEnabledProperty.PropertyName)
            {
                UpdateView();
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A reused card can get a device with the same AlarmArmed value that raises no change,
            // while the switch still shows an earlier user toggle.
            alarmSwitch.IsToggled = AlarmArmed;
        }
    }
}
