using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Backend;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PhonePlatform;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvleVia.Tests
{
    /// <summary>
    /// One server stand-in on a free loopback port and one phone for the whole run; the app's
    /// settings point at that server before anything reads them.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public WebApplication Server { get; }
        public BackendStore Store { get; }

        public AppFixture()
        {
            Server = BackendApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
            Server.StartAsync().GetAwaiter().GetResult();
            Store = Server.Services.GetRequiredService<BackendStore>();
            string url = Server.Urls.First();
            Environment.SetEnvironmentVariable("EVLEVIA_BACKEND_URL", url + "/api");
            Environment.SetEnvironmentVariable("EVLEVIA_FOTA_URL", url + "/fota/fwUpdate-versions.json");
            Environment.SetEnvironmentVariable("EVLEVIA_CICLOREGISTRO_URL", url + "/cicloregistro");
            Phone.Init();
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
            Environment.SetEnvironmentVariable("EVLEVIA_APPDATA", Directory.CreateTempSubdirectory("evlevia").FullName);
            Environment.SetEnvironmentVariable("EVLEVIA_OFFLINE", null);
            Phone.Dialogs.Clear();
            App.UserId = -1;
            App.WebApiToken = string.Empty;
            App.UserInfo = null;
            App.TrackersList = null;
            App.TrackerSelectedUid = string.Empty;
        }

        protected AppFixture Fixture { get; }

        protected static App StartApp() => (App)Phone.Start(() => new App());

        /// <summary>Waits until a page of this type is the one shown, and returns it.</summary>
        protected static T WaitForPage<T>(int timeoutMs = 15000) where T : Page
        {
            Assert.True(Phone.WaitFor(() => Phone.VisiblePage is T, timeoutMs), $"{typeof(T).Name} not shown; shown: {Phone.Run(() => Phone.VisiblePage?.GetType().Name)}");
            return (T)Phone.Run(() => Phone.VisiblePage);
        }
    }
}
