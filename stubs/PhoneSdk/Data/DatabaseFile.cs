// Part of the stand-in for System.Data.Linq: the database file in the isolated store, a JSON document
// { "SchemaVersion": n, "Tables": { "<entity class>": { "NextId": n, "Rows": { "<key>": { "<column>": value } } } } }.
// Every read and write of it goes through Sync, one lock for the whole process.
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Data.Linq
{
    /// <summary>
    /// Keeps the tables of a data context in this one JSON file in the isolated store, where the
    /// phone's LINQ to SQL keeps a SQL Server Compact database file.
    /// </summary>
    internal static class DatabaseFile
    {
        public static readonly object Sync = new object();

        private static string _cachedPath;
        private static DateTimeOffset _cachedStamp;
        private static JsonObject _cached;

        public static bool Exists(string path)
        {
            lock (Sync)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    return store.FileExists(path);
                }
            }
        }

        // The document as the file holds it now; callers hold Sync while they use it.
        public static JsonObject Read(string path)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(path))
                {
                    _cached = null;
                    throw new InvalidOperationException("The database file " + path + " does not exist.");
                }
                var stamp = store.GetLastWriteTime(path);
                if (_cached == null || _cachedPath != path || _cachedStamp != stamp)
                {
                    using (var stream = store.OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        _cached = JsonNode.Parse(stream).AsObject();
                    }
                    _cachedPath = path;
                    _cachedStamp = stamp;
                }
                return _cached;
            }
        }

        public static void Write(string path, JsonObject document)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                _cached = null;
                using (var stream = store.OpenFile(path, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new Utf8JsonWriter(stream))
                {
                    document.WriteTo(writer);
                }
                _cached = document;
                _cachedPath = path;
                _cachedStamp = store.GetLastWriteTime(path);
            }
        }

        // Forgets the cached document, so that the next read parses the file again.
        public static void Forget()
        {
            _cached = null;
        }

        public static JsonObject Table(JsonObject document, MetaTable table)
        {
            var tables = document["Tables"] as JsonObject;
            if (tables == null)
            {
                document["Tables"] = tables = new JsonObject();
            }
            var node = tables[table.Name] as JsonObject;
            if (node == null)
            {
                tables[table.Name] = node = new JsonObject { ["NextId"] = 1, ["Rows"] = new JsonObject() };
            }
            return node;
        }

        public static JsonObject Rows(JsonObject document, MetaTable table)
        {
            return (JsonObject)Table(document, table)["Rows"];
        }

        public static JsonNode ToJson(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Binary binary)
            {
                return JsonValue.Create(Convert.ToBase64String(binary.ToArray()));
            }
            return JsonSerializer.SerializeToNode(value, value.GetType());
        }

        public static object FromJson(JsonNode node, Type type)
        {
            if (node == null)
            {
                return null;
            }
            if (type == typeof(Binary))
            {
                return new Binary(Convert.FromBase64String(node.GetValue<string>()));
            }
            return node.Deserialize(type);
        }
    }
}
