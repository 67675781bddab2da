using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Backend;
using EvleVia.Views;
using EvleVia.ViewModels;
using System.Windows.Input;
using EvleVia.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PhonePlatform;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvleVia.Tests
{
    /// <summary>
    /// One phone for the whole run, and a server stand-in on a loopback port that the app's
    /// settings point at before anything reads them. Each test gets a new server, as seeded.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        readonly string url;

        public WebApplication Server { get; private set; }
        public BackendStore Store { get; private set; }

        /// <summary>The method and path of each request the server got since it started.</summary>
        public List<string> Requests { get; } = new List<string>();

        public AppFixture()
        {
            StartServer("http://127.0.0.1:0");
            url = Server.Urls.First();
            Environment.SetEnvironmentVariable("EVLEVIA_BACKEND_URL", url + "/api");
            Environment.SetEnvironmentVariable("EVLEVIA_FOTA_URL", url + "/fota/fwUpdate-versions.json");
            Environment.SetEnvironmentVariable("EVLEVIA_CICLOREGISTRO_URL", url + "/cicloregistro");
            Phone.Init();
        }

        void StartServer(string address)
        {
            Server = BackendApp.Build(new[] { "--urls", address });
            Requests.Clear();
            Server.Use((context, next) =>
            {
                lock (Requests)
                    Requests.Add(context.Request.Method + " " + context.Request.Path);
                return next();
            });
            Server.StartAsync().GetAwaiter().GetResult();
            Store = Server.Services.GetRequiredService<BackendStore>();
        }

        public void RestartServer()
        {
            Server.StopAsync().GetAwaiter().GetResult();
            StartServer(url);
        }

        public void Dispose() => Server.StopAsync().GetAwaiter().GetResult();
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// Each test starts the app on a phone with empty storage, as after a new install.
    /// </summary>
    [Collection("app")]
    public abstract class AppTest
    {
        protected AppTest(AppFixture fixture)
        {
            Fixture = fixture;
            fixture.RestartServer();
            // The app's start points the temp folder into its data folder; each test's data folder is new.
            Environment.SetEnvironmentVariable("TMPDIR", MachineTemp);
            Environment.SetEnvironmentVariable("EVLEVIA_APPDATA", Directory.CreateTempSubdirectory("evlevia").FullName);
            Environment.SetEnvironmentVariable("EVLEVIA_OFFLINE", null);
            Phone.Dialogs.Clear();
            Phone.Run(async () =>
            {
                while (PopupNavigation.Instance.PopupStack.Count > 0)
                    await PopupNavigation.Instance.PopAsync();
            });
            AppLanguageService.SetupLanguage("en");
            App.UserId = -1;
            App.WebApiToken = string.Empty;
            App.UserInfo = null;
            App.TrackersList = null;
            App.TrackerSelectedUid = string.Empty;
        }

        static readonly string MachineTemp = Path.GetTempPath();

        protected AppFixture Fixture { get; }

        protected static App StartApp() => (App)Phone.Start(() => new App());

        /// <summary>
        /// Starts the app with a stored session (email, password and a token), so it logs in by
        /// itself; returns the shell once it shows.
        /// </summary>
        protected static AppShell StartSignedIn(string email = "demo@evlevia.example", string password = "demo1234")
        {
            SecureStorage.SetAsync(StorageConstants.EmailKey, email).Wait();
            SecureStorage.SetAsync(StorageConstants.PasswordKey, password).Wait();
            SecureStorage.SetAsync(StorageConstants.WebToken, "stored-token").Wait();
            var app = StartApp();
            Assert.True(Phone.WaitFor(() => app.MainPage is AppShell, 15000), "the shell did not show");
            return Phone.Run(() => (AppShell)app.MainPage);
        }

        /// <summary>
        /// Starts signed in, waits until the vehicle list holds the tracker, runs the list's command
        /// on it (opening its info or its map) and returns the page that shows.
        /// </summary>
        protected static T OpenFromList<T>(string uid, Func<DevicesViewModel, ICommand> command) where T : Page
        {
            StartSignedIn();
            var list = (DevicesViewModel)WaitForPage<DevicesPage>().BindingContext;
            Assert.True(Phone.WaitFor(() => list.DevicesList?.Any(t => t.UID == uid) == true, 15000), uid + " is not listed");
            Phone.Run(() => command(list).Execute(list.DevicesList.First(t => t.UID == uid)));
            return WaitForPage<T>();
        }

        /// <summary>The elements of this type under <paramref name="element"/>, in tree order.</summary>
        protected static IEnumerable<T> Descendants<T>(Element element) where T : Element =>
            ((IElementController)element).LogicalChildren.SelectMany(c => Descendants<T>(c).Prepend(c)).OfType<T>();

        /// <summary>Waits until a page of this type is the one shown, and returns it.</summary>
        protected static T WaitForPage<T>(int timeoutMs = 15000) where T : Page
        {
            Assert.True(Phone.WaitFor(() => Phone.VisiblePage is T, timeoutMs), $"{typeof(T).Name} not shown; shown: {Phone.Run(() => Phone.VisiblePage?.GetType().Name)}");
            return (T)Phone.Run(() => Phone.VisiblePage);
        }
    }
}
