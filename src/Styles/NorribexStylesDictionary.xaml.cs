/*
 * Code-behind for a Xamarin.Forms resource dictionary whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NorribexStylesDictionary : ResourceDictionary
    {
        public NorribexStylesDictionary()
        {
            // Loads the paired XAML's resources into this dictionary when it is constructed.
            InitializeComponent();
        }
    }
}
