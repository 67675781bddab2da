using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Media;
using Plugin.Media.Abstractions;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using EvleVia.Converters;
using EvleVia.Helpers;
using EvleVia.ImgCropper;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.Services;
using EvleVia.Views;
using EvleVia.Views.Selftest;

namespace EvleVia.ViewModels
{
    /// <summary>
    /// Backs the device info page: name, plate, vehicle type and photo of one tracker, its
    /// battery, last message and UID, and the push test, firmware, self-test and unpair actions.
    /// </summary>
    public class DeviceInfoViewModel : BaseViewModel
    {
        private EvoDeviceModel tracker;
        private string battLabel;
        private Color battLabelColor;
        private string lastSeenDateString;
        private bool pushCanBeSent;
        private string uidLabel;
        private bool uidRevealed;

        // The editable values as the server has them; ClosePageAsync compares against these.
        private string savedName;
        private string savedPlate;
        private int savedType;

        public EvoDeviceModel Tracker
        {
            get => tracker;
            set => SetProperty(ref tracker, value);
        }

        /// <summary>
        /// One entry per vehicle type, in key order, so entry i is model type i.
        /// </summary>
        public List<DeviceTypeIconVm> TypeIcons { get; }

        public string BattLabel
        {
            get => battLabel;
            set => SetProperty(ref battLabel, value);
        }

        public Color BattLabelColor
        {
            get => battLabelColor;
            set => SetProperty(ref battLabelColor, value);
        }

        public string LastSeenDateString
        {
            get => lastSeenDateString;
            set => SetProperty(ref lastSeenDateString, value);
        }

        /// <summary>
        /// True when this phone has a push token to be notified on.
        /// </summary>
        public bool PushCanBeSent
        {
            get => pushCanBeSent;
            set
            {
                if (SetProperty(ref pushCanBeSent, value))
                    PushNotificationTestCommand.ChangeCanExecute();
            }
        }

        public string UidLabel
        {
            get => uidLabel;
            set => SetProperty(ref uidLabel, value);
        }

        public Command PushNotificationTestCommand { get; }
        public ICommand UidRevealCommand { get; }
        public ICommand FwVerTapCommand { get; }
        public ICommand SelftestReportTapCommand { get; }
        public ICommand SelftestStartTapCommand { get; }
        public ICommand UnpairTrackerCommand { get; }
        public ICommand CicloRegistroTapCommand { get; }

        /// <summary>
        /// Without a tracker: nothing is selected and the actions do nothing.
        /// </summary>
        public DeviceInfoViewModel()
        {
            TypeIcons = AppDefines.VehicleTypeImageSrc.OrderBy(t => t.Key)
                .Select(t => new DeviceTypeIconVm { ImageIndex = t.Key, ImageSrcName = t.Value }).ToList();

            PushNotificationTestCommand = new Command(async () => await PushTestSendAsync(), () => PushCanBeSent && Tracker != null);

            UidRevealCommand = new Command(() =>
            {
                uidRevealed = !uidRevealed;
                UidLabelUpdate();
            });

            FwVerTapCommand = new Command(async () =>
            {
                if (Tracker?.FotaShouldBeExecuted == true)
                    await PageServiceVm.PushRgPopupAsync(new FirmwareUpdatePage(Tracker));
            });

            SelftestReportTapCommand = new Command(async () =>
            {
                if (Tracker != null)
                    await PageServiceVm.PushRgPopupAsync(new SelftestResultsPage(Tracker));
            });

            SelftestStartTapCommand = new Command(async () =>
            {
                if (Tracker != null)
                    await PageServiceVm.PushRgPopupAsync(new SelftestExecutionPage(Tracker));
            });

            UnpairTrackerCommand = new Command(async () => await UnpairAsync());

            CicloRegistroTapCommand = new Command(async () =>
            {
                if (Tracker != null)
                    await PageServiceVm.PushModalAsync(new Views.CicloRegistro.CicloRegistroPage(Tracker));
            });
        }

        public DeviceInfoViewModel(EvoDeviceModel trk) : this()
        {
            Tracker = trk;
            Title = trk.NameOrUid;
            savedName = trk.FriendlyName;
            savedPlate = trk.SerialNumber;
            savedType = trk.ModelType;
            TypeSelect(trk.ModelType);
            UidLabelUpdate();
            LabelsUpdate();
        }

        public async Task OnAppearingVm()
        {
            // The page hands its icon views over on every appearance; each gets one tap handler.
            foreach (var icon in TypeIcons)
            {
                if (icon.innerView != null && icon.innerView.GestureRecognizers.Count == 0)
                {
                    int modelType = icon.ImageIndex;
                    icon.innerView.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => TypeSelect(modelType)) });
                }
            }

            if (Tracker != null)
            {
                Tracker.PropertyChanged -= TrackerPropertyChanged;
                Tracker.PropertyChanged += TrackerPropertyChanged;
            }
            LabelsUpdate();

            PushCanBeSent = !string.IsNullOrWhiteSpace(await SecureStorage.GetAsync(StorageConstants.PushTokenKey));
        }

        public void OnDisappearingVm()
        {
            if (Tracker != null)
                Tracker.PropertyChanged -= TrackerPropertyChanged;
        }

        /// <summary>
        /// Sends name, plate and type when any differs from the saved values, then closes the
        /// page. A failed update puts the saved values back.
        /// </summary>
        public async Task ClosePageAsync()
        {
            if (AppLoading)
                return;

            if (Tracker != null && (Tracker.FriendlyName != savedName || Tracker.SerialNumber != savedPlate || Tracker.ModelType != savedType))
            {
                AppLoading = true;
                bool saved = false;
                try
                {
                    saved = IsOk(await App.RestCreateService().DeviceInfoUpdate(new DeviceUpdateRequest(Tracker), Tracker.UID));
                }
                catch (Exception ex)
                {
                    AppCenterHelpers.TrackError(ex);
                }
                finally
                {
                    AppLoading = false;
                }

                if (saved)
                {
                    savedName = Tracker.FriendlyName;
                    savedPlate = Tracker.SerialNumber;
                    savedType = Tracker.ModelType;
                    Tracker.TrackerMapIconCreator();

                    // The list may have been reloaded meanwhile with other instances.
                    var listed = App.TrackersList?.FirstOrDefault(t => t.UID == Tracker.UID);
                    if (listed != null && listed != Tracker)
                    {
                        listed.FriendlyName = savedName;
                        listed.SerialNumber = savedPlate;
                        listed.ModelType = savedType;
                        listed.TrackerMapIconCreator();
                    }
                    new AppDataMessaging().SendTrackerUpdated(listed ?? Tracker);
                }
                else
                {
                    Tracker.FriendlyName = savedName;
                    Tracker.SerialNumber = savedPlate;
                    TypeSelect(savedType);
                    await ServerErrorAlertAsync();
                }
            }

            await PageServiceVm.PopModalAsync();
        }

        /// <summary>
        /// True when a photo can be taken or picked now.
        /// </summary>
        public async Task<bool> ImageTapAsync()
        {
            if (AppLoading || Tracker == null)
                return false;

            await CrossMedia.Current.Initialize();
            return CrossMedia.Current.IsPickPhotoSupported || (CrossMedia.Current.IsCameraAvailable && CrossMedia.Current.IsTakePhotoSupported);
        }

        /// <summary>
        /// Camera or gallery, then the photo is cropped square, stored as the tracker's local
        /// photo and uploaded. Cancelling anywhere leaves the photo as it was.
        /// </summary>
        public async Task SelectPhotoSourceAndCrop()
        {
            var media = CrossMedia.Current;
            var sources = new List<string>();
            if (media.IsCameraAvailable && media.IsTakePhotoSupported)
                sources.Add(TranslationResources.PhotoTake);
            if (media.IsPickPhotoSupported)
                sources.Add(TranslationResources.PhotoPick);

            var choice = await PageServiceVm.DisplayActionSheet(null, TranslationResources.Cancel, null, sources.ToArray());
            MediaFile file = null;
            if (choice == TranslationResources.PhotoTake)
                file = await media.TakePhotoAsync();
            else if (choice == TranslationResources.PhotoPick)
                file = await media.PickPhotoAsync();
            if (file == null)
                return;

            var trk = Tracker;
            AppLoading = true;
            try
            {
                // The name EvoDeviceModel.PhotoPath looks for and downloads to.
                var photoFile = Path.Combine(AppDefines.TrackerPhotoDefaultFolder, trk.UID);
                await Task.Run(() =>
                {
                    using (file)
                        PhotoCropToSquare(file.Path, photoFile);

                    // The blob name is fixed per tracker and user; an upload replaces an older picture.
                    new BlobStoragePictureService().UploadPicture(trk.UID, trk.IdUtente, photoFile);
                });

                // The local file is the newest, so PhotoPath need not download it again.
                if (!App.PictureSyncWithBlobStorageExecuted.Contains(trk.UID))
                    App.PictureSyncWithBlobStorageExecuted.Add(trk.UID);
                // Cleared first so that the same path still notifies the bindings.
                trk.PhotoPath = null;
                trk.PhotoPath = photoFile;
                new AppDataMessaging().SendTrackerImageUpdated(trk);
            }
            catch (Exception ex)
            {
                AppCenterHelpers.TrackError(ex);
            }
            finally
            {
                AppLoading = false;
            }
        }

        private void TypeSelect(int modelType)
        {
            foreach (var icon in TypeIcons)
                icon.IsSelected = icon.ImageIndex == modelType;
            if (Tracker != null)
                Tracker.ModelType = modelType;
        }

        private void TrackerPropertyChanged(object sender, PropertyChangedEventArgs e) => LabelsUpdate();

        private void LabelsUpdate()
        {
            if (Tracker == null)
                return;

            // Low is what shows the low battery icon.
            bool low = AppDefines.TrackerBatteryImagePrefixSrc.ElementAtOrDefault(Tracker.BatteryLevelManaged) == "battery_low";
            BattLabel = (low ? TranslationResources.BatteryEvoLow : TranslationResources.BatteryEvoOk) + (Tracker.BatteryLevel != null ? $" ({Tracker.BatteryLevel}%)" : "");
            BattLabelColor = ResourcesHelpers.GetResourceValue(low ? "ErrorColor" : "OkColor") as Color? ?? Color.Default;
            LastSeenDateString = Tracker.DateLastMessage == null ? TranslationResources.PairingNoDataMessage : Tracker.DateMessageFormatString(Tracker.DateLastMessage);
        }

        private void UidLabelUpdate()
        {
            UidLabel = uidRevealed ? Tracker?.UID : UidLastNumbersConverter.ConvertValue(Tracker?.UID);
        }

        private async Task PushTestSendAsync()
        {
            AppLoading = true;
            bool sent = false;
            try
            {
                // The server must have this phone's current token to notify it.
                await PushNotificationsRegistrationService.PushRegisterUpdate();
                // The prefixes are those App.PushContentParse looks for, followed by the name it
                // finds the tracker by.
                sent = IsOk(await App.RestCreateService().SmartphoneNotifyMe(new NotifyMeRequest
                {
                    DeviceUid = Tracker.UID,
                    MessageEn = $"Test notification from {Tracker.NameOrUid}",
                    MessageIt = $"Notifica di test da {Tracker.NameOrUid}"
                }));
            }
            catch (Exception ex)
            {
                AppCenterHelpers.TrackError(ex);
            }
            finally
            {
                AppLoading = false;
            }

            if (sent)
                await PageServiceVm.DisplayAlert(TranslationResources.Success, TranslationResources.RequestSent, TranslationResources.Ok);
            else
                await ServerErrorAlertAsync();
        }

        private async Task UnpairAsync()
        {
            if (Tracker == null || !await PageServiceVm.DisplayAlert(TranslationResources.Warning, TranslationResources.UnpairConfirm, TranslationResources.Yes, TranslationResources.Cancel))
                return;

            AppLoading = true;
            bool unpaired = false;
            try
            {
                unpaired = IsOk(await App.RestCreateService().DeviceUnPair(Tracker.UID));
            }
            catch (Exception ex)
            {
                AppCenterHelpers.TrackError(ex);
            }
            finally
            {
                AppLoading = false;
            }

            if (!unpaired)
            {
                await ServerErrorAlertAsync();
                return;
            }

            App.TrackersList?.RemoveAll(t => t.UID == Tracker.UID);
            if (App.TrackerSelectedUid == Tracker.UID)
                App.TrackerSelectedUid = string.Empty;
            new AppDataMessaging().SendTrackerRemoved(Tracker);
            await PageServiceVm.PopModalAsync();
        }

        private static bool IsOk(BaseApiResponseModel response) => response?.result?.ToUpper().Contains("OK") == true;

        private Task ServerErrorAlertAsync() => PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.ServerError, TranslationResources.Ok);

        /// <summary>
        /// Writes the picture as a JPEG square of TrackerPhotoPixels, filled and centred, so the
        /// longer side is cut.
        /// </summary>
        private static void PhotoCropToSquare(string sourceFile, string destinationFile)
        {
            int size = AppDefines.TrackerPhotoPixels;
            using var bitmap = SKBitmap.Decode(sourceFile) ?? throw new InvalidDataException(sourceFile);
            using var image = SKImage.FromBitmap(bitmap);
            using var surface = SKSurface.Create(new SKImageInfo(size, size));
            var rect = DisplayRect(new SKRect(0, 0, size, size), bitmap.Width, bitmap.Height, BitmapStretch.UniformToFill, BitmapAlignment.Center);
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.DrawImage(image, rect, new SKSamplingOptions(SKCubicResampler.Mitchell));
            using var data = surface.Snapshot().Encode(SKEncodedImageFormat.Jpeg, 90);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
            using var stream = File.Create(destinationFile);
            data.SaveTo(stream);
        }

        /// <summary>
        /// Where a width x height picture goes inside dest for this stretch and alignment (the
        /// same alignment on both axes).
        /// </summary>
        private static SKRect DisplayRect(SKRect dest, float width, float height, BitmapStretch stretch, BitmapAlignment alignment)
        {
            if (stretch == BitmapStretch.Fill)
                return dest;

            float scale = 1;
            if (stretch == BitmapStretch.Uniform)
                scale = Math.Min(dest.Width / width, dest.Height / height);
            else if (stretch == BitmapStretch.UniformToFill)
                scale = Math.Max(dest.Width / width, dest.Height / height);
            width *= scale;
            height *= scale;

            // Start, Center and End (0, 1, 2) put none, half or all of the spare room before it.
            float x = dest.Left + (dest.Width - width) * (int)alignment / 2;
            float y = dest.Top + (dest.Height - height) * (int)alignment / 2;
            return new SKRect(x, y, x + width, y + height);
        }
    }
}
