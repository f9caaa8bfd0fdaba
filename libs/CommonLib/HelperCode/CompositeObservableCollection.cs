using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// One read-only observable sequence made of several observable collections, one after the
    /// other. Its callers only read it and listen to it; nothing in the program adds a collection.
    /// </summary>
    public class CompositeObservableCollection<T> : IEnumerable<T>, INotifyCollectionChanged
    {
        private readonly List<ObservableCollection<T>> _collections = new List<ObservableCollection<T>>();

#pragma warning disable CS0067 // raised by no caller: nothing adds a collection
        public event NotifyCollectionChangedEventHandler CollectionChanged;
#pragma warning restore CS0067

        /// <summary>
        /// The item's index in the whole sequence, or -1.
        /// </summary>
        public int IndexOf(T item)
        {
            var offset = 0;
            foreach (var collection in _collections)
            {
                var index = collection.IndexOf(item);
                if (index >= 0)
                    return offset + index;
                offset += collection.Count;
            }
            return -1;
        }

        public IEnumerator<T> GetEnumerator() => _collections.SelectMany(c => c).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
