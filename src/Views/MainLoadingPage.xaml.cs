/*
 * Loading page that makes its indicator and logo fully opaque, then passes appearing and
 * disappearing events to its view model when one is set.
 */
using Xamarin.Forms;

namespace EvleVia.Views
{
    public partial class MainLoadingPage : ContentPage
    {
        public MainLoadingPage ()
        {
            this.InitializeComponent();

            // Must follow InitializeComponent, which creates these named elements.
            indicatorLoading.Opacity = 1;
            svgLogo.Opacity = 1;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            viewModel?.OnAppearingVM();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            viewModel?.OnDisappearingVM();
        }

    }
}
