using EvleVia.Controls;
using EvleVia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceInfoPage : ContentPage
    {
        public DeviceInfoPage()
        {
            InitializeComponent();
            // ApplyBindings runs after this assignment, so its paths resolve against this view
            // model.
            BindingContext = new DeviceInfoViewModel();
            ApplyBindings();
        }

        private void ApplyBindings()
        {
            SetBinding(TitleProperty, nameof(DeviceInfoViewModel.Title));

            // Array position i is the index used in the binding path, so each field's order must
            // match the order of the view model's TypeIcons list.
            DeviceTypeIcon[] typeIcons = { devType0, devType1, devType2, devType3, devType4, devType5 };
            for (int i = 0; i < typeIcons.Length; i++)
            {
                // A null field is skipped, leaving its list entry unbound.
                if (typeIcons[i] == null)
                    continue;

                typeIcons[i].SetBinding(DeviceTypeIcon.IsSelectedProperty, $"TypeIcons[{i}].IsSelected");
                typeIcons[i].SetBinding(DeviceTypeIcon.ImageSrcNameProperty, $"TypeIcons[{i}].ImageSrcName");
            }
        }
    }
}
