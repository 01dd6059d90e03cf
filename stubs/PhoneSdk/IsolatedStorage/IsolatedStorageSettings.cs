// Stand-in for the phone's System.IO.IsolatedStorage.IsolatedStorageSettings: the application's settings
// dictionary, loaded from and saved by Save() to a file in the isolated store (JSON with each value's type).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static readonly object sync = new object();
        private static IsolatedStorageSettings applicationSettings;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (sync)
                {
                    if (applicationSettings == null)
                        applicationSettings = Load();
                    return applicationSettings;
                }
            }
        }

        /// <summary>Forgets the loaded settings; the next use reads them again from the store.</summary>
        public static void Reset()
        {
            // The phone's class has no such method; here it makes the next use of
            // ApplicationSettings read the settings file again.
            lock (sync)
                applicationSettings = null;
        }

        public object this[string key]
        {
            get { lock (sync) return values[key]; }
            set { lock (sync) values[key] = value; }
        }

        public int Count
        {
            get { lock (sync) return values.Count; }
        }

        public bool Contains(string key)
        {
            lock (sync)
                return values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            lock (sync)
                values.Add(key, value);
        }

        public bool Remove(string key)
        {
            lock (sync)
                return values.Remove(key);
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (sync)
            {
                object stored;
                if (values.TryGetValue(key, out stored) && stored is T)
                {
                    value = (T)stored;
                    return true;
                }
                value = default(T);
                return false;
            }
        }

        /// <summary>
        /// The phone's class also saves the dictionary when the application closes, and it
        /// serializes values with the data contract serializer; this stub writes the file only when
        /// Save is called, and it stores each value as JSON together with its runtime type.
        /// </summary>
        public void Save()
        {
            var entries = new List<Entry>();
            lock (sync)
            {
                foreach (var pair in values)
                {
                    entries.Add(new Entry
                    {
                        Key = pair.Key,
                        Type = pair.Value == null ? null : pair.Value.GetType().AssemblyQualifiedName,
                        Value = pair.Value == null ? null : JsonSerializer.Serialize(pair.Value, pair.Value.GetType())
                    });
                }
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                using (var stream = store.OpenFile(FileName, FileMode.Create, FileAccess.Write))
                {
                    JsonSerializer.Serialize(stream, entries);
                }
            }
        }

        private static IsolatedStorageSettings Load()
        {
            var settings = new IsolatedStorageSettings();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                    return settings;
                using (var stream = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                {
                    foreach (var entry in JsonSerializer.Deserialize<List<Entry>>(stream))
                    {
                        settings.values[entry.Key] = entry.Type == null
                            ? null : JsonSerializer.Deserialize(entry.Value, Type.GetType(entry.Type, true));
                    }
                }
            }
            return settings;
        }

        private sealed class Entry
        {
            public string Key { get; set; }

            public string Type { get; set; }

            public string Value { get; set; }
        }
    }
}
