/*
 * Light-theme resource dictionary whose resources come from its paired XAML markup.
 */
namespace EvleVia.Styles
{
	public partial class LightTheme : Xamarin.Forms.ResourceDictionary
	{
		public LightTheme() {
			// Loads the XAML-declared resources into this dictionary.
			InitializeComponent();
		}
	}
}
