using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// One read-only observable sequence made of several observable collections, one after the
    /// other. A change in any of them is raised again with its index in the whole sequence.
    /// </summary>
    public class CompositeObservableCollection<T> : IEnumerable<T>, INotifyCollectionChanged
    {
        private readonly List<ObservableCollection<T>> _collections = new List<ObservableCollection<T>>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public CompositeObservableCollection()
        {
        }

        public int Count => _collections.Sum(c => c.Count);

        /// <summary>
        /// Appends a collection; its items are announced as added.
        /// </summary>
        public void AddCollection(ObservableCollection<T> collection)
        {
            if (collection == null)
                throw new ArgumentNullException(nameof(collection));

            var offset = Count;
            _collections.Add(collection);
            collection.CollectionChanged += onCollectionChanged;
            if (collection.Count > 0)
                raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, collection.ToList(), offset));
        }

        /// <summary>
        /// Takes a collection out again; its items are announced as removed.
        /// </summary>
        public void RemoveCollection(ObservableCollection<T> collection)
        {
            var position = _collections.IndexOf(collection);
            if (position < 0)
                return;

            var offset = offsetOf(position);
            _collections.RemoveAt(position);
            collection.CollectionChanged -= onCollectionChanged;
            if (collection.Count > 0)
                raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, collection.ToList(), offset));
        }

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

        private int offsetOf(int position) => _collections.Take(position).Sum(c => c.Count);

        private void onCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var offset = offsetOf(_collections.IndexOf((ObservableCollection<T>)sender));
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    raise(new NotifyCollectionChangedEventArgs(e.Action, e.NewItems, e.NewStartingIndex + offset));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    raise(new NotifyCollectionChangedEventArgs(e.Action, e.OldItems, e.OldStartingIndex + offset));
                    break;
                case NotifyCollectionChangedAction.Replace:
                    raise(new NotifyCollectionChangedEventArgs(e.Action, e.NewItems, e.OldItems, e.NewStartingIndex + offset));
                    break;
                case NotifyCollectionChangedAction.Move:
                    raise(new NotifyCollectionChangedEventArgs(e.Action, e.NewItems, e.NewStartingIndex + offset, e.OldStartingIndex + offset));
                    break;
                default:
                    raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;
            }
        }

        private void raise(NotifyCollectionChangedEventArgs e) => CollectionChanged?.Invoke(this, e);
    }
}
