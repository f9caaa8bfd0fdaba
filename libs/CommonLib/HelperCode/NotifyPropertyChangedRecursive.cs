using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Watches an object and everything reachable from it through properties and collection items
    /// that tell of their changes, and reports every change with a path made of the type names of
    /// the objects passed from the root and the name of the property that changed, e.g.
    /// "SweepLine.SweepProfile.SweepNode.X". A collection adds no name of its own: its item count
    /// changing is reported as its owner's path with ".Count", and as the path with the name of the
    /// property holding the collection; an added item as the path with the item's type name.
    /// Objects that are replaced or removed stop being watched.
    /// </summary>
    public class NotifyPropertyChangedRecursive<T> where T : class
    {
        private readonly Dictionary<object, List<Action>> _unsubscribers = new Dictionary<object, List<Action>>(ReferenceEqualityComparer.Instance);

        public NotifyPropertyChangedRecursive(T root)
        {
            Root = root;
            watch(root, "", null);
        }

        public T Root { get; }

        /// <summary>
        /// (the object that changed, the path of the change).
        /// </summary>
        public event Action<object, string> PropertyChangedRecursive;

        /// <summary>
        /// Watches the item held at parentPath (under propertyName, null for collection items).
        /// </summary>
        private void watch(object item, string parentPath, string propertyName)
        {
            if (item == null || item is string || item.GetType().IsValueType || _unsubscribers.ContainsKey(item))
                return;
            var unsubscribe = new List<Action>();
            _unsubscribers[item] = unsubscribe;

            if (item is IEnumerable items && item is INotifyCollectionChanged collection)
            {
                NotifyCollectionChangedEventHandler changed = (s, e) =>
                {
                    watchItems(items, parentPath);
                    pruneUnreachable();
                    if (propertyName != null)
                        PropertyChangedRecursive?.Invoke(s, parentPath + "." + propertyName);
                    foreach (var added in e.NewItems?.Cast<object>() ?? Enumerable.Empty<object>())
                        if (added != null)
                            PropertyChangedRecursive?.Invoke(s, parentPath + "." + added.GetType().Name);
                };
                collection.CollectionChanged += changed;
                unsubscribe.Add(() => collection.CollectionChanged -= changed);
                if (item is INotifyPropertyChanged countNotifying)
                {
                    PropertyChangedEventHandler counted = (s, e) => PropertyChangedRecursive?.Invoke(s, parentPath + "." + e.PropertyName);
                    countNotifying.PropertyChanged += counted;
                    unsubscribe.Add(() => countNotifying.PropertyChanged -= counted);
                }
                watchItems(items, parentPath);
                return;
            }

            string path = parentPath.Length == 0 ? item.GetType().Name : parentPath + "." + item.GetType().Name;
            if (item is INotifyPropertyChanged notifying)
            {
                PropertyChangedEventHandler handler = (s, e) =>
                {
                    watchProperties(s, path);
                    pruneUnreachable();
                    PropertyChangedRecursive?.Invoke(s, path + "." + e.PropertyName);
                };
                notifying.PropertyChanged += handler;
                unsubscribe.Add(() => notifying.PropertyChanged -= handler);
            }
            watchProperties(item, path);
        }

        private void watchProperties(object item, string path)
        {
            foreach (var property in watchedProperties(item.GetType()))
            {
                object value;
                try { value = property.GetValue(item); }
                catch (Exception) { continue; }
                watch(value, path, property.Name);
            }
        }

        private void watchItems(IEnumerable items, string path)
        {
            foreach (var child in items.Cast<object>().ToList())
                watch(child, path, null);
        }

        /// <summary>
        /// Unsubscribes from objects no longer reachable from the root.
        /// </summary>
        private void pruneUnreachable()
        {
            var reachable = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var stack = new Stack<object>();
            if (Root != null)
                stack.Push(Root);
            while (stack.Count > 0)
            {
                var item = stack.Pop();
                if (item == null || !_unsubscribers.ContainsKey(item) || !reachable.Add(item))
                    continue;
                foreach (var property in watchedProperties(item.GetType()))
                {
                    try { stack.Push(property.GetValue(item)); }
                    catch (Exception) { }
                }
                if (item is IEnumerable enumerable && item is INotifyCollectionChanged)
                    foreach (var child in enumerable)
                        stack.Push(child);
            }
            foreach (var item in _unsubscribers.Keys.Where(k => !reachable.Contains(k)).ToList())
            {
                foreach (var unsubscribe in _unsubscribers[item])
                    unsubscribe();
                _unsubscribers.Remove(item);
            }
        }

        private static IEnumerable<PropertyInfo> watchedProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && isWatchable(p.PropertyType));
        }

        private static bool isWatchable(Type type)
        {
            return !type.IsValueType && type != typeof(string)
                && (typeof(INotifyPropertyChanged).IsAssignableFrom(type) || typeof(INotifyCollectionChanged).IsAssignableFrom(type)
                    || type.IsInterface || type == typeof(object) || (type.IsAbstract && !type.IsSealed));
        }
    }
}
