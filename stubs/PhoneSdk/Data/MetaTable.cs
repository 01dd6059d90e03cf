// Part of the stand-in for System.Data.Linq: the mapping of an entity class read from its [Table], [Column]
// and [Association] attributes (fields and properties, private ones too).
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Reflection;

namespace System.Data.Linq
{
    internal sealed class MetaColumn
    {
        public string Name;
        public MemberInfo Member;
        public Type Type;
        public ColumnAttribute Attribute;

        public object Get(object entity) => Member is FieldInfo f ? f.GetValue(entity) : ((PropertyInfo)Member).GetValue(entity);

        public void Set(object entity, object value)
        {
            // A null for a member of a non-nullable value type is skipped here and the member
            // keeps its value, where LINQ to SQL throws an InvalidOperationException when it reads
            // a NULL into such a member.
            if (value == null && Type.IsValueType && Nullable.GetUnderlyingType(Type) == null)
            {
                return;
            }
            if (Member is FieldInfo f)
            {
                f.SetValue(entity, value);
            }
            else
            {
                ((PropertyInfo)Member).SetValue(entity, value);
            }
        }
    }

    internal sealed class MetaAssociation
    {
        public FieldInfo Storage;
        public MetaColumn ThisKey;
        public MetaTable Other;
        public string OtherKeyName;
        public bool IsSet;
        public bool IsForeignKey;
        public bool Cascade;

        public MetaColumn OtherKey => Other.Column(OtherKeyName);
    }

    internal sealed class MetaTable
    {
        private static readonly Dictionary<Type, MetaTable> _tables = new Dictionary<Type, MetaTable>();
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public Type Type;
        public string Name;
        public List<MetaColumn> Columns = new List<MetaColumn>();
        public List<MetaAssociation> Associations = new List<MetaAssociation>();
        public MetaColumn Key;
        public MetaColumn Version;

        public static MetaTable For(Type type)
        {
            lock (_tables)
            {
                if (_tables.TryGetValue(type, out var table))
                {
                    return table;
                }
                if (type.GetCustomAttribute<TableAttribute>() == null)
                {
                    throw new InvalidOperationException("Type " + type.Name + " is not mapped as a table.");
                }
                // The table name is always the class name here, and the Name of the [Table]
                // attribute is not read, where LINQ to SQL uses that Name when it is given.
                table = new MetaTable { Type = type, Name = type.Name };
                _tables[type] = table;
                var members = type.GetFields(Members).Cast<MemberInfo>().Concat(type.GetProperties(Members)).ToList();
                foreach (var member in members)
                {
                    var column = member.GetCustomAttribute<ColumnAttribute>();
                    if (column == null)
                    {
                        continue;
                    }
                    var meta = new MetaColumn
                    {
                        Name = column.Name ?? member.Name,
                        Member = member,
                        Type = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType,
                        Attribute = column
                    };
                    table.Columns.Add(meta);
                    if (column.IsPrimaryKey) table.Key = meta;
                    if (column.IsVersion) table.Version = meta;
                }
                foreach (var member in members)
                {
                    var association = member.GetCustomAttribute<AssociationAttribute>();
                    if (association == null)
                    {
                        continue;
                    }
                    var memberType = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
                    var isSet = memberType.IsGenericType && memberType.GetGenericTypeDefinition() == typeof(EntitySet<>);
                    table.Associations.Add(new MetaAssociation
                    {
                        Storage = association.Storage != null ? type.GetField(association.Storage, Members) : (FieldInfo)member,
                        ThisKey = table.Columns.First(c => c.Member.Name == (association.ThisKey ?? table.Key.Member.Name)),
                        Other = For(isSet ? memberType.GetGenericArguments()[0] : memberType),
                        OtherKeyName = association.OtherKey,
                        IsSet = isSet,
                        IsForeignKey = association.IsForeignKey,
                        Cascade = string.Equals(association.DeleteRule, "CASCADE", StringComparison.OrdinalIgnoreCase)
                    });
                }
                return table;
            }
        }

        public MetaColumn Column(string memberName)
        {
            return memberName == null ? Key : Columns.First(c => c.Member.Name == memberName);
        }
    }
}
