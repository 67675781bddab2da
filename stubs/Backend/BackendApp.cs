// Stand-in for the tracker backend: the REST routes the app calls under /api, the FOTA firmware list and the CicloRegistro pairing API.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public static class BackendApp
    {
        static readonly JsonSerializerSettings JsonOut = new() { NullValueHandling = NullValueHandling.Ignore };
        static readonly string[] OpenRoutes = { "/api/token/create", "/api/utenti/register", "/api/utenti/passwordrecovery", "/api/utenti/confirm/" };

        /// <summary>DeviceTwinPatch: set flag, value key, twin key.</summary>
        static readonly (string Flag, string Key, string TwinKey)[] PatchKeys =
        {
            ("setAlarmArmed", "alarmArmed", "alarmArmed"), ("setAlarmCommand", "alarmCommand", "alarmCommand"),
            ("setFineTrackingTimestamp", "fineNorribexTimestamp", "fineNorribexTimestamp"),
            ("setCrashDetection", "crashDetection", "crashDetection"), ("setPowerCutDetection", "powerCutDetection", "powerCutDetection"),
            ("setJammerDetection", "jammerDetection", "jammerDetection"),
            ("setTimemovementDetection", "timemovementDetection", "timemovementDetection"),
            ("setTimemovementTable", "timemovementTable", "timemovementTable"),
            ("setMaxSpeedDetection", "maxSpeedDetection", "maxSpeedDetection"),
            ("setLowVoltageDetection", "lowVoltageDetection", "lowVoltageDetection"),
            ("setAccelerometerSensitivity", "accelerometerSensitivity", "accelerometerSensitivity"),
            ("setAccelerometerTimeout", "accelerometerTimeout", "accelerometerTimeout"),
            ("setCicloID", "cicloID", "CicloID"), ("setTransportMode", "transportMode", "TransportMode"),
        };

        /// <summary>
        /// The blob container the app's tracker photos go to, created in the storage that
        /// EVLEVIA_STORAGE_CONNECTION names (Azurite here), when set.
        /// </summary>
        static void CreatePicturesContainer()
        {
            var connection = Environment.GetEnvironmentVariable("EVLEVIA_STORAGE_CONNECTION");
            if (string.IsNullOrWhiteSpace(connection))
                return;
            try
            {
                new Azure.Storage.Blobs.BlobContainerClient(connection, "evo-mobile-app-pics").CreateIfNotExists();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[backend] blob storage: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the server. Args go to WebApplication (so --urls works); --seed names the seed
        /// file, else seed.json beside the assembly.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var store = new BackendStore(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(store);
            CreatePicturesContainer();
            var app = builder.Build();
            var gate = new SemaphoreSlim(1);
            app.Use(async (c, next) =>
            {
                await gate.WaitAsync();
                try
                {
                    store.Tick(DateTime.UtcNow);
                    var path = c.Request.Path.Value ?? "";
                    if (store.DropPath != null && path.StartsWith(store.DropPath))
                    {
                        c.Abort();
                        return;
                    }
                    if (path.StartsWith("/api/") && !OpenRoutes.Any(r => path.StartsWith(r)))
                    {
                        var auth = c.Request.Headers.Authorization.ToString();
                        var user = store.UserOfToken(auth.StartsWith("Bearer ") ? auth[7..].Trim() : auth);
                        if (user == null)
                        {
                            c.Response.StatusCode = 401;
                            await c.Response.WriteAsync("AUTHINVALID");
                            return;
                        }
                        c.Items["user"] = user;
                    }
                    await next();
                }
                catch (Exception e) when (e is JsonException or FormatException or InvalidCastException or ArgumentException)
                {
                    c.Response.StatusCode = 400;
                    await c.Response.WriteAsync("GENERIC ERROR");
                }
                finally
                {
                    gate.Release();
                    Console.WriteLine($"[backend] {c.Request.Method} {c.Request.Path} {c.Response.StatusCode}");
                }
            });
            MapAccount(app, store);
            MapDevices(app, store);
            MapCicloRegistro(app, store);
            app.MapGet("/fota/fwUpdate-versions.json", () => Json(store.Firmwares));
            return app;
        }

        static IResult Json(object o, int status = 200) => Results.Text(JsonConvert.SerializeObject(o, JsonOut), "application/json", null, status);

        static IResult Text(string s, int status = 200) => Results.Text(s, "text/plain", null, status);

        static async Task<T> Body<T>(HttpContext c)
        {
            using var reader = new StreamReader(c.Request.Body);
            var text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text);
        }

        static User Me(HttpContext c) => (User)c.Items["user"];

        static string BaseUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

        static void MapAccount(WebApplication app, BackendStore s)
        {
            var api = app.MapGroup("/api");
            api.MapPost("/token/create", async (HttpContext c) =>
            {
                var req = await Body<JObject>(c);
                var user = s.FindUser((string)req?["email"]);
                if (user == null)
                    return Text("ServerErr_UserNotFound", 404);
                if (user.Password != (string)req["password"])
                {
                    user.WrongAttempts++;
                    return Text("ServerErr_WrongPassword", 400);
                }
                if (!user.Active)
                    return Text("PENDING", 403);
                user.WrongAttempts = 0;
                return Json(new JObject { ["id"] = user.UserId, ["Token"] = s.IssueToken(user), ["TipoGruppo"] = user.GroupType, ["RouliGruppo"] = user.DevicesMax });
            });
            api.MapPost("/token/verify", (HttpContext c) =>
            {
                var me = Me(c);
                me.NDevices = s.TrackersOf(me.UserId).Count();
                me.NPhones = s.Smartphones.Count(p => p.UserId == me.UserId);
                return Json(me);
            });
            api.MapPost("/utenti/register", async (HttpContext c) =>
            {
                var req = await Body<JObject>(c);
                var user = req?["user"]?.ToObject<User>();
                var password = (string)req?["password"];
                if (string.IsNullOrWhiteSpace(user?.Email) || !user.Email.Contains('@') || (password?.Length ?? 0) < 6)
                    return Text("GENERIC ERROR", 400);
                if (s.FindUser(user.Email) != null)
                    return Text("ERR-DUPLICATE", 409);
                user.Email = user.Email.Trim();
                user.UserId = s.Users.Select(u => u.UserId).Append(1000).Max() + 1;
                user.Password = password;
                user.Active = false;
                user.Language = string.IsNullOrWhiteSpace(user.Language) ? (string)req["lingua"] ?? "en" : user.Language;
                user.PhoneVerified = false;
                user.WrongAttempts = user.NDevices = user.NPhones = 0;
                user.GroupType = 1;
                user.DevicesMax = 3;
                s.Users.Add(user);
                s.SendMail(user, "activate", BaseUrl(c));
                return Json(user);
            });
            api.MapGet("/utenti/confirm/{code}", (string code) =>
            {
                var mail = s.Mails.FirstOrDefault(m => m.Code == code && !m.Confirmed);
                var user = s.Users.FirstOrDefault(u => u.UserId == mail?.UserId);
                if (user == null)
                    return Text("ERR-NOTFOUND", 404);
                mail.Confirmed = true;
                user.Active = true;
                return Text("Account activated");
            });
            api.MapPost("/utenti/passwordrecovery", async (HttpContext c) =>
            {
                var req = await Body<JObject>(c);
                var user = s.FindUser((string)req?["email"]);
                if (user == null)
                    return Text("ERR-NOTFOUND", 404);
                var password = (string)req["newpassword"];
                if ((password?.Length ?? 0) < 6)
                    return Text("GENERIC ERROR", 400);
                user.Password = password;
                return Text("OK");
            });
            api.MapPost("/utenti/changepassword", async (HttpContext c) =>
            {
                var req = await Body<JObject>(c);
                var me = Me(c);
                if ((string)req?["oldPassword"] != me.Password)
                    return Text("ServerErr_WrongPassword", 400);
                var password = (string)req["newPassword"];
                if ((password?.Length ?? 0) < 6)
                    return Text("GENERIC ERROR", 400);
                me.Password = password;
                return Text("OK");
            });
            api.MapPost("/utenti/update", async (HttpContext c) =>
            {
                var req = await Body<User>(c);
                if (req == null)
                    return Text("GENERIC ERROR", 400);
                var me = Me(c);
                (me.Name, me.Surname, me.Street, me.PostalCode, me.City, me.Region) = (req.Name, req.Surname, req.Street, req.PostalCode, req.City, req.Region);
                (me.FiscalCode, me.VatNumber) = (req.FiscalCode, req.VatNumber);
                if (!string.IsNullOrWhiteSpace(req.Language))
                    me.Language = req.Language;
                var phone = req.PhoneNumber?.Replace(" ", "");
                phone = string.IsNullOrEmpty(phone) ? null : phone;
                if (phone != me.PhoneNumber)
                    (me.PhoneNumber, me.PhoneVerified) = (phone, false);
                return Text("OK");
            });
            api.MapPost("/utenti/phonenumbersend/{lang}", (HttpContext c) =>
            {
                var me = Me(c);
                if (string.IsNullOrWhiteSpace(me.PhoneNumber))
                    return Text("GENERIC ERROR", 400);
                s.SendPin(me);
                return Text("OK");
            });
            api.MapPost("/utenti/phonenumberverify/{pin}", (string pin, HttpContext c) =>
            {
                var me = Me(c);
                var sms = s.SmsPins.LastOrDefault(p => p.UserId == me.UserId && !p.Used && p.Phone == me.PhoneNumber);
                if (sms == null || sms.Pin != pin.Trim())
                    return Text("GENERIC ERROR", 400);
                sms.Used = true;
                me.PhoneVerified = true;
                return Text("OK");
            });
            api.MapPost("/smartphone/register", async (HttpContext c) =>
            {
                var phone = await Body<Smartphone>(c);
                if (string.IsNullOrWhiteSpace(phone?.Token))
                    return Text("GENERIC ERROR", 400);
                s.Smartphones.RemoveAll(p => p.Token == phone.Token);
                phone.UserId = Me(c).UserId;
                s.Smartphones.Add(phone);
                return Text("OK");
            });
            api.MapPost("/smartphone/unregister", async (HttpContext c) =>
            {
                var token = (string)(await Body<JObject>(c))?["Content"];
                return s.Smartphones.RemoveAll(p => p.Token == token && p.UserId == Me(c).UserId) > 0 ? Text("OK") : Text("ERR-NOTFOUND", 404);
            });
            api.MapPost("/smartphone/notifyme", async (HttpContext c) =>
            {
                var req = await Body<JObject>(c);
                var (t, err) = Owned(s, c, (string)req?["idDevice"]);
                if (err != null)
                    return err;
                s.SendPush(t.Device.IdUtente, (string)req["messageEn"], (string)req["messageIt"]);
                return Text("OK");
            });
        }

        /// <summary>The tracker, if it exists and belongs to the caller; else the error reply.</summary>
        static (Tracker, IResult) Owned(BackendStore s, HttpContext c, string uid)
        {
            var t = s.Find(uid);
            if (t == null)
                return (null, Text("ERR-NOTFOUND", 404));
            return t.Device.IdUtente == Me(c).UserId ? (t, null) : (null, Text("AUTHINVALID", 403));
        }

        static void MapDevices(WebApplication app, BackendStore s)
        {
            var api = app.MapGroup("/api");
            api.MapGet("/device/{pageSize:int}/{page:int}/withlasttelemetry", (int pageSize, int page, HttpContext c) =>
            {
                if (pageSize < 1 || page < 1)
                    return Text("GENERIC ERROR", 400);
                return Json(s.TrackersOf(Me(c).UserId).Skip((page - 1) * pageSize).Take(pageSize)
                    .Select(t => new { device = t.Device, telemetries = t.Telemetries.Take(1), lastTest = t.LastTest }));
            });
            api.MapGet("/device/{uid}", (string uid, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                return err ?? Json(t.Device);
            });
            api.MapPost("/device/{uid}", async (string uid, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                if (err != null)
                    return err;
                var req = await Body<JObject>(c);
                int model = (int?)req?["modelloTipo"] ?? t.Device.ModelType;
                if (req == null || model < 0 || model > 7)
                    return Text("GENERIC ERROR", 400);
                t.Device.FriendlyName = (string)req["friendlyName"] ?? t.Device.FriendlyName;
                t.Device.SerialNumber = (string)req["serialNumber"] ?? t.Device.SerialNumber;
                t.Device.ModelType = model;
                return Text("OK");
            });
            api.MapPost("/device/{uid}/pair/{lang}", (string uid, HttpContext c) =>
            {
                var t = s.Find(uid);
                var me = Me(c);
                if (t == null)
                    return Text("INVALID DEVICE", 404);
                if (t.Device.IdUtente == me.UserId)
                    return Text("OK");
                if (t.Device.IdUtente != 0)
                    return Text("ERROR: device paired to another account", 409);
                var personal = s.TrackersOf(me.UserId).Count(x => x.Desired.DeviceType?.ToUpperInvariant().StartsWith("FLEET") != true);
                if (personal >= Math.Max(me.DevicesMax, 3))
                    return Text("ERROR: device limit reached", 403);
                t.Device.IdUtente = me.UserId;
                t.Device.DateFirstPairing ??= DateTime.UtcNow;
                t.Device.DateLastPairing = DateTime.UtcNow;
                return Text("OK");
            });
            api.MapPost("/device/{uid}/unpair", (string uid, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                if (err != null)
                    return err;
                t.Device.IdUtente = 0;
                t.Device.IsAlarm = false;
                t.Desired.AlarmArmed = false;
                s.Sync(t);
                s.Sharings.ForEach(x => x.Stopped |= x.Uid == t.Uid);
                return Text("OK");
            });
            api.MapGet("/device/{uid}/telemetries/top/{n:int}", (string uid, int n, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                return err ?? (n < 1 ? Text("GENERIC ERROR", 400) : Json(t.Telemetries.Take(n)));
            });
            api.MapPost("/device/{uid}/method", async (string uid, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                if (err != null)
                    return err;
                var req = await Body<JObject>(c);
                string name = (string)req?["Name"], payload = (string)req?["Payload"];
                var (status, text) = !t.Online ? (504, "Device not connected")
                    : name == "PING" ? (200, "OK")
                    : name == "fwUpdate" ? FwUpdate(s, t, payload)
                    : (501, "Method not implemented");
                s.Methods.Add(new MethodCall(t.Uid, name, payload, status, DateTime.UtcNow));
                return Text(text, status);
            });
            api.MapGet("/devicetwin/{uid}", (string uid, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                return err ?? Json(t.Desired);
            });
            api.MapPost("/comandi/{uid}/update", async (string uid, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                if (err != null)
                    return err;
                var patch = await Body<JObject>(c) ?? new JObject();
                var twin = JObject.FromObject(t.Desired);
                foreach (var (flag, key, twinKey) in PatchKeys.Where(k => (bool?)patch[k.Flag] == true))
                    twin[twinKey] = patch[key] ?? JValue.CreateNull();
                t.Desired = twin.ToObject<Twin>();
                if (string.IsNullOrWhiteSpace(t.Desired.CicloID))
                    t.Desired.CicloID = null;
                s.Sync(t);
                return Text("OK");
            });
            api.MapPost("/comandi/{uid}/alarm/{state}", (string uid, string state, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                if (err != null)
                    return err;
                if (state != "on" && state != "off")
                    return Text("GENERIC ERROR", 400);
                t.Desired.AlarmArmed = state == "on";
                if (state == "off")
                    t.Device.IsAlarm = false;
                s.Sync(t);
                return Text("OK");
            });
            api.MapGet("/share/start/{uid}/{start}/{stop}", (string uid, string start, string stop, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                if (err != null)
                    return err;
                if (!long.TryParse(start, out var from) || !long.TryParse(stop, out var to) || to <= from)
                    return Text("GENERIC ERROR", 400);
                var sharing = new Sharing { Token = Guid.NewGuid().ToString("N"), Uid = t.Uid, UserId = t.Device.IdUtente, Start = from, Stop = to };
                s.Sharings.Add(sharing);
                return Text(sharing.Token);
            });
            api.MapGet("/share/stop/{uid}/{token}", (string uid, string token, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                if (err != null)
                    return err;
                var sharing = s.Sharings.FirstOrDefault(x => x.Uid == t.Uid && x.Token == token && !x.Stopped);
                if (sharing == null)
                    return Text("ERR-NOTFOUND", 404);
                sharing.Stopped = true;
                return Text("OK");
            });
            api.MapGet("/selftest/{uid}", (string uid, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                return err ?? (t.LastTest == null ? Text("ERR-NOTFOUND", 404) : Json(t.LastTest));
            });
            api.MapGet("/selftest/{uid}/clear", (string uid, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                if (err != null)
                    return err;
                t.LastTest = null;
                return Text("OK");
            });
            api.MapPost("/selftest/{uid}/ping", (string uid, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                return err ?? (t.Online ? Text("OK") : Text("Device not connected", 504));
            });
            api.MapPost("/selftest/{uid}/{duration:int}", (string uid, int duration, HttpContext c) =>
            {
                var (t, err) = Owned(s, c, uid);
                if (err != null)
                    return err;
                if (!t.Online)
                    return Text("Device not connected", 504);
                if (duration <= 0)
                    return Text("GENERIC ERROR", 400);
                if (t.LastTest?.TestStatus is 1 or 2)
                    return Text("Self-test already running", 409);
                return Json(s.StartSelfTest(t, duration));
            });
        }

        /// <summary>The fwUpdate direct method: the payload is a FOTA list entry for the tracker's hardware family.</summary>
        static (int, string) FwUpdate(BackendStore s, Tracker t, string payload)
        {
            var d = t.Device;
            if ((d.BatteryLevel ?? 0) < s.FotaMinBattery)
                return (403, "Battery too low");
            string version = null;
            try { version = JsonConvert.DeserializeObject<Firmware>(payload ?? "")?.FwVersion; } catch (JsonException) { }
            var fw = s.Firmwares.FirstOrDefault(f => f.FwVersion == version);
            char family = d.HwVersion?.FirstOrDefault() is '1' or '2' ? '2' : '3';
            if (fw == null || fw.FwVersion[0] != family)
                return (400, "Firmware not valid for this tracker");
            d.FirmwareVersion = fw.FwVersion;
            s.Sync(t);
            s.SendPush(d.IdUtente, $"Firmware {fw.FwVersion} installed ({t.Name})", $"Firmware {fw.FwVersion} installato ({t.Name})");
            return (200, "OK");
        }

        /// <summary>CicloRegistro: POST pairs a NorribexID (tracker uid) with a CicloID, DELETE removes it, GET reads it.</summary>
        static void MapCicloRegistro(WebApplication app, BackendStore s)
        {
            var ciclo = app.MapGroup("/cicloregistro");
            ciclo.AddEndpointFilter(async (ctx, next) =>
                string.IsNullOrWhiteSpace(ctx.HttpContext.Request.Headers.Authorization) ? Text("Unauthorized", 401) : await next(ctx));
            ciclo.MapPost("", async (HttpContext c) =>
            {
                var req = await Body<JObject>(c);
                string uid = (string)req?["NorribexID"], cicloId = (string)req?["CicloID"];
                if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(cicloId))
                    return Text("NorribexID and CicloID are required", 400);
                var t = s.Find(uid);
                if (t == null)
                    return Text("NorribexID not found", 404);
                if (!s.CicloBikes.Contains(cicloId))
                    return Text("CicloID not found", 404);
                if (s.CicloPairings.TryGetValue(cicloId, out var paired))
                    return paired == t.Uid ? Text("Pairing verified") : Text("CicloID already paired to another tracker", 409);
                foreach (var old in s.CicloPairings.Where(p => p.Value == t.Uid).ToList())
                    s.CicloPairings.Remove(old.Key);
                s.CicloPairings[cicloId] = t.Uid;
                return Text("Pairing registered");
            });
            ciclo.MapDelete("", async (HttpContext c) =>
            {
                var req = await Body<JObject>(c);
                string uid = (string)req?["NorribexID"], cicloId = (string)req?["CicloID"] ?? "";
                if (!s.CicloPairings.TryGetValue(cicloId, out var paired) || !string.Equals(paired, uid, StringComparison.OrdinalIgnoreCase))
                    return Text("Pairing not found", 404);
                s.CicloPairings.Remove(cicloId);
                return Results.StatusCode(204);
            });
            ciclo.MapGet("/{id}", (string id) =>
            {
                var pair = s.CicloPairings.FirstOrDefault(p => p.Key == id || string.Equals(p.Value, id, StringComparison.OrdinalIgnoreCase));
                return pair.Key == null ? Text("Pairing not found", 404) : Json(new { NorribexID = pair.Value, CicloID = pair.Key });
            });
        }
    }
}
