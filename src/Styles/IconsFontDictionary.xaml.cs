/*
 * Compiled XAML resource dictionary whose constructor fills it from the resources its markup
 * declares.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Styles
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class IconsFontDictionary : ResourceDictionary
	{
		public IconsFontDictionary()
		{
			InitializeComponent();
		}
	}
}
