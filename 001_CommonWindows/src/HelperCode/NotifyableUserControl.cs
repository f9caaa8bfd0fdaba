using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// A user control that tells bindings when one of its plain properties changes.
    /// </summary>
    public class NotifyableUserControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores value in field and raises PropertyChanged; returns false, raising nothing, when the
        /// field already holds an equal value.
        /// </summary>
        protected bool setValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            onPropertyChanged(propertyName);
            return true;
        }

        protected void onPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
