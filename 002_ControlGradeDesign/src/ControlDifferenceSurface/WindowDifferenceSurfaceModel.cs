/*
 * Holds the state behind the difference-surface window: two observable layer lists, flags that
 * limit which surface types each list accepts, a statistics text, four doubles for an allowed
 * difference range with an inner selected band, a compaction ratio and a lazily created busy
 * indicator. Layers enter the lists only through AddToList1 and AddToList2, which reject
 * duplicates and, while the matching restriction flag is set, layers of the wrong SurfaceType.
 * Every list change also raises a change notification for the list property itself, on top of the
 * collection's own events, so bindings to the property re-read it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using Mapper;

namespace ControlDifferenceSurface
{
    /// <summary>
    /// Model for DifferenceSurface Window.
    /// 
    /// Use of this Model keeps complicated code out of XAML markup file, and
    /// allows binding. It helps make code testable, and also, more maintainable.
    /// 
    /// In brief, the "Model" deals with business logic and knowing how the data (Layers)
    /// are represented. This class generates such a model for the list of layers from
    /// the Control system.
    /// 
    /// See: https://en.wikipedia.org/wiki/Model%E2%80%93view%E2%80%93viewmodel
    /// </summary>
    public class WindowDifferenceSurfaceModel : NotifyPropertyChanged
    {
        #region Members

        private MapControl _mapControl;
        private ObservableCollection<ElevationLayerVariables> _list1 = new();
        private ObservableCollection<ElevationLayerVariables> _list2 = new();
        private LayerVariablesCollection _elevationLayers;
        private bool _restrictList1ToDesignSurfaces = true;
        private bool _restrictList2ToOriginalSurfaces = true;
        private string _statistics = null;
        /// <summary>
        /// The four range fields start fully open, from double.MinValue to double.MaxValue, so no
        /// lower or higher value is clamped until DiffMinimum or DiffMaximum is set.
        /// </summary>
        private double _diffMinimum = double.MinValue;
        private double _diffLowerValue = double.MinValue;
        private double _diffHigherValue = double.MaxValue;
        private double _diffMaximum = double.MaxValue;
        private double _compactionRatio = 1.0;
        private CommonLib.HelperCode.BusyStatus _busyStatus;

        #endregion

        public WindowDifferenceSurfaceModel()
        {
        }

        #region Public Properties

        public ObservableCollection<ElevationLayerVariables> List1
        {
            get => _list1;
            // The setter raises a notification even when the same collection is assigned again.
            set
            {
                _list1 = value;
                onPropertyChanged();
            }
        }

        public ObservableCollection<ElevationLayerVariables> List2
        {
            get => _list2;
            set
            {
                _list2 = value;
                onPropertyChanged();
            }
        }

        public bool RestrictList1ToDesignSurfaces
        {
            get => _restrictList1ToDesignSurfaces;
            set => setValue(ref _restrictList1ToDesignSurfaces, value);
        }

        public bool RestrictList2ToOriginalSurfaces
        {
            get => _restrictList2ToOriginalSurfaces;
            set => setValue(ref _restrictList2ToOriginalSurfaces, value);
        }


        public MapControl MapControl
        {
            get => _mapControl;
            set
            {
                _mapControl = value;
                onPropertyChanged();
            }
        }

        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set => setValue(ref _elevationLayers, value);
        }

        public string Statistics
        {
            get => _statistics;
            set
            {
                _statistics = value;
                onPropertyChanged();
                // Also raises HaveStatistics, because that property is derived from _statistics
                // and would otherwise not refresh.
                onPropertyChanged(nameof(HaveStatistics));
            }
        }

        public bool HaveStatistics => !string.IsNullOrWhiteSpace(_statistics);

        public double DiffMinimum
        {
            get => _diffMinimum;
            set
            {
                if (_diffMinimum != value)
                {
                    _diffMinimum = value;
                    // Going through the DiffLowerValue property rather than the field makes its
                    // own notification fire. For example, raising the minimum from double.MinValue
                    // to 2.0 while the lower value is still double.MinValue moves the lower value
                    // to 2.0, but a lower value of 5.0 would stay.
                    if (DiffLowerValue < _diffMinimum)
                    {
                        DiffLowerValue = _diffMinimum;
                    }
                    onPropertyChanged();
                }
            }
        }

        public double DiffLowerValue
        {
            get => _diffLowerValue;
            set => setValue(ref _diffLowerValue, value);
        }

        public double DiffHigherValue
        {
            get => _diffHigherValue;
            set => setValue(ref _diffHigherValue, value);
        }

        public double DiffMaximum
        {
            get => _diffMaximum;
            set
            {
                if (_diffMaximum != value)
                {
                    _diffMaximum = value;
                    // Mirrors DiffMinimum: lowering the maximum to 10.0 while the higher value is
                    // 12.0 pulls the higher value down to 10.0. Only the higher value is clamped
                    // here.
                    if (DiffHigherValue > _diffMaximum)
                    {
                        DiffHigherValue = _diffMaximum;
                    }
                    onPropertyChanged();
                }
            }
        }

        public double CompactionRatio
        {
            get => _compactionRatio;
            set => setValue(ref _compactionRatio, value);
        }

        public CommonLib.HelperCode.BusyStatus BusyStatus
        {
            // Created on first read, so bindings never see null; assigning null makes the next
            // read create a fresh instance.
            get => _busyStatus ?? (_busyStatus = new CommonLib.HelperCode.BusyStatus());
            set
            {
                _busyStatus = value;
                onPropertyChanged();
            }
        }

        #endregion

        #region Public Member Functions
        public bool AddToList1(ElevationLayerVariables layer)
        {
            // Contains relies on the equality of ElevationLayerVariables, and this duplicate check
            // runs before the surface-type check.
            if (List1.Contains(layer)) // don't add again
            {
                return false;
            }

            // The restriction flags are consulted only here, at add time; turning one on later
            // leaves already-listed layers of other types in place.
            if (_restrictList1ToDesignSurfaces && layer.SurfaceType != SurfaceType.DesignSurface)
            {
                return false; // not a valid layer for list 1.
            }
            List1.Add(layer);
            onPropertyChanged(nameof(List1));
            return true;
        }

        public bool AddToList2(ElevationLayerVariables layer)
        {
            if (_list2.Contains(layer)) // don't add again
            {
                return false;
            }

            if (_restrictList2ToOriginalSurfaces && layer.SurfaceType != SurfaceType.OriginalSurface)
            {
                return false; // not a valid layer for list 2.
            }

            _list2.Add(layer);
            onPropertyChanged(nameof(List2));
            return true;
        }

        public void RemoveFromList1(List<ElevationLayerVariables> list)
        {
            // Layers not present in List1 are skipped, since ObservableCollection.Remove simply
            // returns false for them.
            foreach (var layer in list)
            {
                List1.Remove(layer);
            }
            // Fires even if empty:
            onPropertyChanged(nameof(List1));
        }


        /// <summary>
        /// Clears list1, and updates value-changed binding
        /// </summary>
        public void ClearList1()
        {
            // Skipping Clear on an empty list avoids a Reset collection event when nothing
            // changed; the property notification below still fires.
            if (List1.Count > 0)
            {
                List1.Clear();
            }
            onPropertyChanged(nameof(List1));
        }

        public void RemoveFromList2(List<ElevationLayerVariables> list)
        {
            foreach (var layer in list)
            {
                List2.Remove(layer);
            }
            // Fires even if empty:
            onPropertyChanged(nameof(List2));
        }


        /// <summary>
        /// Clears list2, and updates value-changed binding
        /// </summary>
        public void ClearList2()
        {
            // Same pattern as ClearList1, but it goes through the field instead of the List2
            // property, which returns the same collection.
            if (_list2.Count > 0)
            {
                _list2.Clear();
                
            }
            onPropertyChanged(nameof(List2));
        }
        #endregion
    }
}
