/*
 * Backs a forgotten-password screen where the user fills an email and new password into a
 * PasswordRecoveryRequest bound to the view. ChangePasswordAsync checks the fields locally, writes
 * the current app language onto the request and sends it. On an "OK" result it informs the user
 * and pops back; otherwise server errors go through the shared error alerts. Loading state is
 * reset on every exit path.
 */
using System;
using System.Windows.Input;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.Services;
using Xamarin.Forms;

namespace EvleVia.ViewModels
{
	public class PasswordRecoveryViewModel : BaseViewModel
	{
		/// <summary>
		/// Created in the constructor so bindings never see null; the bound view fills it in place
		/// and the same object is sent.
		/// </summary>
		private PasswordRecoveryRequest passwordRequest;
		public PasswordRecoveryRequest PasswordRequest { get => passwordRequest; set => SetProperty(ref passwordRequest, value); }

		private bool hidePass = true;
		public bool HidePass
		{
			get => hidePass;
			set
			{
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
		public ICommand ChangePasswordCommand { get; private set; }
		public ICommand ChangeShowHideCommand { get; private set; }

		public PasswordRecoveryViewModel()
		{
			Title = "Password Recovery";
			// Runs the setter so the initial icon is loaded.
			HidePass = true;
			ChangeShowHideCommand = new Command(() =>
			{
				HidePass = !HidePass;
			});

			PasswordRequest = new PasswordRecoveryRequest();
			ChangePasswordCommand = new Command(async () =>
			{
				await ChangePasswordAsync();
			});
		}

		private async System.Threading.Tasks.Task ChangePasswordAsync()
		{
			// Checks run in order, required fields, then length, then email shape, and the first
			// failing one shows its alert and stops.
			if (string.IsNullOrWhiteSpace(PasswordRequest.Email) || string.IsNullOrWhiteSpace(PasswordRequest.NewPassword))
			{
				AppLoading = false;
				await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.FillBothEmailPass, TranslationResources.Retry);
				return;
			}
			if (PasswordRequest.NewPassword.Length < 6)
			{
				AppLoading = false;
				await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.PassLengthError, TranslationResources.Retry);
				return;
			}
			// Only requires "@" and "." somewhere in the text, so "a.b@c" passes.
			if (!PasswordRequest.Email.Contains("@") || !PasswordRequest.Email.Contains("."))
			{
				AppLoading = false;
				await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.CheckEmailFormat, TranslationResources.Retry);
				return;
			}
			// Written onto the shared request object before each send.
			PasswordRequest.Language = AppLanguageService.GetCurrentLanguage();
			try
			{
				var restApi = App.RestCreateService();
				AppLoading = true;
				var res = await restApi.PasswordRecovery(PasswordRequest);
				AppLoading = false;
				if (res != null)
				{
					// Case-insensitive substring match, as in the password change flow.
					if (res.result.ToUpper().Contains("OK"))
					{
						await PageServiceVm.DisplayAlert(TranslationResources.RequestSent, TranslationResources.ChangePasswordAlertText, TranslationResources.Ok);
						// PopAsync leaves a root page in place, so if this screen is the root it
						// stays shown.
						await PageServiceVm.PopAsync();
					}
					else
					{
						if (res != null)
						{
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
				await PageServiceVm.DisplayAlert(TranslationResources.ServerError, TranslationResources.ServerErr_ERROR, TranslationResources.Cancel);
			}
			catch (Exception)
			{
				await PageServiceVm.DisplayAlert(TranslationResources.ServerError, TranslationResources.ServerErr_ERROR, TranslationResources.Cancel);
			}
			finally
			{
				// Clears loading even when the request throws before AppLoading was reset above.
				AppLoading = false;
			}
		}
	}
}
