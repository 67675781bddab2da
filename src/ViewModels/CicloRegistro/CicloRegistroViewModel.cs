/*
 * View model for a modal page that links a device's UID to a CicloID in a remote registry, or
 * removes that link. When the page appears, it reads the CicloID stored in the device twin. If
 * there is none, it shows the empty-entry panel. Otherwise it checks the pairing again over HTTP
 * and shows the OK panel or the error panel. RegistrationStatus drives three visibility flags for
 * the page, and the OK command uses that status plus the entry text to choose between pairing and
 * unpairing. On success it writes the result into the device twin, refreshes the matching tracker
 * in App.TrackersList and closes the modal.
 */
using Acr.UserDialogs;
using System;
using System.Linq;
using System.Threading.Tasks;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.Services;
using Xamarin.Forms;

namespace EvleVia.ViewModels.CicloRegistro {
    public class CicloRegistroViewModel : BaseViewModel {
        public EvoDeviceModel EvoDevice {
            get { return evoDevice; }
            set { SetProperty(ref evoDevice, value); }
        }

        string cicloIdEntry;
        public string CicloIdEntry {
            get { return cicloIdEntry; }
            set { SetProperty(ref cicloIdEntry, value); }
        }

        CicloRegistrationStatus registrationStatus;
        public CicloRegistrationStatus RegistrationStatus {
            get {
                return registrationStatus;
            }
            // Change notification is raised first, then exactly one of the three panel flags is
            // set true for each of the three handled statuses; any other status leaves the flags
            // as they were.
            set {
                SetProperty(ref registrationStatus, value);
                switch (value) {
                    default:
                        break;
                    case CicloRegistrationStatus.NoCicloId:
                        NoCicloIdEnabled = true;
                        CicloIdOkEnabled = false;
                        CicloIdErrorEnabled = false;
                        break;
                    case CicloRegistrationStatus.CicloIdOk:
                        NoCicloIdEnabled = false;
                        CicloIdOkEnabled = true;
                        CicloIdErrorEnabled = false;
                        break;
                    case CicloRegistrationStatus.CicloIdError:
                        NoCicloIdEnabled = false;
                        CicloIdOkEnabled = false;
                        CicloIdErrorEnabled = true;
                        break;
                }
            }
        }

        bool noCicloIdEnabled;
        public bool NoCicloIdEnabled {
            get { return noCicloIdEnabled; }
            set { SetProperty(ref noCicloIdEnabled, value); }
        }

        bool cicloIdOkEnabled;
        public bool CicloIdOkEnabled {
            get { return cicloIdOkEnabled; }
            set { SetProperty(ref cicloIdOkEnabled, value); }
        }

        bool cicloIdErrorEnabled;
        public bool CicloIdErrorEnabled {
            get { return cicloIdErrorEnabled; }
            set { SetProperty(ref cicloIdErrorEnabled, value); }
        }

        public Command CancelCommand { get; private set; }
        public Command OkCommand { get; private set; }
        public Command OpenCicloRegistroLandingPageCommand { get; private set; }
        public Command OpenCicloRegistroSupportPageCommand { get; private set; }

        /// <summary>
        /// Starts as an empty model so the preview constructor can fill it in; the device
        /// constructor replaces it through the EvoDevice property.
        /// </summary>
        EvoDeviceModel evoDevice = new EvoDeviceModel();

        /// <summary>
        /// Just for Preview
        /// </summary>
        public CicloRegistroViewModel() {            
            // The twin object is created first so the CicloID assignment below has an object to
            // write to.
            evoDevice.DeviceTwinProps = new DeviceTwin();
            // Fixed values give the preview a device that already has a CicloID, so OnAppearingVm
            // takes the verification path instead of the empty-entry path.
            this.evoDevice.UID = "DEBUGXXX02";
            this.evoDevice.DeviceTwinProps.CicloID = "TESTCICLO01";
            CancelCommand = new Command(async () => {
                await PageServiceVm.PopModalAsync();
            });
            OkCommand = new Command(async () => {
                await OkCommandAsync();
            });
            OpenCicloRegistroLandingPageCommand = new Command(async () => {
                await BrowserUrlHelpers.OpenExternalBrowser(new Uri(AppDefines.CicloRegistroLandingPage));
            });
            OpenCicloRegistroSupportPageCommand = new Command(async () => {
                await BrowserUrlHelpers.OpenExternalBrowser(new Uri(AppDefines.CicloRegistroSupportPage));
            });
        }

        /// <summary>
        /// Device constructor used at run time; it builds the same four commands as the preview
        /// constructor, and they are not reassigned afterwards.
        /// </summary>
        public CicloRegistroViewModel(EvoDeviceModel evo) {
            this.EvoDevice = evo;
            CancelCommand = new Command(async () => {
                await PageServiceVm.PopModalAsync();
            });
            OkCommand = new Command(async () => {
                await OkCommandAsync();
            });
            OpenCicloRegistroLandingPageCommand = new Command(async () => {
                await BrowserUrlHelpers.OpenExternalBrowser(new Uri(AppDefines.CicloRegistroLandingPage));
            });
            OpenCicloRegistroSupportPageCommand = new Command(async () => {
                await BrowserUrlHelpers.OpenExternalBrowser(new Uri(AppDefines.CicloRegistroSupportPage));
            });
        }

        /// <summary>
        /// Meant to run when the page appears; it sets both the entry text and the initial status
        /// that OkCommandAsync later branches on.
        /// </summary>
        public async Task OnAppearingVm() {
            try {
                //Siamo al primo giro, quindi il dispositivo non deve avere ciclo id
                if (string.IsNullOrWhiteSpace(EvoDevice?.DeviceTwinProps?.CicloID)) {
                    CicloIdEntry = "";
                    RegistrationStatus = CicloRegistrationStatus.NoCicloId;
                    return;
                }
                // The loading flag is raised only when a network check is about to happen; the
                // early return above never sets it.
                AppLoading = true;
                // The stored CicloID is copied into the entry so the user can see it, edit it or
                // clear it before pressing OK.
                CicloIdEntry = EvoDevice?.DeviceTwinProps?.CicloID;
                CicloRegistroHttpHelpers httpHelper = new CicloRegistroHttpHelpers();
                // UID and DeviceTwinProps are dereferenced without null checks here; any
                // exception, whether from them or from the request, lands in the catch below.
                CicloRegistroResponseModel ret = await httpHelper.CicloRegistroPair(EvoDevice.UID, EvoDevice.DeviceTwinProps.CicloID);
                // Reached only when the request returns; if it throws, the catch clears it.
                AppLoading = false;
                // Both 200 and 204 count as a valid pairing; any other code, no response or a
                // failed request shows the error panel.
                if (ret?.StatusCode == 200 || ret?.StatusCode == 204) {
                    RegistrationStatus = CicloRegistrationStatus.CicloIdOk;
                    return;
                }
                RegistrationStatus = CicloRegistrationStatus.CicloIdError;
            }
            catch (Exception) {
                // Clearing the flag here covers requests that throw before the assignment above is
                // reached.
                AppLoading = false;
                RegistrationStatus = CicloRegistrationStatus.CicloIdError;
            }
        }

        /// <summary>
        /// Decision table: with status NoCicloId, a blank entry only shows an alert and anything
        /// else is paired. With CicloIdOk or CicloIdError, a blank entry unpairs the CicloID stored
        /// in the twin and a non-blank entry is paired. For example, if the status is CicloIdOk and
        /// the user clears the entry to "  ", the stored CicloID is unpaired.
        /// </summary>
        async Task OkCommandAsync() {
            bool res = false;
            switch (this.RegistrationStatus) {
                case CicloRegistrationStatus.NoCicloId:
                    //Il testo del ciclo id è critico, non deve essere vuoto
                    if (string.IsNullOrWhiteSpace(this.CicloIdEntry)) {
                        await PageServiceVm.DisplayAlert($@"{TranslationResources.Warning}",
                            @"Si prega di scrivere il CicloID nel campo di testo, oppure premere " + @$"{TranslationResources.Cancel}",
                            $@"{TranslationResources.Retry}"
                        );
                        // Leaving res false keeps the modal open so the user can type a CicloID.
                        break;
                    }
                    res = await CicloIdPair(this.EvoDevice.UID, this.CicloIdEntry);
                    break;

                // This empty label falls through, so CicloIdOk is handled exactly like
                // CicloIdError.
                case CicloRegistrationStatus.CicloIdOk:

                case CicloRegistrationStatus.CicloIdError:
                    if (string.IsNullOrWhiteSpace(this.CicloIdEntry)) {
                        res = await CicloIdUnPair(this.EvoDevice.UID, this.EvoDevice.DeviceTwinProps?.CicloID);
                        break;
                    }
                    res = await CicloIdPair(this.EvoDevice.UID, this.CicloIdEntry);
                    break;
            }

            // The tracker refresh and the closing of the modal happen only after a pair or unpair
            // call succeeded; after a failure the modal stays open with the error toast.
            if (res) {
                try {
                    // First throws if no tracker has this UID, and the empty catch swallows that,
                    // so the modal still closes even when the refresh fails.
                    EvoDeviceModel evo = App.TrackersList.First(e => e.UID == this.EvoDevice.UID);
                    // The shared tracker entry gets the twin as reread from the server, so it
                    // reflects the CicloID patch just written.
                    evo.DeviceTwinProps = await App.RestCreateService().DeviceTwinGet(this.EvoDevice.UID);
                }
                catch (Exception) { }
                await Task.Delay(500);
                await PageServiceVm.PopModalAsync();
            }
        }

        /// <summary>
        /// The pairing counts as successful on status 200 or 204. Only then is the twin patched
        /// with SetCicloID true and the new CicloID, and only then does the method return true. A
        /// null response produces an error toast reading "Errore: !", because the interpolated
        /// message is empty.
        /// </summary>
        async Task<bool> CicloIdPair(string uid, string cicloId) {
            CicloRegistroHttpHelpers httpHelper = new CicloRegistroHttpHelpers();
            CicloRegistroResponseModel ret = await httpHelper.CicloRegistroPair(uid, cicloId);
            if (ret?.StatusCode == 204 || ret?.StatusCode == 200) {
                ToastConfig okToast = new ToastConfig("Associazione tra CicloID e UID verificata!");
                okToast.BackgroundColor = (Color)ResourcesHelpers.GetResourceValue("OkColor");
                okToast.Position = ToastPosition.Bottom;
                UserDialogs.Instance.Toast(okToast);
                await App.RestCreateService().DeviceTwinSet(uid, new DeviceTwinPatch { SetCicloID = true, CicloID = cicloId });
                return true;
            }
            ToastConfig errorToast = new ToastConfig("Errore: " + @$"{ret?.Message}" + "!");
            errorToast.BackgroundColor = (Color)ResourcesHelpers.GetResourceValue("TabBarColor");
            errorToast.Position = ToastPosition.Bottom;
            UserDialogs.Instance.Toast(errorToast);
            return false;
        }

        /// <summary>
        /// Deletes the pairing in the registry. On 200 or 204 it writes an empty CicloID into the
        /// twin, so the next OnAppearingVm finds no CicloID and shows the NoCicloId panel.
        /// </summary>
        async Task<bool> CicloIdUnPair(string uid, string cicloId) {
            CicloRegistroHttpHelpers httpHelper = new CicloRegistroHttpHelpers();
            CicloRegistroResponseModel ret = await httpHelper.CicloRegistroDeletePairing(uid, cicloId);
            if (ret?.StatusCode == 204 || ret?.StatusCode == 200) {
                ToastConfig okToast = new ToastConfig("Associazione rimossa correttamente!!");
                okToast.BackgroundColor = (Color)ResourcesHelpers.GetResourceValue("OkColor");
                okToast.Position = ToastPosition.Bottom;
                UserDialogs.Instance.Toast(okToast);
                await App.RestCreateService().DeviceTwinSet(uid, new DeviceTwinPatch { SetCicloID = true, CicloID = "" });
                return true;
            }
            ToastConfig errorToast = new ToastConfig("Errore: " + @$"{ret?.Message}" + "!");
            errorToast.BackgroundColor = (Color)ResourcesHelpers.GetResourceValue("TabBarColor");
            errorToast.Position = ToastPosition.Bottom;
            UserDialogs.Instance.Toast(errorToast);
            return false;
        }
    }
}
