// Stand-in for System.Data.Linq.EntityRef<T>: the single end of an association, loaded from the
// owning context when first read.
using System;

namespace System.Data.Linq
{
    internal interface IEntityRef
    {
        bool IsLoaded { get; }
        object Value { get; }
    }

    /// <summary>
    /// This stub lacks the library struct's HasLoadedOrAssignedValue property and its public
    /// constructors.
    /// </summary>
    public struct EntityRef<TEntity> : IEntityRef where TEntity : class
    {
        private TEntity _entity;
        private Func<object> _load;

        internal EntityRef(Func<object> load)
        {
            _entity = null;
            _load = load;
        }

        public TEntity Entity
        {
            get
            {
                if (_load != null)
                {
                    _entity = (TEntity)_load();
                    _load = null;
                }
                return _entity;
            }
            set
            {
                _entity = value;
                _load = null;
            }
        }

        bool IEntityRef.IsLoaded => _load == null;

        object IEntityRef.Value => _entity;
    }
}
