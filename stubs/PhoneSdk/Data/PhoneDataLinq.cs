// Stand-in for Microsoft.Phone.Data.Linq (the schema updater of the phone's local database) and its [Index] attribute.
// The store keeps rows as documents, so new columns and indexes need no change to it; the schema version is kept.
using System;
using System.Data.Linq;

namespace Microsoft.Phone.Data.Linq
{
    public static class Extensions
    {
        public static DatabaseSchemaUpdater CreateDatabaseSchemaUpdater(this DataContext context)
        {
            return new DatabaseSchemaUpdater(context);
        }
    }

    public sealed class DatabaseSchemaUpdater
    {
        private readonly DataContext _context;

        internal DatabaseSchemaUpdater(DataContext context)
        {
            _context = context;
            DatabaseSchemaVersion = context.ReadSchemaVersion();
        }

        public int DatabaseSchemaVersion { get; set; }

        public void AddColumn<T>(string columnPropertyName)
        {
        }

        public void AddIndex<T>(string indexName)
        {
        }

        public void Execute()
        {
            _context.WriteSchemaVersion(DatabaseSchemaVersion);
        }
    }
}

namespace Microsoft.Phone.Data.Linq.Mapping
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IndexAttribute : Attribute
    {
        public string Columns { get; set; }
        public bool IsUnique { get; set; }
        public string Name { get; set; }
    }
}
