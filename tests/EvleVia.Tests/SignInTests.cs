/*
 * Drives the app's sign-in screens end to end and checks each outcome in three places: the visible
 * page and dialogs, the fake server's state in Fixture.Store, and the values left in
 * SecureStorage. Login, OpenRegistration and Recover start the app, wait for the first page and
 * set view-model properties or control values inside Phone.Run before executing a command. The
 * tests then poll with WaitForPage and Phone.WaitFor. NextAlert reads the first dialog. Text
 * resolves a resource name in the culture active at that moment, so expected messages follow the
 * language that a sign-in has applied.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using EvleVia.Helpers;
using EvleVia.Resources;
using EvleVia.ViewModels;
using EvleVia.Views;
using PhonePlatform;
using Xamarin.Essentials;
using Xamarin.Forms;
using XF.Material.Forms.UI;
using Xunit;

namespace EvleVia.Tests
{
    public class SignInTests : AppTest
    {
        public SignInTests(AppFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Blocks on the async read. The tests treat a null result as "nothing stored under this
        /// key".
        /// </summary>
        static string Stored(string key) => SecureStorage.GetAsync(key).Result;

        /// <summary>
        /// Looks the key up in TranslationResources.Culture rather than a fixed culture, so after
        /// the Italian account signs in the expected texts are the Italian ones.
        /// </summary>
        static string Text(string key) => TranslationResources.ResourceManager.GetString(key, TranslationResources.Culture);

        /// <summary>
        /// Returns as soon as the login command has been executed, without waiting for its result.
        /// Callers wait for the page or alert they expect. Pass started: true when the app was
        /// already launched through Phone.Start, so StartApp does not launch it a second time.
        /// </summary>
        static LoginPage Login(string email, string password, bool started = false)
        {
            if (!started)
                StartApp();
            var page = WaitForPage<LoginPage>();
            var viewModel = (LoginViewModel)page.BindingContext;
            Phone.Run(() =>
            {
                viewModel.UserEmail = email;
                viewModel.Pass = password;
                viewModel.LoginCommand.Execute(null);
            });
            return page;
        }

        /// <summary>Waits for the first dialog and returns its message.</summary>
        static string NextAlert()
        {
            // Only the first dialog is read, so each test expects the alert it checks to be the
            // first one shown since the app started.
            Assert.True(Phone.WaitFor(() => Phone.Dialogs.Count > 0), "no alert shown");
            return Phone.Dialogs[0].Message;
        }

        [Fact]
        public void LoginStoresTheSessionAppliesTheLanguageAndShowsTheVehicles()
        {
            // This second account is expected to resolve to user id 1002 with the language "it",
            // as the assertions below check.
            Login("other@evlevia.example", "other1234");

            var list = WaitForPage<DevicesPage>();
            Assert.IsType<AppShell>(Phone.Run(() => Application.Current.MainPage));
            Assert.Equal("//main/vehicles", Phone.Run(() => Shell.Current.CurrentState.Location.OriginalString));
            Assert.Equal("other@evlevia.example", App.UserInfo.WebapiEmail);
            Assert.Equal("it", TranslationResources.Culture.Name);
            // Fixture.Store.Tokens maps each token issued by the server to its user id, so this
            // proves the stored token is the one issued for user 1002.
            Assert.Equal(1002, Fixture.Store.Tokens[Stored(StorageConstants.WebToken)]);
            Assert.Equal("1002", Stored(StorageConstants.UserId));
            Assert.Equal("other@evlevia.example", Stored(StorageConstants.EmailKey));
            Assert.Equal("other1234", Stored(StorageConstants.PasswordKey));

            // The XAML texts follow the account's language as well as those set in code.
            Assert.Contains("Aggiungi dispositivo", Phone.ScreenText(list));
            Assert.Contains("Protezione disattivata", Phone.ScreenText(list));
        }

        /// <summary>
        /// Cases: an empty email, an email with no dot in its domain, an unknown user, and the demo
        /// user with a wrong password. Each maps to the resource name of the alert it must show.
        /// </summary>
        [Theory]
        [InlineData("", "demo1234", nameof(TranslationResources.FillBothEmailPass))]
        [InlineData("demo@evlevia", "demo1234", nameof(TranslationResources.CheckEmailFormat))]
        [InlineData("nobody@evlevia.example", "demo1234", nameof(TranslationResources.ServerErr_UserNotFound))]
        [InlineData("demo@evlevia.example", "demo4321", nameof(TranslationResources.ServerErr_WrongPassword))]
        public void LoginMistakesShowTheirAlertAndKeepTheLoginPage(string email, string password, string message)
        {
            var page = Login(email, password);

            Assert.Equal(Text(message), NextAlert());
            Assert.Equal(Text(nameof(TranslationResources.LoginError)), Phone.Dialogs[0].Title);
            Assert.Same(page, Phone.VisiblePage);
            // A failed sign-in leaves no token on the phone and none issued on the server.
            Assert.Null(Stored(StorageConstants.WebToken));
            Assert.Empty(Fixture.Store.Tokens);
        }

        /// <summary>
        /// A null path corrupts the storage file; the given path makes the fake server drop the
        /// token verification request.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("/api/token/verify")]
        public void ASignInThePhoneCannotFinishSaysSoOnTheLoginPage(string droppedPath)
        {
            // Secure storage that cannot be read once the app is built (the start still gives the
            // login page), or the connection lost while the user is fetched.
            Fixture.Store.DropPath = droppedPath;
            Phone.Start(() =>
            {
                var app = new App();
                // The file is overwritten only after new App() has run, so construction still
                // succeeds and only later storage reads meet the truncated JSON.
                if (droppedPath == null)
                    File.WriteAllText(Path.Combine(FileSystem.AppDataDirectory, "securestorage.json"), "{");
                return app;
            });
            var page = Login("demo@evlevia.example", "demo1234", started: true);

            // Both failures end in the same generic server error alert, under the login error
            // title.
            Assert.Equal(Text(nameof(TranslationResources.ServerErr_ERROR)), NextAlert());
            Assert.Equal(Text(nameof(TranslationResources.LoginError)), Phone.Dialogs[0].Title);
            Assert.Same(page, Phone.VisiblePage);
        }

        static RegisterPage OpenRegistration()
        {
            StartApp();
            var login = WaitForPage<LoginPage>();
            Phone.Run(() => ((LoginViewModel)login.BindingContext).RegisterCommand.Execute(null));
            return WaitForPage<RegisterPage>();
        }

        [Fact]
        public void RegistrationCreatesTheAccountStoresTheCredentialsAndGoesBack()
        {
            var page = OpenRegistration();
            // Clears the log so it holds only the requests made by the registration page's links.
            DeviceRequests.Clear();
            Phone.Run(() =>
            {
                // Fields are filled by position: name, surname, email, password, confirmation.
                var fields = Descendants<MaterialTextField>(page).ToList();
                string[] values = { "Anna", "Verdi", "anna@evlevia.example", "secret1", "secret1" };
                for (int i = 0; i < values.Length; i++)
                    fields[i].Text = values[i];
                // The page's only picker is set to its second entry. The account is later expected
                // to carry the language "it".
                Descendants<Picker>(page).Single().SelectedIndex = 1;
                // Turns on every switch on the page, so all acceptance flags are set.
                foreach (var toggle in Descendants<Switch>(page))
                    toggle.IsToggled = true;
                // Every tap on the page but the back label: show/hide twice, the three links.
                foreach (var tap in Descendants<Label>(page).SelectMany(l => l.GestureRecognizers.OfType<TapGestureRecognizer>()).Where(t => t.Command != null))
                    tap.Command.Execute(null);
                // Each of the two show/hide taps switched one password field to plain text.
                Assert.Equal(MaterialTextFieldInputType.Text, fields[3].InputType);
                Assert.Equal(MaterialTextFieldInputType.Text, fields[4].InputType);
                // The page's single button submits the registration.
                Descendants<Button>(page).Single().Command.Execute(null);
            });

            var login = WaitForPage<LoginPage>();
            Assert.Equal(Text(nameof(TranslationResources.RegistrationEmailAlertText)), NextAlert());
            var user = Fixture.Store.FindUser("anna@evlevia.example");
            Assert.Equal(("Anna", "Verdi", "secret1", "it"), (user.Name, user.Surname, user.Password, user.Language));
            // Each of the three link taps made one device request, whose last path segment names
            // the document it opened, in tap order.
            Assert.Equal(new[] { "license", "privacy", "support" }, DeviceRequests.Log.Select(r => r.Split('/').Last()));

            // The activation link of the e-mail is opened; the stored credentials then sign in.
            new HttpClient().GetAsync(Fixture.Store.Mails.Single().Link).Result.EnsureSuccessStatusCode();
            // No credentials are typed here. The login view model is expected to already hold
            // those stored by the registration.
            Phone.Run(() => ((LoginViewModel)login.BindingContext).LoginCommand.Execute(null));
            Assert.True(Phone.WaitFor(() => App.UserInfo?.WebapiEmail == "anna@evlevia.example", 15000));
        }

        /// <summary>
        /// Cases: mismatched passwords, a three-letter password, an empty name, an email with no
        /// dot in its domain, unaccepted terms, and the demo account's email in other letter case,
        /// which the server refuses with the generic error.
        /// </summary>
        [Theory]
        [InlineData("Anna", "anna@evlevia.example", "secret1", "secret2", true, nameof(TranslationResources.PassMismatch))]
        [InlineData("Anna", "anna@evlevia.example", "abc", "abc", true, nameof(TranslationResources.PassLengthError))]
        [InlineData("", "anna@evlevia.example", "secret1", "secret1", true, nameof(TranslationResources.FillBothNameSurname))]
        [InlineData("Anna", "anna@evlevia", "secret1", "secret1", true, nameof(TranslationResources.CheckEmailFormat))]
        [InlineData("Anna", "anna@evlevia.example", "secret1", "secret1", false, nameof(TranslationResources.AcceptanceErrorText))]
        [InlineData("Anna", "Demo@evlevia.example", "secret1", "secret1", true, nameof(TranslationResources.ServerErr_ERROR))]
        public void RegistrationMistakesShowTheirAlertAndCreateNoAccount(string name, string email, string password, string confirm, bool accepted, string message)
        {
            var page = OpenRegistration();
            var viewModel = (RegisterViewModel)page.BindingContext;
            // Users counted before registering, so the test can prove that no account was added.
            int users = Fixture.Store.Users.Count;
            Phone.Run(() =>
            {
                viewModel.UserRegistrationInfo.Name = name;
                viewModel.UserRegistrationInfo.Surname = "Verdi";
                viewModel.UserRegistrationInfo.WebapiEmail = email;
                viewModel.Pass = password;
                viewModel.PassConfirm = confirm;
                // Both acceptance flags take the same value, so one false case covers them
                // together.
                viewModel.EndUserLicenseFlag = viewModel.PrivacyAccepted = accepted;
                viewModel.RegisterCommand.Execute(null);
            });

            Assert.Equal(Text(message), NextAlert());
            Assert.Same(page, Phone.VisiblePage);
            Assert.Equal(users, Fixture.Store.Users.Count);
            // Guards the case-differing email: the existing demo account must not be overwritten.
            Assert.Equal("demo1234", Fixture.Store.FindUser("demo@evlevia.example").Password);
            Assert.Null(Stored(StorageConstants.EmailKey));
        }

        /// <summary>
        /// Fills the recovery form by position: email first, then the new password.
        /// </summary>
        static PasswordRecoveryPage Recover(string email, string password)
        {
            StartApp();
            var login = WaitForPage<LoginPage>();
            Phone.Run(() => ((LoginViewModel)login.BindingContext).PasswordRecoveryCommand.Execute(null));
            var page = WaitForPage<PasswordRecoveryPage>();
            Phone.Run(() =>
            {
                var fields = Descendants<MaterialTextField>(page).ToList();
                fields[0].Text = email;
                fields[1].Text = password;
                Descendants<Button>(page).Single().Command.Execute(null);
            });
            return page;
        }

        [Fact]
        public void PasswordRecoverySetsTheNewPasswordOfAKnownEmail()
        {
            Recover("demo@evlevia.example", "renewed1");

            Assert.Equal(Text(nameof(TranslationResources.ChangePasswordAlertText)), NextAlert());
            WaitForPage<LoginPage>();
            // The fake server now holds the new password for that user.
            Assert.Equal("renewed1", Fixture.Store.FindUser("demo@evlevia.example").Password);
        }

        /// <summary>
        /// Cases: an unknown email, a five-letter password, and an email with no dot in its domain.
        /// The demo password must stay "demo1234" in each.
        /// </summary>
        [Theory]
        [InlineData("nobody@evlevia.example", "renewed1", nameof(TranslationResources.ServerError))]
        [InlineData("demo@evlevia.example", "short", nameof(TranslationResources.PassLengthError))]
        [InlineData("demo@evlevia", "renewed1", nameof(TranslationResources.CheckEmailFormat))]
        public void PasswordRecoveryMistakesShowTheirAlertAndChangeNothing(string email, string password, string message)
        {
            var page = Recover(email, password);

            // StartsWith allows the alert to add text after the resource message.
            Assert.StartsWith(Text(message), NextAlert());
            Assert.Same(page, Phone.VisiblePage);
            Assert.Equal("demo1234", Fixture.Store.FindUser("demo@evlevia.example").Password);
        }

        /// <summary>
        /// Cases: the right password with a stored token signs in; a wrong password with a token
        /// stays at login; the right password with no token also stays at login.
        /// </summary>
        [Theory]
        [InlineData("demo1234", "stale-token", true)]
        [InlineData("demo4321", "stale-token", false)]
        [InlineData("demo1234", null, false)]
        public void AtStartStoredCredentialsAndATokenLogInByThemselves(string password, string token, bool signedIn)
        {
            // Credentials and token are stored before StartApp, so the app finds them during its
            // start.
            SecureStorage.SetAsync(StorageConstants.EmailKey, "demo@evlevia.example").Wait();
            SecureStorage.SetAsync(StorageConstants.PasswordKey, password).Wait();
            if (token != null)
                SecureStorage.SetAsync(StorageConstants.WebToken, token).Wait();
            var app = StartApp();
            // Counts the MainPage changes that installed an AppShell, so a double navigation would
            // show as 2.
            int shells = 0;
            Phone.Run(() => app.PropertyChanged += (s, e) => shells += e.PropertyName == nameof(App.MainPage) && app.MainPage is AppShell ? 1 : 0);

            if (signedIn)
            {
                // The login sets the shell once and opens the vehicles tab, as a typed login does.
                Assert.True(Phone.WaitFor(() => shells == 1, 15000));
                WaitForPage<DevicesPage>();
                // Allows a further second for a duplicate shell to appear before declaring that
                // there is none.
                Assert.False(Phone.WaitFor(() => shells > 1, 1000), "a second shell was set");
                Assert.Equal("//main/vehicles", Phone.Run(() => Shell.Current.CurrentState.Location.OriginalString));
                // The stale token has been replaced by a fresh one that the server issued for user
                // 1001.
                Assert.Equal(1001, Fixture.Store.Tokens[Stored(StorageConstants.WebToken)]);
                Assert.Equal("demo@evlevia.example", App.UserInfo.WebapiEmail);
            }
            else
            {
                var login = WaitForPage<LoginPage>();
                // The stored email is shown prefilled on the login page.
                Assert.Contains("demo@evlevia.example", Phone.ScreenText(login));
                Assert.Null(Stored(StorageConstants.WebToken));
                // A stale token that fails gives one alert. With no token, the app goes to login
                // silently.
                Assert.Equal(token == null ? 0 : 1, Phone.Dialogs.Count);
            }
        }

        [Fact]
        public void LoginRegistersThePhonesPushToken()
        {
            StartSignedIn();

            // The phone's push plug-in got its token when the app launched.
            string token = Stored(StorageConstants.PushTokenKey);
            Assert.False(string.IsNullOrEmpty(token));
            var phone = Assert.Single(Fixture.Store.Smartphones);
            // The server registered exactly one phone, with the stored push token, the OS "fcm"
            // and the signed-in user 1001.
            Assert.Equal((token, "fcm", 1001), (phone.Token, phone.Os, phone.UserId));
            // The same token is recorded as the last one sent, which marks it as already
            // registered.
            Assert.Equal(token, Stored(StorageConstants.LastSentPushTokenKey));
        }
    }
}
