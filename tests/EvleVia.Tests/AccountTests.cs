/*
 * Drives the account screens end to end on the simulated phone and checks the results in the
 * screen text, the dialogs, secure storage, preferences and the backend store in Fixture.Store.
 * Each test signs in through a stored session and opens the account tab, then acts on pages by
 * typing into entries found by placeholder and tapping buttons or labels found by their text.
 * Dialog answers are given with Phone.Answer before the tap that brings the dialog up. Dialogs are
 * counted in the order they appear across the whole test. UI work goes through Phone.Run, and
 * waits go through Phone.WaitFor with a condition.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using EvleVia.Helpers;
using EvleVia.Resources;
using EvleVia.ViewModels;
using EvleVia.Views;
using EvleVia.Views.Popups;
using EvleVia.Views.WebViews;
using PhonePlatform;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace EvleVia.Tests
{
    public class AccountTests : AppTest
    {
        const string Email = "demo@evlevia.example";

        /// <summary>
        /// AppShell's private static flag, read and written by reflection. SignIn sets it to false
        /// before the app starts and to true once the new shell is MainPage, then waits until it
        /// reads false again.
        /// </summary>
        static readonly FieldInfo ShellPhoneCheckDue = typeof(AppShell).GetField("runOnce", BindingFlags.NonPublic | BindingFlags.Static);

        public AccountTests(AppFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Each read calls FindUser again, so assertions see the user as the store holds it at that
        /// moment.
        /// </summary>
        Backend.User Demo => Fixture.Store.FindUser(Email);

        /// <summary>
        /// Starts the app with a stored session and returns the shell the login sets. Its start
        /// runs the phone check, as the first shell of a new process does (shells of earlier tests
        /// still poll, so the check is made due only then).
        /// </summary>
        static AppShell SignIn()
        {
            SecureStorage.SetAsync(StorageConstants.EmailKey, Email).Wait();
            // demo1234 is also the password the password-change test puts back on the backend user
            // and expects to find kept in secure storage.
            SecureStorage.SetAsync(StorageConstants.PasswordKey, "demo1234").Wait();
            SecureStorage.SetAsync(StorageConstants.WebToken, "stored-token").Wait();
            // Cleared before the start so the shells of earlier tests, which still poll, do not
            // run the check. Only the handler below makes it due again.
            ShellPhoneCheckDue.SetValue(null, false);
            // Guards the handler so only this app's first AppShell makes the check due. Later
            // MainPage changes leave the flag alone.
            bool shown = false;
            Phone.Start(() =>
            {
                var app = new App();
                app.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(App.MainPage) && app.MainPage is AppShell && !shown)
                    {
                        shown = true;
                        ShellPhoneCheckDue.SetValue(null, true);
                    }
                };
                return app;
            });
            // Passing needs both conditions: the shell was shown, and the flag set to true in the
            // handler has since read false.
            Assert.True(Phone.WaitFor(() => shown && !(bool)ShellPhoneCheckDue.GetValue(null), 15000), "the shell did not show");
            // MainPage is read through Phone.Run, not directly from the test thread.
            return Phone.Run(() => (AppShell)Application.Current.MainPage);
        }

        /// <summary>Signs in and taps the account tab.</summary>
        static (AppShell, AccountPage) OpenAccount()
        {
            var shell = SignIn();
            Phone.Run(() => shell.GoToAsync("//main/account"));
            var page = WaitForPage<AccountPage>();
            // The page counts as open only once the view model holds the account info and has
            // stopped loading, so later screen reads see filled-in fields.
            Assert.True(Phone.WaitFor(() => Vm(page).UserAccountInfo != null && !Vm(page).AppLoading));
            return (shell, page);
        }

        static AccountViewModel Vm(Page page) => (AccountViewModel)page.BindingContext;

        /// <summary>Taps the button or the tappable label that shows <paramref name="text"/>.</summary>
        static void Tap(Page page, string text) => Phone.Run(() =>
        {
            // The first view in the page tree whose text matches is used: a Button or a Label.
            // With no match, view is null and the else branch fails the test with a
            // NullReferenceException.
            var view = Descendants<View>(page).FirstOrDefault(v => (v as Button)?.Text == text || (v as Label)?.Text == text);
            // A label is tapped by running the command of its first gesture recognizer, so it must
            // carry a TapGestureRecognizer.
            if (view is Button button)
                ((IButtonController)button).SendClicked();
            else
                ((TapGestureRecognizer)view.GestureRecognizers[0]).Command.Execute(null);
        });

        /// <summary>Types <paramref name="text"/> into the entry with this placeholder.</summary>
        static void Type(Page page, string placeholder, string text) =>
            Phone.Run(() => Descendants<Entry>(page).FirstOrDefault(x => x.Placeholder == placeholder).Text = text);

        static DialogRecord WaitForDialog(int count)
        {
            // The count is cumulative for the test: n = 3 waits for at least three dialogs and
            // returns the third, at index 2.
            Assert.True(Phone.WaitFor(() => Phone.Dialogs.Count >= count), $"dialog {count} not shown");
            return Phone.Run(() => Phone.Dialogs[count - 1]);
        }

        [Fact]
        public void ProfileEditsAreSavedOnYesAndRestoredOnCancel()
        {
            var (shell, page) = OpenAccount();
            string screen = Phone.ScreenText(page);
            // The stored profile is shown: name, surname, email, a masked password, the number
            // with its country code, the language and the app version.
            foreach (var text in new[] { "Demo", "Rider", Email, "••••••••", "+393471234567", TranslationResources.ChangeNumber, "English", Vm(page).AppVersionString })
                Assert.Contains(text, screen);
            // With nothing edited yet, the changed-data notice is absent.
            Assert.DoesNotContain(TranslationResources.AccountDataChanged, screen);

            Type(page, TranslationResources.Name, "Dema");
            // Editing the name alone sets ShouldSave. The true answer is given before the tap,
            // ready for the confirm dialog that tap opens.
            Assert.True(Phone.WaitFor(() => Vm(page).ShouldSave));
            Phone.Answer(true);
            Tap(page, TranslationResources.SaveData);
            // The confirm dialog title is the SaveData text followed by a question mark.
            Assert.Equal(TranslationResources.SaveData + "?", WaitForDialog(1).Title);
            // Yes saves: the flag clears, and App.UserInfo and the backend user both get the new
            // name.
            Assert.True(Phone.WaitFor(() => !Vm(page).ShouldSave && App.UserInfo.Name == "Dema"));
            Assert.Equal("Dema", Demo.Name);

            // Leaving the tab with a change asks too; Cancel puts the saved value back.
            Type(page, TranslationResources.Surname, "Rossi");
            // false answers the second dialog, which navigating to the vehicles tab raises while
            // the surname is unsaved.
            Phone.Answer(false);
            Phone.Run(() => shell.GoToAsync("//main/vehicles"));
            WaitForDialog(2);
            // The entry returns to the saved surname, and neither the backend nor App.UserInfo
            // ever got Rossi.
            Assert.True(Phone.WaitFor(() => !Vm(page).ShouldSave && !Phone.ScreenText(page).Contains("Rossi")));
            Assert.Equal("Rider", Demo.Surname);
            Assert.Equal("Rider", App.UserInfo.Surname);
        }

        [Fact]
        public void ItalianSwitchesTheTextsLiveAndIsKeptByTheServer()
        {
            var (_, page) = OpenAccount();
            // The first Picker on the page is taken as the language picker. Picking Italiano
            // changes the texts before anything is saved.
            Phone.Run(() => Descendants<Picker>(page).FirstOrDefault(_ => true).SelectedItem = "Italiano");
            Assert.True(Phone.WaitFor(() => Vm(page).ShouldSave));
            string screen = Phone.ScreenText(page);
            // XAML texts and texts set in code alike.
            foreach (var text in new[] { "Indirizzo email", "Assistenza", "Assicurazione bici", "Svuota cache", "Esci", "I dati del tuo account sono cambiati.", "Cambia numero" })
                Assert.Contains(text, screen);
            Phone.Answer(true);
            // The button and dialog texts are matched as Italian literals, since the screen now
            // shows them in Italian.
            Tap(page, "Salvare i dati");
            Assert.Equal("Salvare i dati?", WaitForDialog(1).Title);
            // Saving sends the language code it, and both the backend user and App.UserInfo keep
            // it.
            Assert.True(Phone.WaitFor(() => Demo.Language == "it" && !Vm(page).ShouldSave));
            Assert.Equal("it", App.UserInfo.Language);
            Assert.Contains("Esci", Phone.ScreenText(page));
        }

        [Fact]
        public void LogoutEndsTheSessionAndUnregistersThePush()
        {
            var (_, page) = OpenAccount();
            // The push registration must reach the backend first, or the check after logout could
            // pass with nothing having been removed.
            Assert.True(Phone.WaitFor(() => Fixture.Store.Smartphones.Any()));

            Tap(page, TranslationResources.Logout);
            WaitForPage<LoginPage>();
            Assert.True(Phone.WaitFor(() => !Fixture.Store.Smartphones.Any()));
            // Logout resets App.UserId to -1 and deletes the stored web token.
            Assert.Equal(-1, App.UserId);
            Assert.Null(SecureStorage.GetAsync(StorageConstants.WebToken).Result);

            // After a new start the login page still shows the email, but no user is signed in.
            StartApp();
            Assert.Contains(Email, Phone.ScreenText(WaitForPage<LoginPage>()));
            Assert.Equal(-1, App.UserId);
        }

        [Fact]
        public void PasswordChangeChecksTheEntriesThenLogsInWithTheNewPassword()
        {
            var (_, account) = OpenAccount();
            Tap(account, TranslationResources.ChangePassword);
            var page = WaitForPage<PasswordChangePage>();
            int n = 0;
            // Each entry pair must bring up its own error: too short first, then a mismatch. n
            // counts dialogs across the whole test.
            foreach (var (pass, confirm, error) in new[] { ("abc", "abc", TranslationResources.PassLengthError), ("newpass1", "newpass2", TranslationResources.PassMismatch) })
            {
                Type(page, TranslationResources.NewPassword, pass);
                Type(page, TranslationResources.ConfirmPassword, confirm);
                Tap(page, TranslationResources.Ok);
                Assert.Equal(error, WaitForDialog(++n).Message);
            }

            // The server takes the change only with the old password the phone keeps.
            Type(page, TranslationResources.ConfirmPassword, "newpass1");
            // With the backend password changed, the old password the phone sends no longer
            // matches. The server error follows, and the stored password is kept.
            Demo.Password = "changed-elsewhere";
            Tap(page, TranslationResources.Ok);
            Assert.Equal(TranslationResources.ServerError, WaitForDialog(++n).Title);
            Assert.Equal("demo1234", SecureStorage.GetAsync(StorageConstants.PasswordKey).Result);
            // Putting the old password back lets the next Ok succeed.
            Demo.Password = "demo1234";
            Tap(page, TranslationResources.Ok);
            Assert.Equal(TranslationResources.ChangePasswordDoneAlertText, WaitForDialog(++n).Message);
            var login = WaitForPage<LoginPage>();
            // Success leads to the login page, with the new password on both the backend and in
            // secure storage.
            Assert.Equal("newpass1", Demo.Password);
            Assert.Equal("newpass1", SecureStorage.GetAsync(StorageConstants.PasswordKey).Result);

            Tap(login, TranslationResources.SignIn);
            // Signing in with the new stored password reaches the shell as the demo user, with the
            // same 15000 wait as SignIn.
            Assert.True(Phone.WaitFor(() => Application.Current.MainPage is AppShell && App.UserId == Demo.UserId, 15000));
        }

        [Fact]
        public void PhoneNumberIsVerifiedWithTheSmsCodeAndRemovedWhenEmpty()
        {
            var (_, account) = OpenAccount();
            int n = 0;
            // A wrong code for one number comes first, then the right code for another. Each round
            // shows two dialogs: the SMS prompt and a result message.
            foreach (var right in new[] { false, true })
            {
                Tap(account, TranslationResources.ChangeNumber);
                var page = WaitForPage<PhoneNumberVerificationPage>();
                // The country prefix is preset to 39 (Italy).
                Assert.Contains("39 (Italy)", Phone.ScreenText(page));
                // The space in 333 1234567 does not matter: the number is stored as +393331234567.
                Type(page, TranslationResources.PhoneNumber, right ? "333 1234567" : "3330000000");
                // The person types the code of the SMS the server sent, or another one.
                Phone.Answer(new Func<object>(() =>
                {
                    // Runs when the prompt appears, so it reads the pin of the SMS just sent. The
                    // wrong answer is 0000, or 1111 when the pin is itself 0000.
                    var pin = Fixture.Store.SmsPins.Last().Pin;
                    return right ? pin : pin == "0000" ? "1111" : "0000";
                }));
                Tap(page, TranslationResources.Ok);
                Assert.Equal(TranslationResources.PhoneSmsVerificationTitle, WaitForDialog(++n).Title);
                Assert.Equal(right ? TranslationResources.PhoneVerificationOK : TranslationResources.PhoneVerificationError, WaitForDialog(++n).Message);
                WaitForPage<AccountPage>();
                // PhoneVerified is true only after the round with the right code.
                Assert.Equal(right, Demo.PhoneVerified);
            }
            Assert.Equal("+393331234567", Demo.PhoneNumber);
            // One SMS is sent per number tried, in the order the numbers were tried.
            Assert.Equal(new[] { "+393330000000", "+393331234567" }, Fixture.Store.SmsPins.Select(p => p.Phone));
            Assert.True(Phone.WaitFor(() => Phone.ScreenText(account).Contains("+393331234567")));

            Tap(account, TranslationResources.ChangeNumber);
            var removing = WaitForPage<PhoneNumberVerificationPage>();
            // An empty number removes it with no SMS and no dialog, as the final dialog count
            // confirms.
            Type(removing, TranslationResources.PhoneNumber, "");
            Tap(removing, TranslationResources.Ok);
            WaitForPage<AccountPage>();
            Assert.Null(Demo.PhoneNumber);
            // Once the number is removed, the account page asks for one again.
            Assert.True(Phone.WaitFor(() => Phone.ScreenText(account).Contains(TranslationResources.ProvideNumber)));
            Assert.Equal(n, Phone.Dialogs.Count);
        }

        [Fact]
        public void PhoneNumberChangesTheServerNeverGetsOrRefusesAreUndoneAndSaySo()
        {
            var (_, account) = OpenAccount();
            Tap(account, TranslationResources.ChangeNumber);
            var page = WaitForPage<PhoneNumberVerificationPage>();
            // The connection drops: the number is neither removed nor saved, and the page stays.
            Fixture.Store.DropPath = "/api/utenti/update";
            Type(page, TranslationResources.PhoneNumber, "");
            Tap(page, TranslationResources.Ok);
            // Emptying the number while updates are dropped gives the removal error and removes
            // nothing.
            Assert.Equal(TranslationResources.PhoneNumberRemoveError, WaitForDialog(1).Message);
            Type(page, TranslationResources.PhoneNumber, "333 1234567");
            Tap(page, TranslationResources.Ok);
            // Saving a new number under the same drop gives the generic server error.
            Assert.Equal(TranslationResources.ServerErr_ERROR, WaitForDialog(2).Message);
            Assert.Same(page, Phone.VisiblePage);
            // The page stays, loading has ended, and App.UserInfo still holds the old number.
            Assert.False(Phone.Run(() => ((BaseViewModel)page.BindingContext).AppLoading));
            Assert.Equal("+393471234567", App.UserInfo.PhoneNumber);

            // The number is saved but its SMS cannot be asked for.
            Fixture.Store.DropPath = "/api/utenti/phonenumbersend/en";
            // Ok is tapped again with the same typed number. Now the update goes through, but the
            // SMS request is dropped.
            Tap(page, TranslationResources.Ok);
            Assert.Equal(TranslationResources.ServerErr_ERROR, WaitForDialog(3).Message);
            WaitForPage<AccountPage>();
            // The backend keeps the new number even though the page was left without verification.
            Assert.Equal("+393331234567", Demo.PhoneNumber);

            // The session has ended elsewhere, so the server refuses the next number.
            Tap(account, TranslationResources.ChangeNumber);
            page = WaitForPage<PhoneNumberVerificationPage>();
            // Clearing every token leaves the session's token unknown to the store.
            Fixture.Store.Tokens.Clear();
            Type(page, TranslationResources.PhoneNumber, "333 7654321");
            Tap(page, TranslationResources.Ok);
            Assert.Equal(TranslationResources.ServerErr_ERROR, WaitForDialog(4).Message);
            Assert.Same(page, Phone.VisiblePage);
            Assert.Equal("+393331234567", App.UserInfo.PhoneNumber);
            // Four dialogs in all: each failure showed exactly one.
            Assert.Equal(4, Phone.Dialogs.Count);
        }

        [Fact]
        public void UnverifiedPhoneAlertOpensVerificationOrStaysAwayWhenAsked()
        {
            // An unverified number makes the phone check at sign-in bring up the alert popup.
            Demo.PhoneVerified = false;
            SignIn();
            var popup = WaitForPage<PhoneVerificationAlertPopupPage>();
            Assert.Contains(TranslationResources.CheckPhoneNumberVerifiedAlertText, Phone.ScreenText(popup));
            Tap(popup, TranslationResources.Yes);
            WaitForPage<PhoneNumberVerificationPage>();
            Assert.Empty(Phone.Run(() => PopupNavigation.Instance.PopupStack));
            // Yes opens the verification page, closes the popup and leaves the do-not-show
            // preference unset.
            Assert.False(Preferences.Get(StorageConstants.Settings_PhoneNumberNotVerifiedAlertDoNotShow, false));

            SignIn();
            popup = WaitForPage<PhoneVerificationAlertPopupPage>();
            // NoMoreAsk is tapped before NotNow closes the popup. The preference is then stored as
            // true.
            Tap(popup, TranslationResources.NoMoreAsk);
            Tap(popup, TranslationResources.NotNow);
            Assert.True(Phone.WaitFor(() => Phone.VisiblePage is not Rg.Plugins.Popup.Pages.PopupPage));
            Assert.True(Phone.WaitFor(() => Preferences.Get(StorageConstants.Settings_PhoneNumberNotVerifiedAlertDoNotShow, false)));

            SignIn();
            // With the preference set, a further sign-in shows no popup.
            Assert.Empty(Phone.Run(() => PopupNavigation.Instance.PopupStack));
        }

        [Fact]
        public void LinksCacheClearAndVersionTaps()
        {
            var (_, page) = OpenAccount();
            // Cleared so the log holds only this test's two link requests.
            DeviceRequests.Clear();
            Tap(page, TranslationResources.SupportTicket);
            // The answer is given before the insurance tap, whose alert must be confirmed before
            // the page opens.
            Phone.Answer(true);
            Tap(page, TranslationResources.BikeInsurance);
            Assert.Equal(TranslationResources.NeosuranceAlertMsg, WaitForDialog(1).Message);
            // The support link is logged first, then the insurance page, in tap order.
            Assert.True(Phone.WaitFor(() => DeviceRequests.Log.Count == 2));
            Assert.Contains(TranslationResources.SupportTicketUri, DeviceRequests.Log[0]);
            Assert.Contains(AppDefines.NeosurancePageUrl, DeviceRequests.Log[1]);

            // The app's temp folder is its own cache folder: only that is emptied.
            string cache = Path.Combine(FileSystem.AppDataDirectory, "cache");
            // TrimEnd drops a trailing slash from the temp path so it compares equal to the joined
            // cache path.
            Assert.Equal(cache, Path.GetTempPath().TrimEnd('/'));
            File.WriteAllText(Path.Combine(cache, "picture.jpg"), "x");
            Directory.CreateDirectory(Path.Combine(cache, "thumbs"));
            // A snapshot of app data taken before the clear. Exactly the same entries, the emptied
            // cache folder included, must remain after it.
            var kept = Directory.GetFileSystemEntries(FileSystem.AppDataDirectory);
            Tap(page, TranslationResources.ClearCache);
            Assert.Empty(Directory.EnumerateFileSystemEntries(cache));
            Assert.Equal(kept, Directory.GetFileSystemEntries(FileSystem.AppDataDirectory));

            // Cleared so that a phone with the stored push token can be in the store afterwards
            // only if it was sent again during the taps below.
            Fixture.Store.Smartphones.Clear();
            string version = Phone.Run(() => Vm(page).AppVersionString);
            for (int i = 0; i < 3; i++)
                Tap(page, version);
            // Three taps bring no new dialog within 500. The fourth brings the push token alert.
            Assert.False(Phone.WaitFor(() => Phone.Dialogs.Count > 1, 500));
            Tap(page, version);
            var alert = WaitForDialog(2);
            Assert.Equal("Push Token", alert.Title);
            string token = SecureStorage.GetAsync(StorageConstants.PushTokenKey).Result;
            Assert.Contains(token, alert.Message);
            Assert.Contains(Fixture.Store.Smartphones, p => p.Token == token);

            // The insurance web page is pushed directly as a modal to check its URL and its Close
            // button.
            Phone.Run(() => Application.Current.MainPage.Navigation.PushModalAsync(new NeosuranceWebviewPage()));
            var web = WaitForPage<NeosuranceWebviewPage>();
            Assert.Equal(AppDefines.NeosurancePageUrl, Phone.Run(() => ((UrlWebViewSource)Descendants<WebView>(web).FirstOrDefault(_ => true).Source).Url));
            Tap(web, TranslationResources.Close);
            WaitForPage<AccountPage>();
        }
    }
}
