/*
 * Code-behind for a compiled XAML resource dictionary; constructing it loads the resources its
 * markup declares.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkTheme : ResourceDictionary
    {
        public DarkTheme()
        {
            InitializeComponent();
        }
    }
}
