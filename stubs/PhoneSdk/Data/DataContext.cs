// Stand-in for System.Data.Linq.DataContext over the phone's local database file ("Data Source=isostore:/<file>"),
// kept as a JSON document in the isolated store (see DatabaseFile). One object per row per context; SubmitChanges
// merges this context's inserts, deletes and changed columns into what the file holds at that moment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Data.Linq
{
    public enum RefreshMode
    {
        KeepCurrentValues,
        KeepChanges,
        OverwriteCurrentValues
    }

    public class DataContext : IDisposable
    {
        private readonly string _path;
        private readonly Dictionary<MetaTable, Dictionary<object, object>> _identity = new Dictionary<MetaTable, Dictionary<object, object>>();
        private readonly Dictionary<object, object[]> _original = new Dictionary<object, object[]>(ReferenceEqualityComparer.Instance);
        private readonly List<object> _inserts = new List<object>();
        private readonly List<object> _deletes = new List<object>();

        public DataContext(string fileOrConnection)
        {
            var source = fileOrConnection.Split(';').Select(p => p.Trim())
                .FirstOrDefault(p => p.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase));
            _path = (source == null ? fileOrConnection : source.Substring("Data Source=".Length)).Replace("isostore:", "").TrimStart('/');
            foreach (var field in TableFields())
            {
                field.SetValue(this, Activator.CreateInstance(field.FieldType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null));
            }
        }

        internal TableQueryProvider QueryProvider { get; } = new TableQueryProvider();

        public bool DatabaseExists()
        {
            return DatabaseFile.Exists(_path);
        }

        public void CreateDatabase()
        {
            lock (DatabaseFile.Sync)
            {
                if (DatabaseFile.Exists(_path))
                {
                    throw new InvalidOperationException("The database " + _path + " already exists.");
                }
                var document = new JsonObject { ["SchemaVersion"] = 0, ["Tables"] = new JsonObject() };
                foreach (var field in TableFields())
                {
                    DatabaseFile.Table(document, MetaTable.For(field.FieldType.GetGenericArguments()[0]));
                }
                DatabaseFile.Write(_path, document);
            }
        }

        public void Refresh(RefreshMode mode, object entity)
        {
            lock (DatabaseFile.Sync)
            {
                var table = MetaTable.For(entity.GetType());
                if (!_original.TryGetValue(entity, out var original)
                    || !(DatabaseFile.Rows(DatabaseFile.Read(_path), table)[KeyText(table.Key.Get(entity))] is JsonObject row))
                {
                    return;
                }
                var current = Values(table, entity);
                var stored = table.Columns.Select(c => DatabaseFile.FromJson(row[c.Name], c.Type)).ToArray();
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    if (mode == RefreshMode.OverwriteCurrentValues || (mode == RefreshMode.KeepChanges && Equals(current[i], original[i])))
                    {
                        table.Columns[i].Set(entity, stored[i]);
                    }
                }
                if (mode == RefreshMode.OverwriteCurrentValues)
                {
                    _original[entity] = Values(table, entity);
                    // Its associations load again from the file when next used.
                    Defer(table, entity);
                }
                else
                {
                    _original[entity] = stored;
                }
            }
        }

        /// <summary>
        /// Columns that changed in the file since this context loaded a row are overwritten without
        /// any version check, whereas LINQ to SQL throws ChangeConflictException on such a
        /// conflict.
        /// </summary>
        public void SubmitChanges()
        {
            lock (DatabaseFile.Sync)
            {
                try
                {
                    var document = DatabaseFile.Read(_path);
                    foreach (var entity in _inserts.OrderBy(e => MetaTable.For(e.GetType()).Associations.Count(a => a.IsForeignKey)).ToList())
                    {
                        InsertRow(document, entity);
                    }
                    foreach (var pair in _identity)
                    {
                        foreach (var entity in pair.Value.Values.Where(e => !_deletes.Contains(e)).ToList())
                        {
                            UpdateRow(document, pair.Key, entity);
                        }
                    }
                    foreach (var entity in _deletes)
                    {
                        var table = MetaTable.For(entity.GetType());
                        DeleteRow(document, table, table.Key.Get(entity));
                    }
                    DatabaseFile.Write(_path, document);
                    _inserts.Clear();
                    _deletes.Clear();
                }
                catch
                {
                    DatabaseFile.Forget();
                    throw;
                }
            }
        }

        /// <summary>
        /// Does nothing, so the context stays usable after disposal, whereas LINQ to SQL's
        /// DataContext throws ObjectDisposedException when used after Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        internal int ReadSchemaVersion()
        {
            lock (DatabaseFile.Sync)
            {
                return DatabaseFile.Read(_path)["SchemaVersion"]?.Deserialize<int>() ?? 0;
            }
        }

        internal void WriteSchemaVersion(int version)
        {
            lock (DatabaseFile.Sync)
            {
                var document = DatabaseFile.Read(_path);
                document["SchemaVersion"] = version;
                DatabaseFile.Write(_path, document);
            }
        }

        internal void Insert(object entity)
        {
            lock (DatabaseFile.Sync)
            {
                if (!_original.ContainsKey(entity) && !_inserts.Contains(entity))
                {
                    _inserts.Add(entity);
                }
            }
        }

        internal void Delete(object entity)
        {
            lock (DatabaseFile.Sync)
            {
                // An entity this context never loaded or inserted is ignored here, while LINQ to
                // SQL's DeleteOnSubmit throws InvalidOperationException for an entity that is not
                // attached.
                if (!_inserts.Remove(entity) && _original.ContainsKey(entity) && !_deletes.Contains(entity))
                {
                    _deletes.Add(entity);
                }
            }
        }

        // The context's objects for the rows of the table that the file holds now.
        internal List<object> Load(MetaTable table)
        {
            lock (DatabaseFile.Sync)
            {
                return DatabaseFile.Rows(DatabaseFile.Read(_path), table).Select(r => Materialize(table, (JsonObject)r.Value)).ToList();
            }
        }

        private List<object> FindBy(MetaTable table, MetaColumn column, object value)
        {
            lock (DatabaseFile.Sync)
            {
                var rows = DatabaseFile.Rows(DatabaseFile.Read(_path), table);
                if (value == null)
                {
                    return new List<object>();
                }
                if (column == table.Key)
                {
                    return rows[KeyText(value)] is JsonObject row ? new List<object> { Materialize(table, row) } : new List<object>();
                }
                return rows.Select(r => (JsonObject)r.Value).Where(r => Equals(DatabaseFile.FromJson(r[column.Name], column.Type), value))
                    .Select(r => Materialize(table, r)).ToList();
            }
        }

        private object Materialize(MetaTable table, JsonObject row)
        {
            var map = IdentityMap(table);
            var key = DatabaseFile.FromJson(row[table.Key.Name], table.Key.Type);
            if (map.TryGetValue(key, out var entity))
            {
                return entity;
            }
            entity = Activator.CreateInstance(table.Type, true);
            foreach (var column in table.Columns)
            {
                column.Set(entity, DatabaseFile.FromJson(row[column.Name], column.Type));
            }
            Defer(table, entity);
            map[key] = entity;
            _original[entity] = Values(table, entity);
            return entity;
        }

        // Association members load from this context when first used.
        private void Defer(MetaTable table, object entity)
        {
            foreach (var association in table.Associations)
            {
                var a = association;
                if (a.IsSet)
                {
                    var set = a.Storage.GetValue(entity);
                    if (set == null)
                    {
                        set = Activator.CreateInstance(a.Storage.FieldType);
                        a.Storage.SetValue(entity, set);
                    }
                    ((IDeferredEntitySet)set).Defer(() => FindBy(a.Other, a.OtherKey, a.ThisKey.Get(entity)));
                }
                else
                {
                    Func<object> load = () => FindBy(a.Other, a.OtherKey, a.ThisKey.Get(entity)).FirstOrDefault();
                    a.Storage.SetValue(entity, Activator.CreateInstance(a.Storage.FieldType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { load }, null));
                }
            }
        }

        private void InsertRow(JsonObject document, object entity)
        {
            var table = MetaTable.For(entity.GetType());
            foreach (var a in table.Associations.Where(a => a.IsForeignKey))
            {
                if (a.Storage.GetValue(entity) is IEntityRef reference && reference.IsLoaded && reference.Value != null)
                {
                    a.ThisKey.Set(entity, a.OtherKey.Get(reference.Value));
                }
            }
            var tableNode = DatabaseFile.Table(document, table);
            if (table.Key.Attribute.IsDbGenerated)
            {
                var next = tableNode["NextId"].Deserialize<long>();
                table.Key.Set(entity, Convert.ChangeType(next, table.Key.Type, CultureInfo.InvariantCulture));
                tableNode["NextId"] = next + 1;
            }
            table.Version?.Set(entity, new Binary(BitConverter.GetBytes(1L)));
            var key = table.Key.Get(entity);
            var rows = (JsonObject)tableNode["Rows"];
            if (rows.ContainsKey(KeyText(key)))
            {
                throw new InvalidOperationException("A row with key " + key + " is already in table " + table.Name + ".");
            }
            var row = new JsonObject();
            foreach (var column in table.Columns)
            {
                row[column.Name] = DatabaseFile.ToJson(column.Get(entity));
            }
            rows[KeyText(key)] = row;
            IdentityMap(table)[key] = entity;
            _original[entity] = Values(table, entity);
        }

        // Writes the columns changed since the row was loaded or refreshed; the version column moves on.
        private void UpdateRow(JsonObject document, MetaTable table, object entity)
        {
            var current = Values(table, entity);
            var original = _original[entity];
            var changed = Enumerable.Range(0, current.Length).Where(i => !Equals(current[i], original[i])).ToList();
            if (changed.Count == 0)
            {
                return;
            }
            var key = table.Key.Get(entity);
            // A row gone from the file drops the entity from tracking and skips its update
            // silently, whereas LINQ to SQL reports a missing row as a ChangeConflictException.
            if (!(DatabaseFile.Rows(document, table)[KeyText(key)] is JsonObject row))
            {
                IdentityMap(table).Remove(key);
                _original.Remove(entity);
                return;
            }
            foreach (var i in changed)
            {
                row[table.Columns[i].Name] = DatabaseFile.ToJson(current[i]);
            }
            if (table.Version != null)
            {
                var stored = (Binary)DatabaseFile.FromJson(row[table.Version.Name], typeof(Binary));
                var version = new Binary(BitConverter.GetBytes((stored == null ? 0 : BitConverter.ToInt64(stored.ToArray(), 0)) + 1));
                table.Version.Set(entity, version);
                row[table.Version.Name] = DatabaseFile.ToJson(version);
            }
            _original[entity] = Values(table, entity);
        }

        // Removes the row and, where the association's delete rule is CASCADE, the rows that refer to it.
        private void DeleteRow(JsonObject document, MetaTable table, object key)
        {
            var rows = DatabaseFile.Rows(document, table);
            // A key no longer in the file is skipped without error, where LINQ to SQL raises
            // ChangeConflictException when it deletes a missing row.
            if (!(rows[KeyText(key)] is JsonObject row))
            {
                return;
            }
            rows.Remove(KeyText(key));
            if (IdentityMap(table).Remove(key, out var entity))
            {
                _original.Remove(entity);
            }
            foreach (var a in table.Associations.Where(a => a.IsSet && a.Cascade))
            {
                var value = DatabaseFile.FromJson(row[a.ThisKey.Name], a.ThisKey.Type);
                var children = DatabaseFile.Rows(document, a.Other).Select(r => (JsonObject)r.Value)
                    .Where(r => Equals(DatabaseFile.FromJson(r[a.OtherKey.Name], a.OtherKey.Type), value))
                    .Select(r => DatabaseFile.FromJson(r[a.Other.Key.Name], a.Other.Key.Type)).ToList();
                foreach (var child in children)
                {
                    DeleteRow(document, a.Other, child);
                }
            }
        }

        // The public Table<T> fields of the subclass.
        private IEnumerable<FieldInfo> TableFields()
        {
            return GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Table<>));
        }

        private Dictionary<object, object> IdentityMap(MetaTable table)
        {
            if (!_identity.TryGetValue(table, out var map))
            {
                _identity[table] = map = new Dictionary<object, object>();
            }
            return map;
        }

        private static object[] Values(MetaTable table, object entity) => table.Columns.Select(c => c.Get(entity)).ToArray();

        private static string KeyText(object key) => Convert.ToString(key, CultureInfo.InvariantCulture);
    }
}
