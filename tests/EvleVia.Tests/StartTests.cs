/*
 * Checks where the app's start leads. With no session, the loading page is replaced by a
 * navigation page holding the login page, shown in English and bound to its view model. A stored
 * user id that is not a number sends the app to login and sets App.UserId to -1. The
 * EVLEVIA_OFFLINE variable keeps the loading page on screen with the offline message.
 */
using System;
using EvleVia.Helpers;
using EvleVia.ViewModels;
using EvleVia.Views;
using PhonePlatform;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace EvleVia.Tests
{
    public class StartTests : AppTest
    {
        public StartTests(AppFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void WithoutSessionTheLoadingPageGivesWayToTheTranslatedLoginPage()
        {
            StartApp();
            // Straight after StartApp the loading page is the main page, before it gives way to
            // login.
            Assert.IsType<MainLoadingPage>(Phone.Run(() => Application.Current.MainPage));

            var login = WaitForPage<LoginPage>();
            Assert.IsType<NavigationPage>(Phone.Run(() => Application.Current.MainPage));
            string screen = Phone.Run(() => Phone.ScreenText(login));
            Assert.Contains("Sign in", screen);
            Assert.Contains("Email address", screen);

            var viewModel = (LoginViewModel)login.BindingContext;
            Phone.Run(() => viewModel.UserEmail = "demo@evlevia.example");
            // Setting the view model's email updates the visible text, which proves the binding
            // works.
            Assert.Contains("demo@evlevia.example", Phone.Run(() => Phone.ScreenText(login)));
        }

        [Fact]
        public void AStoredUserIdThatIsNoNumberStartsAtTheLoginPage()
        {
            // A token is stored as well, so the id alone decides that the app goes to login.
            SecureStorage.SetAsync(StorageConstants.UserId, "user").Wait();
            SecureStorage.SetAsync(StorageConstants.WebToken, "stored-token").Wait();
            StartApp();
            WaitForPage<LoginPage>();
            Assert.Equal(-1, App.UserId);
        }

        [Fact]
        public void OfflineTheLoadingPageStaysAndSaysSo()
        {
            Environment.SetEnvironmentVariable("EVLEVIA_OFFLINE", "1");
            StartApp();

            var loading = WaitForPage<MainLoadingPage>();
            // The loading page must still be visible after two seconds of polling.
            Assert.False(Phone.WaitFor(() => Phone.VisiblePage is not MainLoadingPage, 2000));
            Assert.Contains(EvleVia.Resources.TranslationResources.OfflineDetected, Phone.Run(() => Phone.ScreenText(loading)));
        }
    }
}
