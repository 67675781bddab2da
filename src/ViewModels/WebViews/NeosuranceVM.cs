/*
 * Gives a web view page the address in AppDefines.NeosurancePageUrl and closes that page as a
 * modal through CloseCommand.
 */
using System;
using System.Windows.Input;

using EvleVia.Helpers;

using Xamarin.Forms;

namespace EvleVia.ViewModels.WebViews
{
    public class NeosuranceVM : BaseViewModel
    {
        /// <summary>
        /// Empty until the constructor sets it from AppDefines.
        /// </summary>
        private string sourceUrl = "";
        public string SourceUrl
        {
            get { return sourceUrl; }
            set { SetProperty(ref sourceUrl, value); }
        }

        public ICommand CloseCommand { get; private set; }

        public NeosuranceVM()
        {
            SourceUrl = AppDefines.NeosurancePageUrl;
            CloseCommand = new Command(async () =>
            {
                await PageServiceVm.PopModalAsync();
            });
        }
    }
}
