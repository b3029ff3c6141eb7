// Stand-in for the Xamarin.Essentials package (its netstandard build only throws off a device):
// Preferences, kept as a JSON object in preferences.json under the storage folder
// (RALRONEX_STORAGE, default ./storage).
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly object _lock = new object();
        static JsonObject _values;

        static string FilePath
        {
            get
            {
                string storage = Environment.GetEnvironmentVariable("RALRONEX_STORAGE");
                if (string.IsNullOrEmpty(storage))
                {
                    storage = "storage";
                }
                return Path.Combine(Path.GetFullPath(storage), "preferences.json");
            }
        }

        public static string Get(string key, string defaultValue) => Read(key, defaultValue);

        public static int Get(string key, int defaultValue) => Read(key, defaultValue);

        public static bool Get(string key, bool defaultValue) => Read(key, defaultValue);

        public static float Get(string key, float defaultValue) => Read(key, defaultValue);

        // A null string removes the key, as on the device.
        public static void Set(string key, string value) => Write(key, value == null ? null : ToNode(value));

        public static void Set(string key, int value) => Write(key, ToNode(value));

        public static void Set(string key, bool value) => Write(key, ToNode(value));

        public static void Set(string key, float value) => Write(key, ToNode(value));

        // Kept in the same form as values loaded from the file, so a value reads back alike
        // before and after a restart.
        static JsonNode ToNode<T>(T value) => JsonValue.Create(JsonSerializer.SerializeToElement(value));

        static T Read<T>(string key, T defaultValue)
        {
            lock (_lock)
            {
                Load();
                if (_values.TryGetPropertyValue(key, out JsonNode node) && node is JsonValue value
                    && value.TryGetValue(out T result))
                {
                    return result;
                }
                return defaultValue;
            }
        }

        static void Write(string key, JsonNode value)
        {
            lock (_lock)
            {
                Load();
                if (value == null)
                {
                    _values.Remove(key);
                }
                else
                {
                    _values[key] = value;
                }
                Save();
            }
        }

        static void Load()
        {
            if (_values != null)
            {
                return;
            }
            string path = FilePath;
            _values = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
                : new JsonObject();
        }

        // Written to a temporary file first so a crash mid-write keeps the old file.
        static void Save()
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, _values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, true);
        }
    }
}
