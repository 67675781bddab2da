using Xamarin.Forms;

namespace EvleVia.Views
{
    public partial class RegisterPage : ContentPage
    {
            public RegisterPage()
            {
                // Loads the XAML layout; named elements stay null until this runs.
                InitializeComponent();
            }
    }
}
