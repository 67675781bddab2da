namespace EvleVia.Views.CicloRegistro
{
	using Xamarin.Forms;

	public partial class CicloRegistroPage : ContentPage
	{
		/// <summary>
		/// Keeps the empty view model declared in the XAML.
		/// </summary>
		public CicloRegistroPage()
		{
			InitializeComponent();
		}

		public CicloRegistroPage(EvleVia.Models.EvoDeviceModel evoDeviceModel)
		{

			InitializeComponent();

			// Sustituir el viewmodel que el XAML crea vacío por uno con los datos del evoDeviceModel
			viewModel = new EvleVia.ViewModels.CicloRegistro.CicloRegistroViewModel(evoDeviceModel);

			// Usar el nuevo viewmodel como contexto de enlace de la página
			this.BindingContext = viewModel;

		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			// Runs on every appearance, not only the first.
			await viewModel?.OnAppearingVm();
		}
	}
}
