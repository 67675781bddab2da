// Stand-in for the XF.Material package: Material.Init/Use and the configuration objects App.xaml
// declares. Use keeps the chosen configuration; nothing is themed from it here.
using System;
using XF.Material.Forms.Resources;
using XF.Material.Forms.Resources.Typography;
using Xamarin.Forms;

namespace XF.Material.Forms
{
    public static class Material
    {
        static Application _application;

        /// <summary>The configuration chosen by Use.</summary>
        public static MaterialConfiguration Configuration { get; private set; }

        /// <summary>
        /// Init here only stores the application, while XF.Material's Init also prepares the
        /// library itself.
        /// </summary>
        public static void Init(Application application)
        {
            _application = application ?? throw new ArgumentNullException(nameof(application));
        }

        /// <summary>Takes the MaterialConfiguration stored under the key in the application's resources.</summary>
        public static void Use(string key)
        {
            if (_application == null)
                throw new InvalidOperationException("Call Material.Init before Material.Use.");
            if (!_application.Resources.TryGetValue(key, out var value) || !(value is MaterialConfiguration configuration))
                throw new ArgumentException($"No MaterialConfiguration with the key '{key}' in the application's resources.", nameof(key));
            // Use only records the configuration here. XF.Material also adds its colors and fonts
            // to the application's resources, so any resource keys a page expects from it are
            // missing in this stub.
            Configuration = configuration;
        }
    }
}

namespace XF.Material.Forms.Resources
{
    public class MaterialConfiguration
    {
        public MaterialColorConfiguration ColorConfiguration { get; set; }
        public MaterialFontConfiguration FontConfiguration { get; set; }
    }

    public class MaterialColorConfiguration
    {
        public Color Background { get; set; }
        public Color Error { get; set; }
        public Color OnBackground { get; set; }
        public Color OnError { get; set; }
        public Color OnPrimary { get; set; }
        public Color OnSecondary { get; set; }
        public Color OnSurface { get; set; }
        public Color Primary { get; set; }
        public Color PrimaryVariant { get; set; }
        public Color Secondary { get; set; }
        public Color SecondaryVariant { get; set; }
        public Color Surface { get; set; }
    }
}

namespace XF.Material.Forms.Resources.Typography
{
    /// <summary>Font family of each Material type style.</summary>
    public class MaterialFontConfiguration
    {
        public string Body1 { get; set; }
        public string Body2 { get; set; }
        public string Button { get; set; }
        public string Caption { get; set; }
        public string H1 { get; set; }
        public string H2 { get; set; }
        public string H3 { get; set; }
        public string H4 { get; set; }
        public string H5 { get; set; }
        public string H6 { get; set; }
        public string Overline { get; set; }
        public string Subtitle1 { get; set; }
        public string Subtitle2 { get; set; }
    }
}
