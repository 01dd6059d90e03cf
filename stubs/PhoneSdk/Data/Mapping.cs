// Stand-in for System.Data.Linq.Mapping, the LINQ to SQL mapping attributes of the phone's local database.
using System;

namespace System.Data.Linq.Mapping
{
    public enum AutoSync
    {
        Default,
        Always,
        Never,
        OnInsert,
        OnUpdate
    }

    /// <summary>
    /// Unlike the library's attribute, this one has no Name property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
    }

    /// <summary>
    /// Lacks the library's Storage, UpdateCheck, Expression and IsDiscriminator properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ColumnAttribute : Attribute
    {
        public string Name { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsDbGenerated { get; set; }
        public string DbType { get; set; }
        public bool CanBeNull { get; set; } = true;
        public AutoSync AutoSync { get; set; }
        public bool IsVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class AssociationAttribute : Attribute
    {
        public string Storage { get; set; }
        public string ThisKey { get; set; }
        public string OtherKey { get; set; }
        public bool IsForeignKey { get; set; }
        public string DeleteRule { get; set; }
    }
}
