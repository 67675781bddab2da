// Stand-in for Xamarin.Essentials FileSystem, SecureStorage and Preferences: the app's data folder and
// two JSON files in it, read and written on every call so values survive a restart.
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        /// <summary>EVLEVIA_APPDATA, else ~/.local/share/EvleVia; created when missing.</summary>
        public static string AppDataDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("EVLEVIA_APPDATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "EvleVia");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    /// <summary>A JSON object file in the app data folder, re-read on each call and replaced atomically on change.</summary>
    internal static class JsonFile
    {
        static readonly object gate = new object();
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        internal static T Read<T>(string name, Func<JObject, T> read)
        {
            lock (gate)
                return read(Load(Path.Combine(FileSystem.AppDataDirectory, name)));
        }

        internal static T Change<T>(string name, Func<JObject, T> change)
        {
            lock (gate)
            {
                var path = Path.Combine(FileSystem.AppDataDirectory, name);
                var data = Load(path);
                var result = change(data);
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, data.ToString());
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
                return result;
            }
        }

        static JObject Load(string path)
        {
            var text = File.Exists(path) ? File.ReadAllText(path) : null;
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JsonConvert.DeserializeObject<JObject>(text, settings);
        }

        internal static void NotBlank(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentNullException(name);
        }
    }

    public static class SecureStorage
    {
        const string FileName = "securestorage.json";

        /// <summary>The stored value, or null when the key is missing.</summary>
        public static Task<string> GetAsync(string key)
        {
            JsonFile.NotBlank(key, nameof(key));
            return Task.FromResult(JsonFile.Read(FileName, data => (string)data[key]));
        }

        public static Task SetAsync(string key, string value)
        {
            JsonFile.NotBlank(key, nameof(key));
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            // Values are written as plain JSON text to securestorage.json. Xamarin.Essentials
            // SecureStorage protects them with the platform's key store.
            JsonFile.Change(FileName, data => data[key] = value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            JsonFile.NotBlank(key, nameof(key));
            return JsonFile.Change(FileName, data => data.Remove(key));
        }
    }

    public static class Preferences
    {
        const string FileName = "preferences.json";

        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);

        public static int Get(string key, int defaultValue) => Get<int>(key, defaultValue);

        public static void Set(string key, bool value) => Set<bool>(key, value);

        public static void Set(string key, int value) => Set<int>(key, value);

        internal static T Get<T>(string key, T defaultValue)
        {
            JsonFile.NotBlank(key, nameof(key));
            return JsonFile.Read(FileName, data => data.TryGetValue(key, out var token) ? token.ToObject<T>() : defaultValue);
        }

        internal static void Set<T>(string key, T value)
        {
            JsonFile.NotBlank(key, nameof(key));
            JsonFile.Change(FileName, data => data[key] = JToken.FromObject(value));
        }
    }
}
