// Stand-in for the XF.Material package: MaterialTextField is an Entry (two-way Text, Completed,
// TextChanged) that keeps the Material look settings; MaterialCard is a Frame with an elevation.
using Xamarin.Forms;

namespace XF.Material.Forms.UI
{
    public enum MaterialTextFieldInputType
    {
        Default,
        Plain,
        Text,
        Email,
        Numeric,
        Telephone,
        Password
    }

    /// <summary>
    /// MaterialTextField is an Entry in this stub, so Entry members such as Keyboard, IsPassword
    /// and FontFamily can be set on it directly. XF.Material's own field is a composed view that
    /// draws its own underline and placeholder label.
    /// </summary>
    public class MaterialTextField : Entry
    {
        public static readonly BindableProperty InputTypeProperty = BindableProperty.Create(nameof(InputType),
            typeof(MaterialTextFieldInputType), typeof(MaterialTextField), MaterialTextFieldInputType.Default,
            propertyChanged: (b, o, n) => ((MaterialTextField)b).ApplyInputType((MaterialTextFieldInputType)n));
        public static readonly BindableProperty TextFontFamilyProperty = BindableProperty.Create(nameof(TextFontFamily),
            typeof(string), typeof(MaterialTextField), propertyChanged: (b, o, n) => ((Entry)b).FontFamily = (string)n);
        public static readonly BindableProperty TextFontSizeProperty = BindableProperty.Create(nameof(TextFontSize),
            typeof(double), typeof(MaterialTextField), 16d, propertyChanged: (b, o, n) => ((Entry)b).FontSize = (double)n);
        /// <summary>
        /// These look properties are only stored: nothing here reads them, so no underline,
        /// floating placeholder, helper text or tint appears, whereas XF.Material's field draws
        /// them.
        /// </summary>
        public static readonly BindableProperty IsAutoCapitalizationEnabledProperty = Create<bool>(nameof(IsAutoCapitalizationEnabled), false);
        public static readonly BindableProperty ShouldAnimateUnderlineProperty = Create<bool>(nameof(ShouldAnimateUnderline), true);
        public static readonly BindableProperty AlwaysShowUnderlineProperty = Create<bool>(nameof(AlwaysShowUnderline), false);
        public static readonly BindableProperty FloatingPlaceholderFontSizeProperty = Create<double>(nameof(FloatingPlaceholderFontSize), 12d);
        public static readonly BindableProperty CardBackgroundColorProperty = Create<Color>(nameof(CardBackgroundColor), Color.Default);
        public static readonly BindableProperty HelperTextColorProperty = Create<Color>(nameof(HelperTextColor), Color.Default);
        public static readonly BindableProperty ErrorColorProperty = Create<Color>(nameof(ErrorColor), Color.Default);
        public static readonly BindableProperty UnderlineColorProperty = Create<Color>(nameof(UnderlineColor), Color.Default);
        public static readonly BindableProperty TintColorProperty = Create<Color>(nameof(TintColor), Color.Default);
        public static readonly BindableProperty FloatingPlaceholderColorProperty = Create<Color>(nameof(FloatingPlaceholderColor), Color.Default);

        static BindableProperty Create<T>(string name, T defaultValue)
            => BindableProperty.Create(name, typeof(T), typeof(MaterialTextField), defaultValue);

        /// <summary>Sets the keyboard, and hides the text for Password.</summary>
        public MaterialTextFieldInputType InputType
        {
            get => (MaterialTextFieldInputType)GetValue(InputTypeProperty);
            set => SetValue(InputTypeProperty, value);
        }

        /// <summary>Font family of the typed text (the Entry's FontFamily).</summary>
        public string TextFontFamily
        {
            get => (string)GetValue(TextFontFamilyProperty);
            set => SetValue(TextFontFamilyProperty, value);
        }

        /// <summary>Font size of the typed text (the Entry's FontSize).</summary>
        public double TextFontSize
        {
            get => (double)GetValue(TextFontSizeProperty);
            set => SetValue(TextFontSizeProperty, value);
        }

        public bool IsAutoCapitalizationEnabled
        {
            get => (bool)GetValue(IsAutoCapitalizationEnabledProperty);
            set => SetValue(IsAutoCapitalizationEnabledProperty, value);
        }

        public bool ShouldAnimateUnderline
        {
            get => (bool)GetValue(ShouldAnimateUnderlineProperty);
            set => SetValue(ShouldAnimateUnderlineProperty, value);
        }

        public bool AlwaysShowUnderline
        {
            get => (bool)GetValue(AlwaysShowUnderlineProperty);
            set => SetValue(AlwaysShowUnderlineProperty, value);
        }

        public double FloatingPlaceholderFontSize
        {
            get => (double)GetValue(FloatingPlaceholderFontSizeProperty);
            set => SetValue(FloatingPlaceholderFontSizeProperty, value);
        }

        public Color CardBackgroundColor
        {
            get => (Color)GetValue(CardBackgroundColorProperty);
            set => SetValue(CardBackgroundColorProperty, value);
        }

        public Color HelperTextColor
        {
            get => (Color)GetValue(HelperTextColorProperty);
            set => SetValue(HelperTextColorProperty, value);
        }

        public Color ErrorColor
        {
            get => (Color)GetValue(ErrorColorProperty);
            set => SetValue(ErrorColorProperty, value);
        }

        public Color UnderlineColor
        {
            get => (Color)GetValue(UnderlineColorProperty);
            set => SetValue(UnderlineColorProperty, value);
        }

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }

        public Color FloatingPlaceholderColor
        {
            get => (Color)GetValue(FloatingPlaceholderColorProperty);
            set => SetValue(FloatingPlaceholderColorProperty, value);
        }

        void ApplyInputType(MaterialTextFieldInputType type)
        {
            Keyboard = KeyboardFor(type);
            IsPassword = type == MaterialTextFieldInputType.Password;
        }

        internal static Keyboard KeyboardFor(MaterialTextFieldInputType type)
        {
            switch (type)
            {
                case MaterialTextFieldInputType.Plain: return Keyboard.Plain;
                case MaterialTextFieldInputType.Text: return Keyboard.Text;
                case MaterialTextFieldInputType.Email: return Keyboard.Email;
                case MaterialTextFieldInputType.Numeric: return Keyboard.Numeric;
                case MaterialTextFieldInputType.Telephone: return Keyboard.Telephone;
                default: return Keyboard.Default;
            }
        }
    }

    public class MaterialCard : Frame
    {
        /// <summary>
        /// Elevation is only stored in this stub; no renderer turns it into a shadow, as
        /// XF.Material does for its card.
        /// </summary>
        public static readonly BindableProperty ElevationProperty =
            BindableProperty.Create(nameof(Elevation), typeof(double), typeof(MaterialCard), 1d);

        /// <summary>Shadow depth of the card.</summary>
        public double Elevation
        {
            get => (double)GetValue(ElevationProperty);
            set => SetValue(ElevationProperty, value);
        }
    }
}
