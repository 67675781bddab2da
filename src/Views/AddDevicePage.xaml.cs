/*
 * Page whose XAML is compiled and loaded in the constructor; each UID text change is passed on to
 * a view model command.
 */
using EvleVia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddDevicePage : ContentPage
    {
        public AddDevicePage()
        {
            InitializeComponent();
        }

        public void UidEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The command gets no parameter, and a null viewModel or command makes the change do
            // nothing.
            this.viewModel?.UidEntryChangedCommand?.Execute(null);
        }
    }
}
