/*
 * Xamarin.Forms page whose only setup is loading its XAML-defined layout.
 */
using Xamarin.Forms;

namespace EvleVia.Views.WebViews
{
    public partial class NeosuranceWebviewPage : ContentPage
    {
        public NeosuranceWebviewPage()
        {
            // Builds the XAML content; named elements are unavailable until this runs.
            InitializeComponent();
        }
    }
}
