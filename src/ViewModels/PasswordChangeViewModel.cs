/*
 * Backs a password change form with two entries, show/hide toggles and OK/Cancel commands. OK
 * first checks both entries locally, at least six characters each and equal, then sends the new
 * password with the old one read from SecureStorage to the REST service. On an "OK" result it
 * saves the new password, tells the user, logs out and replaces the root page with a login page;
 * other results go to the shared server error alerts. AppLoading is set around the request and
 * cleared in finally.
 */
using System;
using System.Windows.Input;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.Services;
using EvleVia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EvleVia.ViewModels
{
	public class PasswordChangeViewModel : BaseViewModel
	{
		private string pass;
		public string Pass { get => pass; set => SetProperty(ref pass, value); }
		private string confirm;
		public string Confirm { get => confirm; set => SetProperty(ref confirm, value); }

		/// <summary>
		/// Starts true so the entry is masked; the setter also picks the matching icon resource.
		/// </summary>
		private bool hidePass = true;
		public bool HidePass
		{
			get => hidePass;
			set
			{
				// The icon update does not depend on SetProperty's result, so assigning the same
				// value still refreshes the icon.
				SetProperty(ref hidePass, value);
				if (value)
				{
					HideIcon = (string)ResourcesHelpers.GetResourceValue("PassHideIcon");
				}
				else
				{
					HideIcon = (string)ResourcesHelpers.GetResourceValue("PassShowIcon");
				}
			}
		}
		private string hideIcon;
		public string HideIcon
		{
			get => hideIcon;
			private set => SetProperty(ref hideIcon, value);
		}

		private bool hideConfirmPass = true;
		public bool HideConfirmPass
		{
			get => hideConfirmPass;
			set
			{
				SetProperty(ref hideConfirmPass, value);
				if (value)
				{
					HideConfirmIcon = (string)ResourcesHelpers.GetResourceValue("PassHideIcon");
				}
				else
				{
					HideConfirmIcon = (string)ResourcesHelpers.GetResourceValue("PassShowIcon");
				}
			}
		}
		private string hideConfirmIcon;
		public string HideConfirmIcon
		{
			get => hideConfirmIcon;
			private set => SetProperty(ref hideConfirmIcon, value);
		}

		public ICommand OkCommand { get; private set; }
		public ICommand CancelCommand { get; private set; }

		public ICommand ChangeShowHideCommand { get; private set; }
		public ICommand ChangeShowHideConfirmCommand { get; private set; }

		public PasswordChangeViewModel()
		{
			Title = "Password change";
			// Reassigning the defaults runs the setters, which loads both icons; the field
			// initializers alone leave the icons null.
			HidePass = true;
			HideConfirmPass = true;
			ChangeShowHideCommand = new Command(() =>
			{
				HidePass = !HidePass;
			});

			ChangeShowHideConfirmCommand = new Command(() =>
			{
				HideConfirmPass = !HideConfirmPass;
			});

			OkCommand = new Command(async () =>
			{
				// Null entries count as length 0; for example Pass "abc12" (5 characters) fails
				// here while "abc123" passes.
				if ((Pass?.Length ?? 0) < 6 || (Confirm?.Length ?? 0) < 6)
				{
					await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.PassLengthError, TranslationResources.Retry);
					return;
				}
				if (Pass != Confirm)
				{
					await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.PassMismatch, TranslationResources.Retry);
					return;
				}
				try
				{
					var restApi = App.RestCreateService();
					AppLoading = true;
					// The old password is read from secure storage under PasswordKey and blocked
					// on with Result before the request is built.
					var res = await restApi.PasswordChange(new ChangePasswordRequest() { NewPassword = this.Pass, OldPassword = SecureStorage.GetAsync(StorageConstants.PasswordKey).Result });
					AppLoading = false;
					if (res != null)
					{
						// Case-insensitive substring match, so "ok" or "Status: OK" both count as
						// success.
						if (res.result.ToUpper().Contains("OK"))
						{
							// The stored password is replaced only after the server confirms, so a
							// failed request leaves the saved value unchanged.
							await SecureStorage.SetAsync(StorageConstants.PasswordKey, this.Pass);
							await PageServiceVm.DisplayAlert(TranslationResources.RequestSent, TranslationResources.ChangePasswordDoneAlertText, TranslationResources.Ok);
							restApi.LogoutApp(false);
							Application.Current.Quit();
							PageServiceVm.AppChangeMainPage(new NavigationPage(new LoginPage()));
							await PageServiceVm.GoToRootAsync();
						}
						else
						{
							if (res != null)
							{
								// The error text falls back to result when error is blank; if the
								// shared helper does not handle it, a generic alert shows both raw
								// fields.
								var error = res.error;
								if (string.IsNullOrWhiteSpace(error))
								{
									error = res.result;
								}

								if (!await ServerCommonErrorsAlerts.DisplayCommonErrorAlert(error, "", TranslationResources.Cancel))
								{
									await PageServiceVm.DisplayAlert(TranslationResources.ServerError, TranslationResources.ServerError + ": " + res.error + " - " + res.result, TranslationResources.Cancel);
								}
							}
						}
					}
				}
				catch (NullReferenceException)
				{
					// Any exception, including a NullReferenceException from a response with a
					// null result, ends in the same generic server error alert.
					await PageServiceVm.DisplayAlert(TranslationResources.ServerError, TranslationResources.ServerErr_ERROR, TranslationResources.Cancel);
				}
				catch (Exception)
				{
					await PageServiceVm.DisplayAlert(TranslationResources.ServerError, TranslationResources.ServerErr_ERROR, TranslationResources.Cancel);
				}
				finally
				{
					// Clears loading even when the request throws before AppLoading was reset
					// above.
					AppLoading = false;
				}
			});

			CancelCommand = new Command(async () =>
			{
				// Cancel only dismisses the modal; nothing is sent.
				await PageServiceVm.PopModalAsync();
			});
		}
	}
}
