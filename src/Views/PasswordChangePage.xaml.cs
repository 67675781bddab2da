/*
 * Code-behind for a XAML content page; its constructor only loads the page's declared markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using EvleVia.ViewModels;
using XF.Material.Forms;
using Xamarin.CommunityToolkit.Helpers;

namespace EvleVia.Views
{	
	public partial class PasswordChangePage : ContentPage
	{	
		public PasswordChangePage ()
		{
			InitializeComponent ();
		}
    }
}
