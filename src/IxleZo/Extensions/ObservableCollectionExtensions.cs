using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace IxleZo.Extensions
{
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Inserts the item, unless it is there already, before the first element it must precede;
        /// isAfter(element, item) is true when the element sorts after the item.
        /// </summary>
        public static void AddSortItem<T>(this ObservableCollection<T> collection, T item, Func<T, T, bool> isAfter)
        {
            if (collection.Contains(item)) return;
            for (int i = 0; i < collection.Count; i++)
            {
                if (isAfter(collection[i], item))
                {
                    collection.Insert(i, item);
                    return;
                }
            }
            collection.Add(item);
        }

        /// <summary>
        /// Replaces the content of the collection by the given items, ordered by their text.
        /// </summary>
        public static void SortList<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            collection.Clear();
            foreach (var item in items.OrderBy(w => w?.ToString(), StringComparer.CurrentCultureIgnoreCase))
            {
                collection.Add(item);
            }
        }
    }
}
