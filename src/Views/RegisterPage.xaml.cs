/*
 * Registration page bound to a new RegisterViewModel; it forwards appearing to the view model, and
 * a back tap calls PopAsync through the view model's page service.
 */
using EvleVia.ViewModels;
using Xamarin.Forms;

namespace EvleVia.Views

{
    public partial class RegisterPage : ContentPage

    {
        RegisterViewModel viewModel;

        public RegisterPage()
        {
            InitializeComponent();
            // The same instance is the binding context and the field both handlers use.
            BindingContext = viewModel = new RegisterViewModel();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel?.OnAppearingVm();
        }


        public async void BackLabelTapped(object sender, System.EventArgs e)
        {
            if (viewModel != null)
            {
                await viewModel.PageServiceVm.PopAsync();
            }
            else
            {
                // Fallback when no view model exists: a fresh PageService performs the pop.
                PageService pageService = new PageService();

                await pageService.PopAsync();
            }
        }

    }
}
