/*
 * Code-behind for a login page that moves focus from the email entry to the password entry and
 * then drops it, reporting any focus error to AppCenterHelpers.TrackError. On appearing, it
 * creates a LoginViewModel and awaits its appearing hook.
 */
using System;
using EvleVia.Services;
using EvleVia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views
{
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();
        }

        private void EmailEntry_Completed(object sender, EventArgs e)
        {
            try
            {
                // Completing the email entry moves the user straight on to the password field.
                PasswordEntry.Focus();
            }
            catch (Exception ex)
            {
                AppCenterHelpers.TrackError(ex);
            }
        }

        private void PasswordEntry_Completed(object sender, EventArgs e)
        {
            try
            {
                PasswordEntry.Unfocus();
            }
            catch (Exception ex)
            {
                AppCenterHelpers.TrackError(ex);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The view model is created on the first appearance only and reused when the page
            // reappears.
            if (this.viewModel == null)
            {
                this.viewModel = new LoginViewModel();
            }

            await this.viewModel?.OnAppearingVm();
        }
    }
}
