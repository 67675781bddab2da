using EvleVia.Models;

namespace EvleVia.ViewModels
{
    /// <summary>
    /// Base of every view model: change notification, a title, the loading flag and the page
    /// service used for dialogs and navigation.
    /// </summary>
    public class BaseViewModel : BaseModel
    {
        public IPageService PageServiceVm { get; } = new PageService();

        string title = string.Empty;
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        bool appLoading;
        public bool AppLoading
        {
            get => appLoading;
            set => SetProperty(ref appLoading, value);
        }
    }
}
