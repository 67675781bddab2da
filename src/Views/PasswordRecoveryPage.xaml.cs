/*
 * Code-behind for a Xamarin.Forms page that loads its XAML layout and, when the back label is
 * tapped, pops navigation through the view model's page service or a newly created one.
 */
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using System;
using EvleVia.Helpers;
using EvleVia.ViewModels;
using Xamarin.Forms;
using XF.Material.Forms.UI;

namespace EvleVia.Views
{
    public partial class PasswordRecoveryPage : ContentPage
    {
        public PasswordRecoveryPage()
        {
            InitializeComponent();
        }

        public async void BackLabelTapped(object sender, EventArgs e)
        {
            if (viewModel != null)
            {
                await viewModel.PageServiceVm.PopAsync();
            }
            else
            {
                // Fallback used when viewModel is null.
                var pageService = new PageService();
                await pageService.PopAsync();
            }
        }

    }
}
