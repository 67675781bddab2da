/*
 * A Xamarin.Forms page whose layout comes from compiled XAML; the constructor only builds that
 * layout.
 */
using EvleVia.Helpers;
using EvleVia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneNumberVerificationPage : ContentPage
    {
        public PhoneNumberVerificationPage()
        {
            // Any later code that reads named XAML elements must come after this call.
            InitializeComponent();
        }
    }

}
