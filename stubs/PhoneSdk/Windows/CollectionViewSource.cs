// Stand-in for Silverlight's System.Windows.Data.CollectionViewSource and System.ComponentModel.SortDescription:
// a view over a source list, enumerated filtered and sorted by the named properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace System.ComponentModel
{
    public struct SortDescription
    {
        public SortDescription(string propertyName, ListSortDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }

        public string PropertyName { get; set; }

        public ListSortDirection Direction { get; set; }
    }
}

namespace System.Windows.Data
{
    public class CollectionViewSource
    {
        private object source;

        public object Source
        {
            get { return source; }
            set
            {
                source = value;
                View = value == null ? null : new CollectionView((IEnumerable)value);
            }
        }

        public CollectionView View { get; private set; }
    }

    /// <summary>A live view: every enumeration reads the source as it is now.</summary>
    public class CollectionView : IEnumerable
    {
        /// <summary>
        /// Silverlight's view implements ICollectionView, with a current item and CollectionChanged
        /// events; this one offers only enumeration and sorts again each time it is enumerated.
        /// </summary>
        private readonly IEnumerable source;

        public CollectionView(IEnumerable source)
        {
            this.source = source;
            SortDescriptions = new Collection<SortDescription>();
        }

        public Collection<SortDescription> SortDescriptions { get; private set; }

        public Predicate<object> Filter { get; set; }

        public IEnumerator GetEnumerator()
        {
            var items = source.Cast<object>().Where(item => Filter == null || Filter(item));
            if (SortDescriptions.Count > 0)
                items = items.OrderBy(item => item, Comparer<object>.Create(Compare));
            return items.ToList().GetEnumerator();
        }

        private int Compare(object x, object y)
        {
            foreach (var sort in SortDescriptions)
            {
                var result = Comparer.Default.Compare(Value(x, sort.PropertyName), Value(y, sort.PropertyName));
                if (result != 0)
                    return sort.Direction == ListSortDirection.Ascending ? result : -result;
            }
            return 0;
        }

        private static object Value(object item, string propertyName)
        {
            var property = item == null ? null : item.GetType().GetProperty(propertyName);
            return property == null ? null : property.GetValue(item);
        }
    }
}
