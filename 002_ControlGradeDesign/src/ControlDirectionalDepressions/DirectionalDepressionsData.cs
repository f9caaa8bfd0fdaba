/*
 * Holds the settings and results of a directional-depressions overlay layer and raises a change
 * notification when they are set. The settings are smoothing steps, slope direction, plane strip
 * width, a sign flag and an output flag; the results are a raster store and a bitmap. It also
 * keeps a UTM zone and hemisphere and builds a map identifier lazily. GetActiveRealSurfaces reads
 * the elevation layers of the attached ProjectVariables, so ProjVars must be assigned before that
 * call.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using CommonLib.Models;
using Mapper;
using MapLib;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using GradeDesignProjectVariables;

namespace ControlDirectionalDepressions;

public class DirectionalDepressionsData : LayerVariables, IHasUtmZoneUtmNs
{
    /// <summary>
    /// MapperId joins this prefix with Id; for an Id of 7 it becomes
    /// "DirectionalDepressionsOverlay7".
    /// </summary>
    public const string MAPPER_ID_PREFIX = "DirectionalDepressionsOverlay";

    public DirectionalDepressionsData()
    {
        // Six property names are passed to OverlayEditor.InitializeProperties. ProjVars, the
        // result fields and the UTM fields are not passed, so a new editable setting must be added
        // to this list by name.
        OverlayEditor.InitializeProperties(this, nameof(OutputSurfaceLayer), nameof(PreprocessingSmoothingSteps), nameof(Opacity), nameof(SlopeDirection), nameof(PlaneStripWidth), nameof(CalculateAbovePlaneAsPositive));
    }

    #region VARIABLES

    // Persistent Variables
    private ProjectVariables _projVars;
    /// <summary>
    /// These defaults are zero smoothing steps, a slope direction of 0, a 2.0 strip width and
    /// below-plane values counted as positive.
    /// </summary>
    private int _preprocessingSmoothingSteps = 0;
    private double _slopeDirection = 0;
    private double _planeStripWidth = 2.0;
    private bool _calculateAbovePlaneAsPositive = false;

    private bool _outputSurfaceLayer = true;

    private RasterStore _resultRasterStore;
    private WriteableBitmap _resultBitmap;

    private int _utmZone;
    /// <summary>
    /// The hemisphere reads "S" until UtmNs is assigned.
    /// </summary>
    private string _utmZoneNs = "S";
    private string _mapperId;
    #endregion

    #region PROPERTIES
    public ProjectVariables ProjVars
    {
        get => _projVars;
        set
        {
            // The equality guard makes the setter raise a notification only on a real change;
            // assigning the same value again stays silent.
            if (_projVars != value)
            {
                _projVars = value;
                OnPropertyChanged(nameof(ProjVars));
            }

        }
    }

    public int PreprocessingSmoothingSteps
    {
        get => _preprocessingSmoothingSteps;
        set
        {
            if (_preprocessingSmoothingSteps != value)
            {
                _preprocessingSmoothingSteps = value;
                OnPropertyChanged(nameof(PreprocessingSmoothingSteps));
            }

        }
    }

    public double SlopeDirection
    {
        get => _slopeDirection;
        set
        {
            if (_slopeDirection != value)
            {
                _slopeDirection = value;
                OnPropertyChanged(nameof(SlopeDirection));
            }

        }
    }
    public double PlaneStripWidth
    {
        get => _planeStripWidth;
        set
        {
            if (_planeStripWidth != value)
            {
                _planeStripWidth = value;
                OnPropertyChanged(nameof(PlaneStripWidth));
            }

        }
    }
    public bool CalculateAbovePlaneAsPositive
    {
        get => _calculateAbovePlaneAsPositive;
        set
        {
            if (_calculateAbovePlaneAsPositive != value)
            {
                _calculateAbovePlaneAsPositive = value;
                OnPropertyChanged(nameof(CalculateAbovePlaneAsPositive));
            }

        }
    }

    public bool OutputSurfaceLayer
    {
        get => _outputSurfaceLayer;
        set
        {
            // This setter has no equality guard, so it notifies on every assignment, even when the
            // value is the same. The other unguarded setters below behave the same way.
            _outputSurfaceLayer = value;
            OnPropertyChanged(nameof(OutputSurfaceLayer));
        }
    }

    public RasterStore ResultRasterStore
    {
        get => _resultRasterStore;
        set
        {
            _resultRasterStore = value;
            OnPropertyChanged(nameof(ResultRasterStore));
        }
    }

    public WriteableBitmap ResultBitmap
    {
        get => _resultBitmap;
        set
        {
            _resultBitmap = value;
            OnPropertyChanged(nameof(ResultBitmap));
        }
    }
    public int UtmZone
    {
        get => _utmZone;
        set
        {
            _utmZone = value;
            OnPropertyChanged(nameof(UtmZone));
        }
    }

    public string UtmNs
    {
        get => _utmZoneNs;
        set
        {
            _utmZoneNs = value;
            OnPropertyChanged(nameof(UtmNs));
        }
    }

    /// <summary>
    /// Because of XmlIgnore the identifier is not serialized, so after loading it is rebuilt from
    /// the prefix and Id on first read.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public override string MapperId
    {
        get
        {
            // The identifier is cached on first read, so a later change to Id does not change it
            // unless the setter is used.
            if (_mapperId == null)
                _mapperId = $"{MAPPER_ID_PREFIX}{this.Id}";
            return _mapperId;
        }
        set => _mapperId = value;
    }


    #endregion

    #region METHODS
    protected override BitmapSource CreateThumbview(int width, int height)
    {
        return null;
    }

    public List<ElevationLayerVariables> GetActiveRealSurfaces()
    {
        // This throws if ProjVars is null. Cast throws if any element is not an
        // ElevationLayerVariables. Each call returns a new list.
        return ProjVars.ElevationLayers
            .Cast<ElevationLayerVariables>()
            .Where(l => l.IsActiveRealSurface)
            .ToList();
    }

    #endregion
}
