// Stand-in for System.Data.Linq.EntitySet<T>: the many end of an association, loaded from the owning
// context when first used; Add and Remove run the owner's attach and detach actions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Data.Linq
{
    internal interface IDeferredEntitySet
    {
        void Defer(Func<IEnumerable<object>> load);
    }

    /// <summary>
    /// Implements only IEnumerable; the library class is an IList&lt;T&gt; with Count, Clear,
    /// Insert and a ListChanged event, none of which are here.
    /// </summary>
    public sealed class EntitySet<TEntity> : IEnumerable<TEntity>, IDeferredEntitySet where TEntity : class
    {
        private readonly Action<TEntity> _onAdd;
        private readonly Action<TEntity> _onRemove;
        private List<TEntity> _items = new List<TEntity>();
        private Func<IEnumerable<object>> _load;

        public EntitySet()
        {
        }

        public EntitySet(Action<TEntity> onAdd, Action<TEntity> onRemove)
        {
            _onAdd = onAdd;
            _onRemove = onRemove;
        }

        void IDeferredEntitySet.Defer(Func<IEnumerable<object>> load)
        {
            _items = new List<TEntity>();
            _load = load;
        }

        private List<TEntity> Items
        {
            get
            {
                if (_load != null)
                {
                    var load = _load;
                    _load = null;
                    _items = load().Cast<TEntity>().ToList();
                }
                return _items;
            }
        }

        public void Add(TEntity entity)
        {
            if (!Items.Contains(entity))
            {
                Items.Add(entity);
                _onAdd?.Invoke(entity);
            }
        }

        public bool Remove(TEntity entity)
        {
            if (!Items.Remove(entity))
            {
                return false;
            }
            _onRemove?.Invoke(entity);
            return true;
        }

        public void Assign(IEnumerable<TEntity> entitySource)
        {
            foreach (var entity in Items.ToList())
            {
                Remove(entity);
            }
            foreach (var entity in entitySource.ToList())
            {
                Add(entity);
            }
        }

        public IEnumerator<TEntity> GetEnumerator() => Items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
