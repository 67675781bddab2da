// Stand-in for the tracker backend: its in-memory state, loaded from seed.json, and the tracker-side behaviour (twin sync, self-test runs, pushes, SMS).
using Newtonsoft.Json;

namespace Backend
{
    /// <summary>
    /// Everything the backend knows. Collections are public so tests can read and change them
    /// between requests; requests run one at a time.
    /// </summary>
    public class BackendStore
    {
        public List<User> Users { get; } = new();
        /// <summary>Issued bearer tokens: token -> user id.</summary>
        public Dictionary<string, int> Tokens { get; } = new();
        public List<Tracker> Trackers { get; } = new();
        /// <summary>The FOTA firmware list.</summary>
        public List<Firmware> Firmwares { get; } = new();
        public List<Smartphone> Smartphones { get; } = new();
        public List<Push> Pushes { get; } = new();
        public List<SmsPin> SmsPins { get; } = new();
        public List<Mail> Mails { get; } = new();
        public List<Sharing> Sharings { get; } = new();
        public List<MethodCall> Methods { get; } = new();
        /// <summary>Bikes registered in CicloRegistro (CicloIDs).</summary>
        public HashSet<string> CicloBikes { get; } = new();
        /// <summary>CicloRegistro pairings: CicloID -> tracker uid.</summary>
        public Dictionary<string, string> CicloPairings { get; } = new();
        /// <summary>How long a tracker takes to run a self-test, at most the requested duration.</summary>
        public int SelfTestSeconds { get; set; } = 10;
        /// <summary>Below this battery percentage a tracker refuses a firmware update.</summary>
        public int FotaMinBattery { get; set; } = 30;
        /// <summary>Requests whose path starts with this get no reply: the connection drops, as on a failing network.</summary>
        public string DropPath { get; set; }
        int lastTestId = 10000;

        class Seed
        {
            public DateTime? SeedTime { get; set; }
            public List<User> Users { get; set; } = new();
            public List<Tracker> Trackers { get; set; } = new();
            public List<Firmware> Fota { get; set; } = new();
            public List<string> CicloBikes { get; set; } = new();
            public Dictionary<string, string> CicloPairings { get; set; } = new();
        }

        /// <summary>Loads the seed; its dates are moved so that seedTime becomes now.</summary>
        public BackendStore(string seedPath)
        {
            var seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(seedPath));
            var shift = seed.SeedTime == null ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Round((DateTime.UtcNow - seed.SeedTime.Value).TotalSeconds));
            DateTime? S(DateTime? d) => d?.Add(shift);
            long id = 0;
            foreach (var t in seed.Trackers)
            {
                var d = t.Device;
                d.DateLastMessage = S(d.DateLastMessage);
                d.DateSubscriptionExpiration = S(d.DateSubscriptionExpiration);
                d.DateProvisioning = d.DateProvisioning.Add(shift);
                d.DateInstallation = S(d.DateInstallation);
                d.DateFirstPairing = S(d.DateFirstPairing);
                d.DateLastPairing = S(d.DateLastPairing);
                d.DateLastAlarmCall = S(d.DateLastAlarmCall);
                foreach (var m in t.Telemetries)
                {
                    m.IdTelemetry = ++id;
                    m.DeviceUid = d.Uid;
                    m.DateTelemetry = m.DateTelemetry.Add(shift);
                    m.Year = m.DateTelemetry.Year;
                    m.BatteryLevel ??= d.BatteryLevel;
                }
                t.Telemetries.Sort((a, b) => b.DateTelemetry.CompareTo(a.DateTelemetry));
                if (t.LastTest != null)
                {
                    t.LastTest.Uid = d.Uid;
                    lastTestId = Math.Max(lastTestId, t.LastTest.IdTest);
                    t.LastTest.RequestDateToDevice = S(t.LastTest.RequestDateToDevice);
                    t.LastTest.StartTestDate = S(t.LastTest.StartTestDate);
                    t.LastTest.EndTestDate = S(t.LastTest.EndTestDate);
                }
                if (t.Reported == null)
                {
                    t.Reported = t.Desired.Clone();
                    t.Reported.FirmwareVersion = d.FirmwareVersion;
                }
            }
            Users.AddRange(seed.Users);
            Trackers.AddRange(seed.Trackers);
            Firmwares.AddRange(seed.Fota);
            CicloBikes.UnionWith(seed.CicloBikes);
            foreach (var p in seed.CicloPairings)
                CicloPairings[p.Key] = p.Value;
        }

        public Tracker Find(string uid) =>
            Trackers.FirstOrDefault(t => string.Equals(t.Uid, uid, StringComparison.OrdinalIgnoreCase));

        public User FindUser(string email) =>
            Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        public User UserOfToken(string token) =>
            token != null && Tokens.TryGetValue(token, out var id) ? Users.FirstOrDefault(u => u.UserId == id) : null;

        public string IssueToken(User user)
        {
            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            Tokens[token] = user.UserId;
            return token;
        }

        public IEnumerable<Tracker> TrackersOf(int userId) => Trackers.Where(t => t.Device.IdUtente == userId);

        /// <summary>Sends a push to every phone of the account, in the language its app runs.</summary>
        public void SendPush(int userId, string textEn, string textIt)
        {
            foreach (var phone in Smartphones.Where(p => p.UserId == userId))
            {
                var text = phone.AppLanguage == "it" ? textIt : textEn;
                Pushes.Add(new Push(phone.Token, userId, text, DateTime.UtcNow));
                Console.WriteLine($"[push] {phone.Token}: {text}");
            }
        }

        public SmsPin SendPin(User user)
        {
            var sms = new SmsPin { UserId = user.UserId, Phone = user.PhoneNumber, Pin = Random.Shared.Next(0, 10000).ToString("D4") };
            SmsPins.Add(sms);
            Console.WriteLine($"[sms] {sms.Phone} PIN {sms.Pin}");
            return sms;
        }

        public Mail SendMail(User user, string kind, string baseUrl)
        {
            var code = Guid.NewGuid().ToString("N");
            var mail = new Mail { UserId = user.UserId, To = user.Email, Kind = kind, Code = code, Link = $"{baseUrl}/api/utenti/confirm/{code}" };
            Mails.Add(mail);
            Console.WriteLine($"[mail] {mail.To} {kind}: {mail.Link}");
            return mail;
        }

        /// <summary>An online tracker takes the desired twin; its reported firmware stays the one it runs.</summary>
        public void Sync(Tracker t)
        {
            if (!t.Online)
                return;
            t.Reported = t.Desired.Clone();
            t.Reported.FirmwareVersion = t.Device.FirmwareVersion;
        }

        /// <summary>Runs before each request: online trackers sync their twin and move their self-test on.</summary>
        public void Tick(DateTime now)
        {
            foreach (var t in Trackers.Where(t => t.Online))
            {
                Sync(t);
                var test = t.LastTest;
                if (test?.TestStatus == 1)
                {
                    test.TestStatus = 2;
                    test.StartTestDate = now;
                }
                else if (test?.TestStatus == 2 && now >= test.StartTestDate.Value.AddSeconds(Math.Min(test.DurataPrevista, SelfTestSeconds)))
                {
                    FinishSelfTest(t, now);
                }
            }
        }

        void FinishSelfTest(Tracker t, DateTime now)
        {
            var d = t.Device;
            int battery = d.BatteryLevel ?? 0;
            bool charger = d.PowerSupplyEnabled == true, gps = t.Telemetries.Count > 0;
            var test = t.LastTest;
            test.TestStatus = gps && battery >= 20 ? 3 : 4;
            test.EndTestDate = now;
            test.Risultati = $"{test.IdTest},{(charger ? 1 : 0)},{(charger ? 1 : 2)},{(gps ? 1 : 0)},{Math.Min(5, (battery + 19) / 20)},{(gps ? 9 : 0)}";
            SendPush(d.IdUtente, $"Autotest {t.Name}", $"Autotest {t.Name}");
        }

        public SelfTest StartSelfTest(Tracker t, int duration)
        {
            return t.LastTest = new SelfTest { IdTest = ++lastTestId, Uid = t.Uid, TestStatus = 1, DurataPrevista = duration, RequestDateToDevice = DateTime.UtcNow };
        }
    }
}
