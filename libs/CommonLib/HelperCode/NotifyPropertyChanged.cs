using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Base for objects that tell bindings when a property changes.
    /// </summary>
    [Serializable]
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged, IDisposable
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public delegate void PropertyChangingHandler(string propertyName, object oldValue, object newValue);

        /// <summary>
        /// Raised by setValue before a new value is stored, with the old and the new value.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangingHandler PropertyChanging;

        /// <summary>
        /// Set by a subclass once its own cleanup in Dispose(bool) has run; the base never sets it.
        /// </summary>
        [XmlIgnore]
        public bool Disposed { get; protected set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Subclasses free what they hold here and then set Disposed; the base holds nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Raises PropertyChanging, stores value in field and raises PropertyChanged for propertyName
        /// and every name in alsoChanged. Returns false, raising nothing, when the field already
        /// holds an equal value.
        /// </summary>
        protected bool setValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null, params string[] alsoChanged)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            PropertyChanging?.Invoke(propertyName, field, value);
            field = value;
            onPropertyChanged(propertyName, alsoChanged);
            return true;
        }

        /// <summary>
        /// Raises PropertyChanged for propertyName and then for each of the other names.
        /// </summary>
        protected void onPropertyChanged([CallerMemberName] string propertyName = null, params string[] otherPropertyNames)
        {
            var handler = PropertyChanged;
            if (handler == null)
                return;

            handler(this, new PropertyChangedEventArgs(propertyName));
            if (otherPropertyNames != null)
            {
                foreach (var name in otherPropertyNames)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }
    }
}
