/*
 * Xamarin.Forms page code-behind that loads its XAML controls, then shows a fixed message in a
 * label once a slide completes.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LottieTestPage : ContentPage
    {
        public LottieTestPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Ignores sender and arguments, so every completion sets the same text.
        /// </summary>
        void Handle_SlideCompleted(object sender, EventArgs e)
        {
            MessageLbl.Text = "Slider completed!";
        }
    }
}
