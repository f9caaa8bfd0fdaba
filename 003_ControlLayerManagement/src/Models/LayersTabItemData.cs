/*
 * Holds the bindable state of one layers tab: its list of layers, which kind of tab it is, and a
 * hull tightness value. The Visibility properties have no fields of their own and are all computed
 * from ItemType. Each VisibleFor property returns Visible only when ItemType matches its kind, and
 * each CollapsedFor property returns the opposite. A view can therefore show or hide parts of the
 * tab by kind without writing converters.
 */
using System.Windows;
using CommonLib.HelperCode;

namespace ControlLayerManagement.Models
{
    public class LayersTabItemData : NotifyPropertyChanged
    {
        private LayerVariablesCollection _layerList;
        public LayerVariablesCollection LayerList
        {
            get { return _layerList; }
            set
            {
                setValue(ref _layerList, value);
            }
        }

        private TabItemType _itemType;
        public TabItemType ItemType
        {
            get { return _itemType; }
            set
            {
                // The derived Visibility properties are passed along with ItemType because their
                // getters read ItemType and have no setters to announce their own changes. Any new
                // property computed from ItemType has to be added to this list.
                setValue(
                    ref _itemType,
                    value,
                    nameof(ItemType),
                    nameof(VisibleForBoundaries),
                    nameof(VisibleForElevations),
                    nameof(VisibleForRegions),
                    nameof(VisibleForGuides),
                    nameof(CollapsedForBoundaries),
                    nameof(CollapsedForElevations),
                    nameof(CollapsedForRegions));
            }
        }

        public Visibility VisibleForElevations
        {
            get
            {
                if (ItemType == TabItemType.Elevations)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        public Visibility VisibleForBoundaries
        {
            get
            {
                if (ItemType == TabItemType.Boundaries)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Visibility VisibleForRegions
        {
            get
            {
                if (ItemType == TabItemType.Regions)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The Guides part of the tab is tied to the Overlays tab kind, not to a kind named Guides.
        /// No matching CollapsedFor property exists for it.
        /// </summary>
        public Visibility VisibleForGuides
        {
            get 
            {
                if (ItemType == TabItemType.Overlays)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The CollapsedFor properties invert the VisibleFor ones. For example, ItemType Regions
        /// gives VisibleForRegions Visible and CollapsedForRegions Collapsed.
        /// </summary>
        public Visibility CollapsedForElevations
        {
            get
            {
                if (ItemType == TabItemType.Elevations)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        public Visibility CollapsedForBoundaries
        {
            get
            {
                if (ItemType == TabItemType.Boundaries)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility CollapsedForRegions
        {
            get
            {
                if (ItemType == TabItemType.Regions)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        private double _hullTightness;
        [Cache(5, int.MaxValue)]
        public double HullTightness
        {
            get { return _hullTightness; }
            set { setValue(ref _hullTightness, value); }
        }
    }
}
