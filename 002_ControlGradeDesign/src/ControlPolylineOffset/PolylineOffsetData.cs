/*
 * Holds the settings and the result of a polyline offset as a layer: a source layer, offset
 * distance, direction and count, selected surfaces, the produced overlay, and a UTM zone and
 * hemisphere. Each property setter raises a change notification so bound views and listeners see
 * edits. The distance, direction and count properties carry Cache attributes whose first arguments
 * are 10, Left and 1u. The mapper id is built lazily from a fixed prefix and the layer Id.
 */
namespace ControlPolylineOffset
{
    using CommonLib.HelperCode;
    using ControlLayerManagement.Models;
    using ControlOverlays;
    using System.Collections.Generic;
    using System.Windows.Media.Imaging;
    using System.Xml.Serialization;
    using GradeDesignProjectVariables;
    using System.Windows;


    /// <summary>
    /// A layer that holds Polyline overlays.
    /// </summary>
    public class PolylineOffsetData : LayerVariables, ICacheable
    {

        #region Public Constants **********************************************
        /// <summary>
        /// Mapper id prefix for polyline offset layers.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "PolylineOffsetOverlay";

        #endregion // Public Constants


        #region Private Fields ************************************************
        private ProjectVariables _projVars;
        private LayerVariables _sourceLayer;
        private double _offsetDistance;
        private Handedness _offsetDirection;
        private uint _offsetCount;
        /// <summary>
        /// Not initialized here, so SelectedSurfaces stays null until a list is assigned.
        /// </summary>
        private List<ElevationLayerVariables> _selectedSurfaces;
        private ControlOverlays.Models.PolylineOverlay _resultPolylineOverlay;
        private string _mapperId;
        /// <summary>
        /// Defaults to 0 until a zone is set.
        /// </summary>
        private int _utmZone;
        /// <summary>UTM hemisphere indicator</summary>
        private string _utmNs = "S";

        #endregion Private Fields

        #region Lifecycle *****************************************************
        /// <summary>
        /// Create a new instance of this class.
        /// </summary>
        public PolylineOffsetData()
        {
            // Only the names of OffsetDistance and OffsetDirection are passed; OffsetCount is not
            // among them.
            ControlOverlays.OverlayEditor.InitializeProperties(this, nameof(this.OffsetDistance), nameof(this.OffsetDirection));
        }
        #endregion // Lifecycle

        #region Public Properties *********************************************

        public ProjectVariables ProjVars
        {
            get => this._projVars;

            set
            {
                // Compared by reference, so assigning the same instance raises no notification.
                if (this._projVars != value)
                {
                    this._projVars = value;
                    this.OnPropertyChanged(nameof(ProjVars));
                }
            }
        }

        public LayerVariables SourceLayer
        {
            get => this._sourceLayer;

            set
            {
                if (this._sourceLayer != value)
                {
                    this._sourceLayer = value;
                    this.OnPropertyChanged(nameof(SourceLayer));
                }
            }
        }

        /// <summary>
        /// The as-cast yields null when the source layer is not a PolylineOverlay, including when
        /// no source layer is set, so readers must handle null.
        /// </summary>
        public ControlOverlays.Models.PolylineOverlay SourcePolyline => this._sourceLayer as ControlOverlays.Models.PolylineOverlay; 

        /// <summary>
        /// Offset distance.
        /// </summary>
        [Cache(10, int.MaxValue)]
        public double OffsetDistance
        {
            get => this._offsetDistance;
            set
            {
                this.setValue(ref this._offsetDistance, value, nameof(OffsetDistance));
            }
        }

        [Cache(Handedness.Left, int.MaxValue)]
        public Handedness OffsetDirection { get => this._offsetDirection;
            set { this.setValue(ref this._offsetDirection, value, nameof(OffsetDirection)); }
        }

        [Cache(1u, int.MaxValue)]
        public uint OffsetCount
        {
            get => this._offsetCount;
            set
            {
                this.setValue(ref this._offsetCount, value, nameof(OffsetCount));
            }
        }

        public List<ControlLayerManagement.Models.ElevationLayerVariables> SelectedSurfaces
        {
            get => this._selectedSurfaces; set
            {
                // The list is compared by reference, so adding or removing items in the same list
                // raises no notification; only assigning a different list does.
                if(this._selectedSurfaces != value)
                {
                    this._selectedSurfaces = value;
                    this.OnPropertyChanged(nameof(this.SelectedSurfaces));
                }
            }
        }

        public ControlOverlays.Models.PolylineOverlay ResultPolylineOverlay
        {
            get => this._resultPolylineOverlay;
            // Unlike ProjVars and SourceLayer, this setter notifies on every assignment, even when
            // the value is unchanged.
            set
            {
                this._resultPolylineOverlay = value;
                this.OnPropertyChanged(nameof(ResultPolylineOverlay));
            }
        }
        /// <summary>
        /// ZoneN for spin control
        /// </summary>
        public int UtmZone
        {
            // Notifies on every assignment without comparing to the current zone.
            set
            {
                this._utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
            }
            get { return this._utmZone; }
        }

        /// <summary>
        /// Northing and Sphere from UTM
        /// </summary>
        public string UtmNs
        {
            get => this._utmNs;
            // The property name is a string literal here, so a rename must update it by hand to
            // keep notifications matching.
            set { this._utmNs = value; this.OnPropertyChanged("UtmNs"); }
        }

        #endregion // Public Properties

        #region Public Methods ************************************************
        
        /// <summary>
        /// Mapper id used to identify overlays in the Mapper map.
        /// </summary>
        [XmlIgnore()] // Don't persist
        public override string MapperId { 
            
            // The id is created on first read and stored, so a later change to Id does not change
            // it unless the field is reset.
            get { 
                if (this._mapperId == null)
                {
                    // For example, an Id of 7 gives "PolylineOffsetOverlay7".
                    this._mapperId = MAPPER_ID_PREFIX + this.Id.ToString();   
                }
                return this._mapperId; }
            // Setting null makes the next read rebuild the id from the prefix and the current Id;
            // since the property is not serialized, a loaded layer rebuilds it the same way.
            set => this._mapperId = value; 
        
        }

        #endregion // Public Methods


        #region Overridden methods ********************************************
        protected override System.Windows.Media.Imaging.BitmapSource CreateThumbview(int width, int height)
        {
            // No thumbnail image is produced for this layer, whatever width and height are
            // requested.
            return null;
        }
        #endregion // Overridden methods
    }
}
