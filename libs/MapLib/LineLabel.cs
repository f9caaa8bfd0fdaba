/*
 * Holds a labelled line between two UTM points, with arrowhead flags, as data-contract members;
 * the property setters share one helper that stores a new value and raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;

namespace MapLib
{
    /// <summary>
    /// A labelled line in UTM, with an optional arrowhead at either end.
    /// </summary>
    [DataContract]
    public class LineLabel : INotifyPropertyChanged
    {
        private Point _startPoint;
        private Point _endPoint;
        private string _label = string.Empty;
        private bool _arrowAtStart;
        /// <summary>
        /// A new line shows an arrowhead at its end but not at its start.
        /// </summary>
        private bool _arrowAtEnd = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public LineLabel()
        {
        }

        /// <summary>
        /// Writes the fields directly, so building a line raises no PropertyChanged events.
        /// </summary>
        public LineLabel(Point startPoint, Point endPoint, string label, bool arrowAtStart, bool arrowAtEnd)
        {
            _startPoint = startPoint;
            _endPoint = endPoint;
            // A null label is stored as empty here, though the Label setter accepts null.
            _label = label ?? string.Empty;
            _arrowAtStart = arrowAtStart;
            _arrowAtEnd = arrowAtEnd;
        }

        [DataMember]
        public Point StartPoint
        {
            get => _startPoint;
            set => set(ref _startPoint, value);
        }

        [DataMember]
        public Point EndPoint
        {
            get => _endPoint;
            set => set(ref _endPoint, value);
        }

        [DataMember]
        public string Label
        {
            get => _label;
            set => set(ref _label, value);
        }

        [DataMember]
        public bool ArrowAtStart
        {
            get => _arrowAtStart;
            set => set(ref _arrowAtStart, value);
        }

        [DataMember]
        public bool ArrowAtEnd
        {
            get => _arrowAtEnd;
            set => set(ref _arrowAtEnd, value);
        }

        /// <summary>
        /// The copy starts with no PropertyChanged subscribers.
        /// </summary>
        public LineLabel Clone()
        {
            return new LineLabel(StartPoint, EndPoint, Label, ArrowAtStart, ArrowAtEnd);
        }

        private void set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Setting a property to its current value, such as ArrowAtEnd true to true, does
            // nothing and raises no event.
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            // propertyName is the calling property's name, such as "Label", filled in by
            // CallerMemberName.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
