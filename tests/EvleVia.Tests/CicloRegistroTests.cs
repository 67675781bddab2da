using System.Linq;
using Acr.UserDialogs;
using EvleVia.Models;
using EvleVia.ViewModels;
using EvleVia.ViewModels.CicloRegistro;
using EvleVia.Views;
using EvleVia.Views.CicloRegistro;
using PhonePlatform;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace EvleVia.Tests
{
    public class CicloRegistroTests : AppTest
    {
        public CicloRegistroTests(AppFixture fixture) : base(fixture)
        {
        }

        /// <summary>Signs in, opens the tracker's info screen and from there its CicloRegistro page.</summary>
        static CicloRegistroViewModel Open(string uid)
        {
            StartSignedIn();
            var devices = WaitForPage<DevicesPage>();
            var list = (DevicesViewModel)devices.BindingContext;
            Assert.True(Phone.WaitFor(() => Phone.Run(() => list.DevicesList?.Any(d => d.UID == uid) == true)));
            Phone.Run(() => list.OpenInfoCommand.Execute(list.DevicesList.First(d => d.UID == uid)));
            var info = WaitForPage<DeviceInfoPage>();
            Phone.Run(() => ((DeviceInfoViewModel)info.BindingContext).CicloRegistroTapCommand.Execute(null));
            return Phone.Run(() => (CicloRegistroViewModel)WaitForPage<CicloRegistroPage>().BindingContext);
        }

        [Fact]
        public void FromDeviceInfoAnIdIsPairedAndTheTwinPatched()
        {
            UserDialogs.Toasts.Clear();
            var vm = Open("NX3000102");
            Assert.True(Phone.Run(() => vm.NoCicloIdEnabled && !vm.CicloIdOkEnabled));
            Assert.Contains("COMINCIAMO!", Phone.ScreenText());

            Phone.Run(() => vm.CicloIdEntry = "GRP41877");
            Phone.Run(() => vm.OkCommand.Execute(null));
            WaitForPage<DeviceInfoPage>();
            Assert.Equal("NX3000102", Fixture.Store.CicloPairings["GRP41877"]);
            Assert.Equal("GRP41877", Fixture.Store.Find("NX3000102").Desired.CicloID);
            Assert.Contains(UserDialogs.Toasts, t => t.Message.Contains("verificata"));
            Assert.Equal("GRP41877", Phone.Run(() => App.TrackersList.First(t => t.UID == "NX3000102").DeviceTwinProps.CicloID));
        }
    }
}
