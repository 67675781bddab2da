/*
 * Code-behind that passes page lifecycle events and input changes on to the view model, doing
 * nothing while viewModel is null. On appearing, the base runs before the view model hook, and on
 * disappearing, after it. Text edits and language changes both run the same user data command.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using EvleVia.ViewModels;

namespace EvleVia.Views
{
    public partial class AccountPage : ContentPage
    {
		public AccountPage()
        {
            InitializeComponent ();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel?.OnAppearingVm();
        }

        protected override void OnDisappearing()
        {
            viewModel?.OnDisappearingVm();
            base.OnDisappearing();
        }

        private void UserDataEntryChangedEvt(object sender, EventArgs e)
        {
            // A text change whose old value is null returns here, so the command runs only when
            // prior text is replaced.
            if (e is TextChangedEventArgs args && args.OldTextValue == null)
            {
                return; //prevento il set delle entry se non premi invio
            }
            viewModel?.UserDataChangedCommand?.Execute(null);
        }
        /// <summary>
        /// Runs the command with no old-value check.
        /// </summary>
        private void LanguageChangedEvt(object sender, EventArgs e)
        {
            viewModel?.UserDataChangedCommand?.Execute(null);
        }
    }
}
