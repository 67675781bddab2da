/*
 * Wraps the backend REST endpoints the app calls. Each method serializes its request with
 * Json.NET, builds a URL under AppDefines.BackendEvoUrl (or the FOTA JSON URL), and sends it
 * through the inherited PostRequest or GetRequest. The reply becomes either a typed model via
 * ParseHttpResponse or a BaseApiResponseModel. The inherited _instanceUsesBearerToken flag is set
 * true in the constructor; the login, registration, password recovery and firmware list calls save
 * it, clear it for their one request and put the saved value back. Several methods catch request
 * exceptions, report them through AppCenterHelpers.TrackError with the URL and sometimes the
 * payload, and then build their result from a null response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EvleVia.Helpers;
using EvleVia.Models;
using Newtonsoft.Json;

namespace EvleVia.Services
{
	public class RestApiEvo : HttpRequestsHelpers, IRestService
	{
		/// <summary>
		/// Starts with the flag on, so requests are made with the bearer token unless a method
		/// clears the flag for its own call.
		/// </summary>
		public RestApiEvo() : base()
		{
			_instanceUsesBearerToken = true;
		}

		public void LogoutApp(bool UnregisterPushToken = true)
		{
			RemoveLoginInfoFromApp(UnregisterPushToken);
		}

		public async Task<LoginResponse> Login(LoginRequest loginRequest)
		{
			string payload = JsonConvert.SerializeObject(loginRequest);
			// For Login requests we need to temporary disable Bearer Token
			var tmpInstanceUsesBearerToken = _instanceUsesBearerToken;
			_instanceUsesBearerToken = false;
			HttpResponseMessage response;
			try
			{
				response = await PostRequest(AppDefines.BackendEvoUrl + "/token/create", payload);
			}
			finally
			{
				// Restored also when the request throws, so later calls still carry the token.
				_instanceUsesBearerToken = tmpInstanceUsesBearerToken;
			}
			// Parsing happens after the flag is restored, so only the POST itself runs without the
			// token.
			return await ParseHttpResponse<LoginResponse>(response);
		}

		public async Task<UserModel> Register(RegisterRequest registerRequest)
		{
			string payloadReg = JsonConvert.SerializeObject(registerRequest);
			string urlReg = AppDefines.BackendEvoUrl + "/utenti/register";

			// For Register requests we need to temporary disable Bearer Token
			var tmpInstanceUsesBearerToken = _instanceUsesBearerToken;
			_instanceUsesBearerToken = false;
			HttpResponseMessage resp = null;
			try
			{
				// Any exception is caught and logged with the URL, so execution always reaches the
				// flag restore below, with resp left null when the request threw; the same 120
				// second timeout position is used as in the other long calls.
				resp = await PostRequest(urlReg, payloadReg, 120, textResponse: false);
			}
			catch (Exception ex)
			{
				AppCenterHelpers.TrackError(ex, new Dictionary<string, string>
				{
					{ "url", urlReg }
				});
			}
			_instanceUsesBearerToken = tmpInstanceUsesBearerToken;
			return await ParseHttpResponse<UserModel>(resp);
		}

		public async Task<BaseApiResponseModel> PasswordChange(ChangePasswordRequest data)
		{
			string payload = JsonConvert.SerializeObject(data);
			string url = AppDefines.BackendEvoUrl + "/utenti/changepassword";
			HttpResponseMessage resp = null;
			try
			{
				// Unlike the recovery call below, the token flag is left on here.
				resp = await PostRequest(url, payload, 120);
			}
			catch (Exception ex)
			{
				AppCenterHelpers.TrackError(ex, new Dictionary<string, string>
				{
					{ "url", url }
				});
			}
			// The result is built even when resp is still null after a caught exception.
			return new BaseApiResponseModel(resp);
		}

		public async Task<BaseApiResponseModel> PasswordRecovery(PasswordRecoveryRequest data)
		{
			string payload = JsonConvert.SerializeObject(data);
			string url = AppDefines.BackendEvoUrl + "/utenti/passwordrecovery";

			// For Password Recovery requests we need to temporary disable Bearer Token
			var tmpInstanceUsesBearerToken = _instanceUsesBearerToken;
			_instanceUsesBearerToken = false;
			HttpResponseMessage resp = null;

			try
			{
				resp = await PostRequest(url, payload, 120);
			}
			catch (Exception ex)
			{
				AppCenterHelpers.TrackError(ex, new Dictionary<string, string>
				{
					{ "url", url },
					{ "payload", payload }
				});
			}

			// Every exception is caught above, so this restore runs on both success and failure.
			_instanceUsesBearerToken = tmpInstanceUsesBearerToken;
			return new BaseApiResponseModel(resp);
		}

        public async Task<UserModel> UserInfoGet()
		{
			// A bodyless POST; the user model is read back from the token verification endpoint.
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/token/verify");
			return await ParseHttpResponse<UserModel>(response);
		}

		public async Task<BaseApiResponseModel> UserInfoUpdate(UserModel data)
		{
			string payload = JsonConvert.SerializeObject(data);
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/utenti/update", payload);
			return new BaseApiResponseModel(response);
		}

		public async Task<BaseApiResponseModel> SmartphoneNotifyMe(NotifyMeRequest data)
		{
			string payload = JsonConvert.SerializeObject(data);
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/smartphone/notifyme", payload);
			return new BaseApiResponseModel(response);
		}

		public async Task<BaseApiResponseModel> SmartphoneRegister(SmartphoneRegisterRequest data)
		{
			string payload = JsonConvert.SerializeObject(data);
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/smartphone/register", payload);
			return new BaseApiResponseModel(response);
		}

		public async Task<BaseApiResponseModel> SmartphoneUnRegister(StringMessageRequest notificationToken)
		{
			string payload = JsonConvert.SerializeObject(notificationToken);
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/smartphone/unregister", payload);
			return new BaseApiResponseModel(response);
		}

		public async Task<EvoDeviceModel> DeviceInfoGet(string Uid)
		{
			// Uid is concatenated into the path with no encoding.
			HttpResponseMessage response = await GetRequest(AppDefines.BackendEvoUrl + "/device/" + Uid);
			EvoDeviceModel dev = await ParseHttpResponse<EvoDeviceModel>(response);
			// A null parse result is passed on as null; only a parsed device gets its localized
			// fields computed.
			if (dev != null)
			{
				dev.DataParsingAndConversion();	// Compute localized data
				return dev;
			}
			return null;
		}

		public async Task<BaseApiResponseModel> DeviceInfoUpdate(DeviceUpdateRequest data, string Uid)
		{
			string payload = JsonConvert.SerializeObject(data);
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/device/" + Uid, payload);
			return new BaseApiResponseModel(response);
		}

		public async Task<List<EvoDeviceModel>> DeviceListGet(int pageSize = 1000, int page = 1)
		{
			// With the defaults this asks for page 1 with a page size of 1000, as
			// .../device/1000/1/withlasttelemetry.
			HttpResponseMessage response = await GetRequest($"{AppDefines.BackendEvoUrl}/device/{pageSize}/{page}/withlasttelemetry");
			List<DeviceTelemetryResponse> tmpList = await ParseHttpResponse<List<DeviceTelemetryResponse>>(response);
			// A null parse result returns null while an empty array returns an empty list, so the
			// caller sees these as different results.
			if (tmpList != null)
			{
				List<EvoDeviceModel> devsList = new List<EvoDeviceModel>();
				if (tmpList.Count > 0)
				{
					foreach (var item in tmpList)
					{
						// Purge identical telemetries at same time comparing rounded values
						if (item.Telemetries != null)
						{
							var tmpTelemetryDataList = new List<TelemetryData>(item.Telemetries);
							if (tmpTelemetryDataList != null && tmpTelemetryDataList.Count > 0)
							{
								// Drops entries without a date, keeps the first entry for each
								// exact DateTelemetry in server order, then sorts newest first;
								// samples at times t1, t1, t0 become two entries, t1 then t0.
								tmpTelemetryDataList = tmpTelemetryDataList.Where(t => t.DateTelemetry != null)
																		   .GroupBy(d => d.DateTelemetry)
																		   .Select(d => d.FirstOrDefault())
																		   .OrderByDescending(t => t.DateTelemetry)
																		   .ToList();
							}
							// Device.Telemetries is replaced only when the response carried a
							// telemetry list; otherwise whatever the deserialized device already
							// holds is kept.
							item.Device.Telemetries = new List<TelemetryData>(tmpTelemetryDataList);
						}
						try
                        {
							// One extra GET per device, awaited in turn, so N devices cost N+1
							// requests; a failure leaves DeviceTwinProps unset and the device is
							// still added.
							item.Device.DeviceTwinProps = await DeviceTwinGet(item.Device.UID);
						}
						catch (Exception)
                        {
							//ignored
                        }
						// Runs once the twin and telemetries are attached; LastTest is copied from
						// the wrapper item after it.
						item.Device.DataParsingAndConversion();	// Compute localized data
						item.Device.LastTest = item.LastTest;
						devsList.Add(item.Device);
					}
				}
				return devsList;
			}
			return null;
		}

		public async Task<StringMessageRequest> DevicePair(string uid, string language)
		{
			// The language code is a path segment of a bodyless POST, and the reply is read as a
			// StringMessageRequest.
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/device/" + uid + "/pair/" + language);
			return await ParseHttpResponse<StringMessageRequest>(response);
		}

		public async Task<BaseApiResponseModel> DeviceUnPair(string uid)
		{
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/device/" + uid + "/unpair");
			return new BaseApiResponseModel(response);
		}

		public async Task<DeviceTwin> DeviceTwinGet(string uid)
		{
			// Also called once per device from DeviceListGet, where its exceptions are swallowed.
			HttpResponseMessage response = await GetRequest(AppDefines.BackendEvoUrl + "/devicetwin/" + uid);
			return await ParseHttpResponse<DeviceTwin>(response);
		}

		public async Task<BaseApiResponseModel> DeviceTwinSet(string uid, DeviceTwinPatch patch)
		{
			string payload = JsonConvert.SerializeObject(patch);
			string url = AppDefines.BackendEvoUrl + "/comandi/" + uid + "/update";
			HttpResponseMessage resp = null;
			try
			{
				resp = await PostRequest(url, payload, 120);
			}
			catch (Exception ex)
			{
				AppCenterHelpers.TrackError(ex, new Dictionary<string, string>
				{
					{ "url", url },
					{ "payload", payload }
				});
			}
			return new BaseApiResponseModel(resp);
		}

		public async Task<BaseApiResponseModel> DeviceAlarmArmedSet(string uid, bool alarmArmed)
		{
			// true maps to on and false to off, so arming sends a bodyless POST to
			// .../comandi/{uid}/alarm/on.
			var desiredState = "off";
			if (alarmArmed)
				desiredState = "on";
			string url = AppDefines.BackendEvoUrl + "/comandi/" + uid + "/alarm/" + desiredState;
			HttpResponseMessage resp = null;
			try
			{
				resp = await PostRequest(url);
			}
			catch (Exception ex)
			{
				AppCenterHelpers.TrackError(ex, new Dictionary<string, string>
				{
					{ "url", url },
					{ "payload", null }
				});
			}
			return new BaseApiResponseModel(resp);
		}

		public async Task<List<TelemetryData>> DeviceLastTelemetriesGet(string uid, int top = 5)
		{
			string tmpUrl = $"{AppDefines.BackendEvoUrl}/device/{uid}/telemetries/top/{top}";
			// Worked numbers: top 5 asks for 15 samples, while top 1 asks for exactly 1.
			if (top > 1)
			{
				// We request a list more big in size in order to have the last for each hour
				// At the end of this method we resize list to user request
				tmpUrl = $"{AppDefines.BackendEvoUrl}/device/{uid}/telemetries/top/{top + 10}";
			}
			HttpResponseMessage response = await GetRequest(tmpUrl);
			List<TelemetryData> tmpList = await ParseHttpResponse<List<TelemetryData>>(response);
			if (tmpList != null && tmpList.Count > 0)
			{
				try
				{
					// Purge worng and identical telemetries 
					List<TelemetryData> tmpPurgedResults = tmpList.Where(t => t.DateTelemetry != null)
															  .OrderByDescending(t => t.DateTelemetry)
															  .ToList();

					// Every entry left has a date, so this pass only removes repeats of the same
					// timestamp, keeping the first of each in the already sorted order.
					if (tmpPurgedResults != null && tmpPurgedResults.Count > 0)
					{
						// We remove exactly identical dates, if available...
						// ...we use them to have more samples available for drawing charts and detect them better
						tmpPurgedResults = tmpPurgedResults.Where(t => t.DateTelemetry != null)
														   .GroupBy(d => d.DateTelemetry)
														   .Select(d => d.FirstOrDefault())
														   .OrderByDescending(t => t.DateTelemetry)
														   .ToList();
					}

					// Now we trim the list to the requested amount
					if (tmpPurgedResults != null && tmpPurgedResults.Count > 0)
					{
						// Keeps the newest top entries, or all of them when fewer survive: 15
						// fetched, 12 after dedup, top 5 leaves 5. Top 0 yields an empty list, and
						// a negative top makes GetRange throw, which the catch below turns into
						// returning the list unpurged.
						tmpList = new List<TelemetryData>(tmpPurgedResults.GetRange(0, Math.Min(top, tmpPurgedResults.Count)));
					}
				}
				catch (Exception)
				{
					//ignored
				}
			}

			// A null or empty parse result is returned untouched.
			return tmpList;
		}

		public async Task<BaseApiResponseModel> PhoneNumberRegister(string language)
		{
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/utenti/phonenumbersend/" + language);
			return new BaseApiResponseModel(response);
		}

		public async Task<BaseApiResponseModel> PhoneNumberVerify(string pin)
		{
			// The PIN travels as a path segment of a bodyless POST.
			HttpResponseMessage response = await PostRequest(AppDefines.BackendEvoUrl + "/utenti/phonenumberverify/" + pin);
			return new BaseApiResponseModel(response);
		}

		public async Task<StringMessageRequest> SharingStart(string uid, string startTs, string stopTs)
		{
			// Timestamps are inserted into the path exactly as the caller formats them.
			HttpResponseMessage response = await GetRequest(AppDefines.BackendEvoUrl + "/share/start/" + uid + "/" + startTs + "/" + stopTs);
			return await ParseHttpResponse<StringMessageRequest>(response);
		}

		public async Task<StringMessageRequest> SharingStop(string uid, string sharingToken)
		{
			HttpResponseMessage response = await GetRequest(AppDefines.BackendEvoUrl + "/share/stop/" + uid + "/" + sharingToken);
			return await ParseHttpResponse<StringMessageRequest>(response);
		}

		public async Task<List<FotaInfoModel>> GetFotaFwsInfo()
		{
			// For Fota Fw Update for sure we don't need to add Bearer Token
			var tmpInstanceUsesBearerToken = _instanceUsesBearerToken;
			_instanceUsesBearerToken = false;
			HttpResponseMessage response;
			try
			{
				// FotaFwUpdateJsonUrl is a separate address, not built on BackendEvoUrl.
				response = await GetRequest(AppDefines.FotaFwUpdateJsonUrl);
			}
			finally
			{
				_instanceUsesBearerToken = tmpInstanceUsesBearerToken;
			}
			return await ParseHttpResponse<List<FotaInfoModel>>(response);
		}

		public async Task<SelfTest> SelfTestRead(string uid)
		{
			// A blank uid returns null without any request.
			if (string.IsNullOrWhiteSpace(uid))
				return null;
			HttpResponseMessage response = await GetRequest($"{AppDefines.BackendEvoUrl}/selftest/{uid}");
			return await ParseHttpResponse<SelfTest>(response);
		}

		public async Task<BaseApiResponseModel> SelfTestClear(string uid)
		{
			if (string.IsNullOrWhiteSpace(uid))
				return null;
			// Clearing is done with a GET, not a POST.
			HttpResponseMessage response = await GetRequest($"{AppDefines.BackendEvoUrl}/selftest/{uid}/clear");
			return new BaseApiResponseModel(response);
		}

		public async Task<SelfTest> SelfTestStart(string uid, int testDurationSeconds, int timeoutSeconds = -1)
		{
			if (string.IsNullOrWhiteSpace(uid))
				return null;
			if (testDurationSeconds <= 0)
				return null;

			// Any negative value, including the default -1, falls back to
			// AppDefines.DirectMethodsTimeout; zero is passed through unchanged.
			if (timeoutSeconds < 0)
				timeoutSeconds = AppDefines.DirectMethodsTimeout;

			HttpResponseMessage response = await PostRequest($"{AppDefines.BackendEvoUrl}/selftest/{uid}/{testDurationSeconds}", null, timeoutSeconds, false);
			// On a non-success status the body is not parsed as a SelfTest; the error, result,
			// status code and content from BaseApiResponseModel are copied into a new SelfTest, so
			// callers get one object type either way.
			if (!response.IsSuccessStatusCode)
			{
				var tmp = new SelfTest();
				var baseResponse = new BaseApiResponseModel(response);
				tmp.error = baseResponse.error;
				tmp.result = baseResponse.result;
				tmp.statusCode = baseResponse.statusCode;
				tmp.responseContent = baseResponse.responseContent;
				return tmp;
			}
			return await ParseHttpResponse<SelfTest>(response);
		}

		public async Task<BaseApiResponseModel> PingDirectMethod(string uid)
		{
			if (string.IsNullOrWhiteSpace(uid))
				return null;

			string url = $"{AppDefines.BackendEvoUrl}/selftest/{uid}/ping";
			HttpResponseMessage resp = null;
			try
			{
				// Uses the shared direct method timeout and no body; failures are logged and
				// turned into a result built from a null response.
				resp = await PostRequest(url, null, AppDefines.DirectMethodsTimeout, false);
			}
			catch (Exception ex)
			{
				AppCenterHelpers.TrackError(ex, new Dictionary<string, string>
				{
					{ "url", url },
					{ "payload", null }
				});
			}
			return new BaseApiResponseModel(resp);
		}

		public async Task<BaseApiResponseModel> DeviceDirectMethodSend(string Uid, DeviceMethodRequest methodData)
		{
			// Rejected locally with statusCode -1 and no request when the uid or method name is
			// blank or methodData is null.
			if (string.IsNullOrWhiteSpace(Uid) ||
				string.IsNullOrWhiteSpace(methodData?.Name))
				return new BaseApiResponseModel() { error = "Bad Method or Uid provided", statusCode = -1 };

			string payload = JsonConvert.SerializeObject(methodData);
			string url = AppDefines.BackendEvoUrl + "/device/" + Uid + "/method";
			HttpResponseMessage resp = null;
			try
			{
				// Allows two seconds beyond the method's own ConnectionTimeout, so 30 becomes 32
				// and the HTTP wait is longer than the method's connection timeout.
				resp = await PostRequest(url, payload, (methodData.ConnectionTimeout + 2), true, true);
			}
			catch (Exception ex)
			{
				AppCenterHelpers.TrackError(ex, new Dictionary<string, string>
				{
					{ "url", url },
					{ "payload", payload }
				});
			}
			return new BaseApiResponseModel(resp);
		}
	}
}
