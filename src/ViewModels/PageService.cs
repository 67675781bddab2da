/*
 * Wraps Xamarin.Forms navigation and dialogs so view models can show alerts, push and pop pages
 * and swap the root page without touching UI objects themselves. Most members run their work on
 * the main thread with Device.InvokeOnMainThreadAsync and then choose a navigation target: the
 * current Shell when one exists, otherwise the navigation of Application.Current.MainPage. The pop
 * methods check stack counts first and swallow any exception, so popping an empty stack or a
 * failed pop does nothing. The class has no fields; each call reads the application and shell as
 * they are when it runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EvleVia.ViewModels
{
	public class PageService : IPageService
	{
		/// <summary>
		/// True only when the root page is a Shell; a NavigationPage or any other root gives false.
		/// </summary>
		public bool RootPageIsShell()
		{
			if (Application.Current.MainPage is Shell)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Two-button alert whose task yields true when the ok button is tapped and false for
		/// cancel.
		/// </summary>
		public async Task<bool> DisplayAlert(string title, string message, string ok, string cancel)
		{
			return await Device.InvokeOnMainThreadAsync(async () => await Application.Current.MainPage.DisplayAlert(title, message, ok, cancel));
		}

		public async Task DisplayAlert(string title, string message, string cancel)
		{
			await Device.InvokeOnMainThreadAsync(async () => await Application.Current.MainPage.DisplayAlert(title, message, cancel));
		}

		/// <summary>
		/// Yields the text of the tapped button; destruction may be left null to omit that button.
		/// </summary>
		public async Task<string> DisplayActionSheet(string title, string cancel, string destruction = null, params string[] buttons)
		{
			return await Device.InvokeOnMainThreadAsync(async () => await Application.Current.MainPage.DisplayActionSheet(title, cancel, destruction, buttons));
		}

		/// <summary>
		/// Shell.Current takes priority over MainPage; if neither offers navigation the page is not
		/// pushed and no error is raised.
		/// </summary>
		public async Task PushAsync(Page page, bool animated = true)
		{
			await Device.InvokeOnMainThreadAsync(async () =>
			{
				if (Shell.Current != null)
				{
					await Shell.Current.Navigation.PushAsync(page, animated);
				}
				else if (Application.Current.MainPage.Navigation != null)
				{
					await Application.Current.MainPage.Navigation.PushAsync(page, animated);
				}
			});
		}

		public async Task PushModalAsync(Page page)
		{
			await Device.InvokeOnMainThreadAsync(async () =>
			{
				if (Shell.Current != null)
				{
					await Shell.Current.Navigation.PushModalAsync(page);
				}
				else if (Application.Current.MainPage.Navigation != null)
				{
					await Application.Current.MainPage.Navigation.PushModalAsync(page);
				}
			});
		}

		/// <summary>
		/// Unlike the other push methods, this runs on the calling thread and always uses
		/// MainPage's navigation, even under Shell.
		/// </summary>
		public async Task PushRgPopupAsync(PopupPage popup)
		{
			var task = new List<Task>();

			var popupTask = Application.Current.MainPage.Navigation.PushPopupAsync(popup);
			task.Add(popupTask);

			await Task.WhenAll(task);
		}

		/// <summary>
		/// Reference search of the page's own modal stack, so a page pushed with PushAsync rather
		/// than modally gives false.
		/// </summary>
		public bool IsModal(Page page)
		{
			for (int i = 0; i < page.Navigation.ModalStack.Count; i++)
			{
				if (page == page.Navigation.ModalStack[i])
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Each pop is awaited before the count is read again, so the loop sees the shrunken stack
		/// and ends once it is empty.
		/// </summary>
		public async Task ClearModalStack()
		{
			await Device.InvokeOnMainThreadAsync(async () =>
			{
				if (Shell.Current != null)
				{
					while (Shell.Current.Navigation.ModalStack.Count > 0)
					{
						await Shell.Current.Navigation.PopModalAsync();
					}
				}
				else if (Application.Current.MainPage.Navigation != null)
				{
					while (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
					{
						await Application.Current.MainPage.Navigation.PopModalAsync();
					}
				}
			});
		}

		/// <summary>
		/// Pops only when more than one page is on the stack, so the root page stays; this runs on
		/// the calling thread.
		/// </summary>
		public async Task PopAsync()
		{
			try
			{
				if (Shell.Current != null)
				{
					if (Shell.Current.Navigation.NavigationStack.Count > 1)
					{
						await Shell.Current.Navigation.PopAsync();
					}
				}
				else if (Application.Current.MainPage.Navigation != null)
				{
					if (Application.Current.MainPage.Navigation.NavigationStack.Count > 1)
					{
						await Application.Current.MainPage.Navigation.PopAsync();
					}
				}
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// Unlike PopAsync, a single remaining modal page is popped, since the modal stack has no
		/// root to keep.
		/// </summary>
		public async Task PopModalAsync()
		{
			try
			{
				if (Shell.Current != null)
				{
					if (Shell.Current.Navigation.ModalStack.Count >= 1)
					{
						await Shell.Current.Navigation.PopModalAsync();
					}
				}
				else if (Application.Current.MainPage.Navigation != null)
				{
					if (Application.Current.MainPage.Navigation.ModalStack.Count >= 1)
					{
						await Application.Current.MainPage.Navigation.PopModalAsync();
					}
				}
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// The null-conditional checks let this run when neither Shell nor MainPage exists; errors
		/// such as no open popup are swallowed.
		/// </summary>
		public async Task PopRgPopupAsync()
		{
			try
			{
				if (Shell.Current?.Navigation != null)
				{
					await Shell.Current.Navigation.PopPopupAsync();
				}
				else if (Application.Current?.MainPage?.Navigation != null)
				{
					await Application.Current?.MainPage?.Navigation?.PopPopupAsync();
				}
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// Under Shell this jumps to the absolute "//main" route; otherwise it pops MainPage's
		/// stack back to its root.
		/// </summary>
		public async Task GoToRootAsync()
		{
			await Device.InvokeOnMainThreadAsync(async () =>
			{
				if (Shell.Current != null)
				{
					await Shell.Current.GoToAsync("//main");
				}
				else if (Application.Current.MainPage.Navigation != null)
				{
					await Application.Current.MainPage.Navigation.PopToRootAsync();
				}
			});
		}

		/// <summary>
		/// An empty route falls back to "//main"; without a Shell nothing happens.
		/// </summary>
		public async Task GoToShellRouteAsync(string route = "")
		{
			await Device.InvokeOnMainThreadAsync(async () =>
			{
				var destination = route;
				if (destination == "")
				{
					destination = "//main";
				}

				if (Shell.Current != null)
				{
					await Shell.Current.GoToAsync(destination);
				}
			});
		}

		/// <summary>
		/// The swap is only queued on the main thread, so MainPage may not have changed yet when
		/// this returns.
		/// </summary>
		public void AppChangeMainPage(Page page)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				Application.Current.MainPage = page;
			});
		}
	}
}
