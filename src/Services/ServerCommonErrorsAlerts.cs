/*
 * Maps known error codes returned by the server to localized alert messages and shows the matching
 * one. A single call creates a PageService and compares errorString against fixed codes with an
 * exact, case-sensitive switch. For a match it awaits DisplayAlert. It returns true only when an
 * alert was shown, so a caller that gets false can show its own message for codes not listed here.
 */
using System;
using System.Threading.Tasks;
using EvleVia.Resources;
using EvleVia.ViewModels;

namespace EvleVia.Services
{
    public static class ServerCommonErrorsAlerts
    {
        /// <summary>
        /// Blank or whitespace-only title and cancel text fall back to
        /// TranslationResources.ServerError and TranslationResources.Ok.
        /// </summary>
        public static async Task<bool> DisplayCommonErrorAlert(string errorString, string title = "", string cancelText = "")
        {
            string tmpTitle = title;
            if (string.IsNullOrWhiteSpace(tmpTitle))
                tmpTitle = TranslationResources.ServerError;

            string tmpCancelText = cancelText;
            if (string.IsNullOrWhiteSpace(tmpCancelText))
                tmpCancelText = TranslationResources.Ok;

            bool commonErrorFound = false;

            // Check common errors
            var pageService = new PageService();
            // A null errorString matches no case and lands in default, as does any code with
            // different casing or spacing, such as "auth" instead of "AUTH".
            switch (errorString)
            {
                //
                //  Login errors
                //
                case "ServerErr_UserNotFound":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_UserNotFound, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "ServerErr_WrongPassword":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_WrongPassword, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "AUTH":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_AUTH, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "AUTHINVALID":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_AUTHINVALID, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "PENDING":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_PENDING, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "USER DISATTIVATO":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_USER_DISATTIVATO, tmpCancelText);
                    commonErrorFound = true;
                    break;
                //
                //  Device errors
                //
                case "INVALID DEVICE":
                    // This case ignores the title argument and uses its own localized title, while
                    // its cancel text still follows the usual fallback.
                    await pageService.DisplayAlert(TranslationResources.ServerErr_INVALID_DEVICE_title, TranslationResources.ServerErr_INVALID_DEVICE, tmpCancelText);
                    commonErrorFound = true;
                    break;
                // Matched only as this exact string with its suffix; it never falls into the plain
                // INVALID DEVICE case above.
                case "INVALID DEVICE - (Preaccoppiare)":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_INVALID_DEVICE_Preaccoppiare, tmpCancelText);
                    commonErrorFound = true;
                    break;

                //
                //  Resistration errors
                //
                case "GENERIC ERROR":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_GENERIC_ERROR, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "ERR-AUTH":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_ERR_AUTH, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "ERR-MAIL":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_ERR_MAIL, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "ERR-DB":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_ERR_DB, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "ERR-DUPLICATE":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_ERR_DUPLICATE, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "ERR-NOTFOUND":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_NOTFOUND, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "ERRORE PUT":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_ERRORE_PUT, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "ERRORE GIA PRESENTE TOKEN":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_ERRORE_GIA_PRESENTE_TOKEN, tmpCancelText);
                    commonErrorFound = true;
                    break;
                case "Errore update":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_ERRORE_UPDATE, tmpCancelText);
                    commonErrorFound = true;
                    break;
                // Only the lowercase code matches; "Error" or "ERROR" goes to default.
                case "error":
                    await pageService.DisplayAlert(tmpTitle, TranslationResources.ServerErr_ERROR, tmpCancelText);
                    commonErrorFound = true;
                    break;
                default:
                    // Unknown codes show nothing and return false.
                    commonErrorFound = false;
                    break;
            }
            return commonErrorFound;
        }
    }
}
