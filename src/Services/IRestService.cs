/*
 * Declares the app's backend calls, grouped as auth, user, smartphone and device operations,
 * followed by sharing, firmware info and self-test calls. Every member but LogoutApp returns a
 * Task; device calls identify the device by a uid string, and many results are a
 * BaseApiResponseModel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvleVia.Models;

namespace EvleVia.Services
{

    public interface IRestService
    {
        //Auth
        void LogoutApp(bool UnregisterPushToken);
        Task<LoginResponse> Login(LoginRequest loginRequest);
        Task<UserModel> Register(RegisterRequest registerRequest);
        Task<BaseApiResponseModel> PasswordChange(ChangePasswordRequest data);
        Task<BaseApiResponseModel> PasswordRecovery(PasswordRecoveryRequest data);

        //User
        Task<UserModel> UserInfoGet();
        Task<BaseApiResponseModel> UserInfoUpdate(UserModel data);
        Task<BaseApiResponseModel> PhoneNumberRegister(string language);
        Task<BaseApiResponseModel> PhoneNumberVerify(string pin);

        //Smartphone
        Task<BaseApiResponseModel> SmartphoneRegister(SmartphoneRegisterRequest data);
        Task<BaseApiResponseModel> SmartphoneUnRegister(StringMessageRequest notificationToken);
        Task<BaseApiResponseModel> SmartphoneNotifyMe(NotifyMeRequest data);

        //Device
        Task<StringMessageRequest> DevicePair(string uid, string language);
        Task<BaseApiResponseModel> DeviceUnPair(string uid);
        Task<BaseApiResponseModel> DeviceInfoUpdate(DeviceUpdateRequest data,string Uid);
        Task<EvoDeviceModel> DeviceInfoGet(string Uid);
        /// <summary>
        /// Defaults request page 1 with pageSize 1000; the telemetry call below defaults top to 5.
        /// </summary>
        Task<List<EvoDeviceModel>> DeviceListGet(int pageSize = 1000, int page = 1);
        Task<List<TelemetryData>> DeviceLastTelemetriesGet(string uid, int top = 5);

        Task<DeviceTwin> DeviceTwinGet(string uid);
        Task<BaseApiResponseModel> DeviceTwinSet(string uid, DeviceTwinPatch patch);
        Task<BaseApiResponseModel> DeviceAlarmArmedSet(string uid, bool alarmArmed);

        /// <summary>
        /// Sharing start and stop take timestamps and a token as strings, each returning a
        /// StringMessageRequest.
        /// </summary>
        Task<StringMessageRequest> SharingStart(string uid, string startTs, string stopTs);
        Task<StringMessageRequest> SharingStop(string uid, string sharingToken);

        Task<List<FotaInfoModel>> GetFotaFwsInfo();

        Task<SelfTest> SelfTestRead(string uid);
        Task<BaseApiResponseModel> SelfTestClear(string uid);
        /// <summary>
        /// timeoutSeconds defaults to -1 when callers omit it.
        /// </summary>
        Task<SelfTest> SelfTestStart(string uid, int testDurationSeconds, int timeoutSeconds = -1);
        Task<BaseApiResponseModel> PingDirectMethod(string uid);
        Task<BaseApiResponseModel> DeviceDirectMethodSend(string Uid,  DeviceMethodRequest methodData);
    }
}
