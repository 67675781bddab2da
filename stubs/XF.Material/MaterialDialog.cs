// Stand-in for the XF.Material package: Material dialogs shown as Xamarin.Forms page dialogs on
// the main page, so the platform answers and records them like any other dialog.
using System;
using System.Threading.Tasks;
using XF.Material.Forms.UI.Dialogs.Configurations;
using Xamarin.Forms;

namespace XF.Material.Forms.UI.Dialogs
{
    /// <summary>A dialog that stays open until it is disposed.</summary>
    public interface IMaterialModalPage : IDisposable
    {
    }

    public class MaterialDialog
    {
        public static MaterialDialog Instance { get; } = new MaterialDialog();

        /// <summary>A message with one button that closes it.</summary>
        public Task AlertAsync(string message, string title, string acknowledgementText,
            MaterialAlertDialogConfiguration configuration = null)
        {
            return Device.InvokeOnMainThreadAsync(() => MainPage().DisplayAlert(title, message, acknowledgementText));
        }

        /// <summary>Asks for a text; returns it, or null when dismissed.</summary>
        public Task<string> InputAsync(string title = null, string message = null, string inputText = null,
            string inputPlaceholder = "Enter input", string confirmingText = "Ok", string dismissiveText = "Cancel",
            MaterialInputDialogConfiguration configuration = null)
        {
            var maxLength = configuration?.InputMaxLength ?? -1;
            var keyboard = MaterialTextField.KeyboardFor(configuration?.InputType ?? MaterialTextFieldInputType.Default);
            return Device.InvokeOnMainThreadAsync(() => MainPage().DisplayPromptAsync(title, message,
                confirmingText, dismissiveText, inputPlaceholder, maxLength, keyboard, inputText ?? ""));
        }

        /// <summary>Shows a busy message until the returned dialog is disposed.</summary>
        public Task<IMaterialModalPage> LoadingDialogAsync(string message,
            MaterialLoadingDialogConfiguration configuration = null)
        {
            Console.WriteLine($"[loading] {message}");
            return Task.FromResult<IMaterialModalPage>(new LoadingDialog());
        }

        static Page MainPage()
        {
            return Application.Current?.MainPage
                ?? throw new InvalidOperationException("A dialog needs Application.Current.MainPage.");
        }

        sealed class LoadingDialog : IMaterialModalPage
        {
            public void Dispose()
            {
            }
        }
    }
}

namespace XF.Material.Forms.UI.Dialogs.Configurations
{
    /// <summary>Look of a loading dialog; kept, not drawn.</summary>
    public class MaterialLoadingDialogConfiguration
    {
        public Color BackgroundColor { get; set; }
        public float CornerRadius { get; set; }
        public Color ScrimColor { get; set; }
        public Color TintColor { get; set; }
        public Thickness Margin { get; set; }
        public string MessageFontFamily { get; set; }
        public Color MessageTextColor { get; set; }
    }

    public class MaterialAlertDialogConfiguration : MaterialLoadingDialogConfiguration
    {
        public bool ButtonAllCaps { get; set; }
        public string ButtonFontFamily { get; set; }
    }

    /// <summary>InputMaxLength and InputType apply to the prompt; the rest is kept, not drawn.</summary>
    public class MaterialInputDialogConfiguration : MaterialAlertDialogConfiguration
    {
        public int InputMaxLength { get; set; } = -1;
        public MaterialTextFieldInputType InputType { get; set; }
        public string InputPlaceholderFontFamily { get; set; }
        public string InputTextFontFamily { get; set; }
        public Color InputPlaceholderColor { get; set; }
        public Color InputTextColor { get; set; }
    }
}
