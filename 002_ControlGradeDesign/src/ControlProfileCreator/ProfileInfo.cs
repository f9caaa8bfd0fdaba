/*
 * Holds the points, sampling settings, measurements, layer names and four point collections of a
 * profile as a bindable property bag. Every setter stores its value and then raises
 * PropertyChanged with the property's name through one shared helper. No setter checks for
 * equality, so assigning an unchanged value still notifies. While SuppressPropertyChanged is true
 * the values still change but no notifications go out, so listeners learn nothing of changes made
 * in that period.
 */
using System;

using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;

namespace ControlProfileCreator
    {
    public class ProfileInfo : INotifyPropertyChanged
        {


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A public field rather than a property, so switching it raises no notification itself.
        /// While it is true, OnPropertyChanged drops every event.
        /// </summary>
        public bool SuppressPropertyChanged = false;
        private void OnPropertyChanged(String propName)
            {
            // Raises the event only when notifications are not suppressed and at least one handler
            // is attached; with no subscriber the call does nothing.
            if (SuppressPropertyChanged == false && PropertyChanged != null)
                { PropertyChanged(this, new PropertyChangedEventArgs(propName)); }
            }

        /// <summary>
        /// NaN coordinates mark the point as not yet set. NaN never compares equal to anything,
        /// itself included, so test these points with double.IsNaN rather than ==.
        /// </summary>
        Point _pointA = new Point(double.NaN, double.NaN);
        public Point PointA
            {
            get { return _pointA; }
            set
                {
                _pointA = value;
                OnPropertyChanged("PointA");
                }
            }

        Point _pointB = new Point(double.NaN, double.NaN);
        public Point PointB
            {
            get { return _pointB; }
            set
                {
                _pointB = value;
                OnPropertyChanged("PointB");
                }
            }


        Point _pointD = new Point(double.NaN, double.NaN);
        public Point PointD
            {
            get { return _pointD; }
            set
                {
                _pointD = value;
                OnPropertyChanged("PointD");
                }
            }



        /// <summary>
        /// Defaults to 10. No range check is made, so zero or negative values are stored as given.
        /// </summary>
        double _profileSampleDistance = 10;
        public double ProfileSampleDistance
            {
            get { return _profileSampleDistance; }
            set
                {
                _profileSampleDistance = value;
                OnPropertyChanged("ProfileSampleDistance");
                }
            }

        /// <summary>
        /// Defaults to 1, and like every setter here it accepts any value without validation.
        /// </summary>
        int _profileSampleKernelSize = 1;
        public int ProfileSampleKernelSize
            {
            get { return _profileSampleKernelSize; }
            set
                {
                _profileSampleKernelSize = value;
                OnPropertyChanged("ProfileSampleKernelSize");
                }
            }

        bool _weightProfileSamples;
        public bool WeightProfileSamples
            {
            get { return _weightProfileSamples; }
            set
                {
                _weightProfileSamples = value;
                OnPropertyChanged("WeightProfileSamples");
                }
            }



        /// <summary>
        /// Not derived from PointA and PointB here; it holds whatever value was last assigned, as
        /// does AngleAB.
        /// </summary>
        double _distanceAB;
        public double DistanceAB
            {
            get { return _distanceAB; }
            set
                {
                _distanceAB = value;
                OnPropertyChanged("DistanceAB");
                }
            }

        double _angleAB;
        public double AngleAB
            {
            get { return _angleAB; }
            set
                {
                _angleAB = value;
                OnPropertyChanged("AngleAB");
                }
            }

        /// <summary>
        /// An empty stored name reads back as "Layer 1", so a bound label never shows blank, and
        /// assigning String.Empty restores the default. The getter reads Length, so the stored
        /// value must stay non-null.
        /// </summary>
        String _layer1Name = String.Empty;
        public String Layer1Name
            {
            get { return _layer1Name.Length > 0 ? _layer1Name : "Layer 1"; }
            set
                {
                _layer1Name = value;
                OnPropertyChanged("Layer1Name");
                }
            }


        String _layer2Name = String.Empty;
        public String Layer2Name
            {
            get { return _layer2Name.Length > 0 ? _layer2Name : "Layer 2"; }
            set
                {
                _layer2Name = value;
                OnPropertyChanged("Layer2Name");
                }
            }

        /// <summary>
        /// Only replacing the collection reference raises DistancesAndValues1. Adding or removing
        /// points raises the collection's own CollectionChanged instead. All four collections start
        /// null.
        /// </summary>
        ObservableCollection<Point> _distancesAndValues1;
        public ObservableCollection<Point> DistancesAndValues1
            {
            get { return _distancesAndValues1; }
            set
                {
                _distancesAndValues1 = value;
                OnPropertyChanged("DistancesAndValues1");
                }
            }


        ObservableCollection<Point> _distancesAndSlopes1;
        public ObservableCollection<Point> DistancesAndSlopes1
            {
            get { return _distancesAndSlopes1; }
            set
                {
                _distancesAndSlopes1 = value;
                OnPropertyChanged("DistancesAndSlopes1");
                }
            }

        ObservableCollection<Point> _distancesAndValues2;
        public ObservableCollection<Point> DistancesAndValues2
            {
            get { return _distancesAndValues2; }
            set
                {
                _distancesAndValues2 = value;
                OnPropertyChanged("DistancesAndValues2");
                }
            }


        ObservableCollection<Point> _distancesAndSlopes2;
        public ObservableCollection<Point> DistancesAndSlopes2
            {
            get { return _distancesAndSlopes2; }
            set
                {
                _distancesAndSlopes2 = value;
                OnPropertyChanged("DistancesAndSlopes2");
                }
            }

        }
    }
