/*
 * Stores the state of an expand/contract operation on a surface. It holds the chosen source
 * surface, the signed distance, the method flags, the kernel size, the preview opacity, the result
 * raster and optional altitude limits for colouring. Properties marked with Cache carry a default
 * and are restored from the cache in the constructor. Assigning a different ProjVars re-selects
 * SurfaceLayer from the active real surfaces. ExpandLayerEditor reads these values to run the
 * operation and writes ResultRasterStore and CanApply back.
 */
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using GradeDesignProjectVariables;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlExpandLayers;

public class ExpandLayerData : LayerVariables, ICacheable
{
    public const string MAPPER_ID_PREFIX = "ExpandLayerOverlay";

    public ExpandLayerData()
    {
        // Cached settings are restored when the object is built; the controls window also
        // repopulates them from the cache when it loads.
        CacheUtil.RestoreFromCache(this);
    }

    #region VARIABLES

    // Persistent Variables
    private ProjectVariables _projVars = null;
    private ElevationLayerVariables _surfaceLayer = null;
    private double _expandBy = 0;           // meters outward (positive) or inward (negative)
    private bool _outputNewSurface = true;

    // Persistent Cachable Settings
    private bool _useNaturalMethod = true;
    /// <summary>
    /// The editor consults the trend flag only when UseNaturalMethod is false. If both flags are
    /// false, the Flat method is used.
    /// </summary>
    private bool _useTrendMethod = false;
    private double _kernelSize = 30;
    private double _temporaryOpacity = 100;

    /// <summary>
    /// The result is null until a run finishes, and it is set back to null whenever the source
    /// surface changes or a new calculation starts.
    /// </summary>
    private RasterStoreFast? _resultRasterStore = null;
    /// <summary>
    /// CanApply is false while a calculation runs and is set back to true when the run ends, unless
    /// the window is closing.
    /// </summary>
    private bool _canApply = true;
    /// <summary>
    /// MaxValue and MinValue act as markers for "not set". While they remain, the editor colours
    /// the result by the raster's own Z statistics.
    /// </summary>
    private double _altitudeMin = double.MaxValue;
    private double _altitudeMax = double.MinValue;

    private int _utmZone;
    private string _utmZoneNs = "S";

    private string _mapperId;

    #endregion

    #region PROPERTIES



    public ProjectVariables ProjVars
    {
        get => _projVars;
        set
        {
            // The block runs only when setValue returns true, that is, on a real change; both
            // ProjVars and ActiveSurfaces are passed to it. Re-selecting the surface reads
            // ActiveSurfaces, which dereferences ProjVars, so the new value must be non-null.
            if (setValue(ref _projVars, value, nameof(ProjVars), nameof(ActiveSurfaces)))
                SurfaceLayer = GetSelectedOrFirstActiveSurface(ActiveSurfaces);
        }
    }

    /// <summary>
    /// This is recomputed on every read, so it returns a new filtered list each time.
    /// </summary>
    public List<ElevationLayerVariables> ActiveSurfaces => GetActiveRealSurfaces();
    
    public ElevationLayerVariables SurfaceLayer
    {
        get => _surfaceLayer;
        set => setValue(ref _surfaceLayer, value);
    }

    /// <summary>
    /// The cached default distance is 0. In the editor, zero is reported as "Contracting", while
    /// the window names the result "(expanded)".
    /// </summary>
    [Cache(0)]
    public double ExpandBy
    {
        get => _expandBy;
        set => setValue(ref _expandBy, value);
    }

    [Cache(true)]
    public bool OutputNewSurface
    {
        get => _outputNewSurface;
        set => setValue(ref _outputNewSurface, value);
    }
        
    [Cache(true)]
    public bool UseNaturalMethod
    {
        get => _useNaturalMethod;
        set => setValue(ref _useNaturalMethod, value);
    }

    [Cache(false)]
    public bool UseTrendMethod
    {
        get => _useTrendMethod;
        set => setValue(ref _useTrendMethod, value);
    }

    [Cache(30)]
    public double KernelSize
    {
        get => _kernelSize;
        set => setValue(ref _kernelSize, value);
    }

    [Cache(100)]
    public double TemporaryOpacity
    {
        get => _temporaryOpacity;
        set => setValue(ref _temporaryOpacity, value);
    }

    /// <summary>
    /// The window's close handler checks this value; when it is null, no surface is added.
    /// </summary>
    public RasterStoreFast? ResultRasterStore
    {
        get => _resultRasterStore;
        set => setValue(ref _resultRasterStore, value);
    }

    /// <summary>
    /// This runtime-only flag is kept out of XML serialization, like the altitude limits below.
    /// </summary>
    [XmlIgnore]
    public bool CanApply
    {
        get => _canApply;
        set => setValue(ref _canApply, value);
    }

    [XmlIgnore]
    public double AltitudeMin
    {
        get => _altitudeMin;
        set => setValue(ref _altitudeMin, value);
    }

    [XmlIgnore]
    public double AltitudeMax
    {
        get => _altitudeMax;
        set => setValue(ref _altitudeMax, value);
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

    [XmlIgnore]
    public override string MapperId
    {
        get
        {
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
        return ProjVars.ElevationLayers
            .Cast<ElevationLayerVariables>()
            .Where(l => l.IsActiveRealSurface)
            .ToList();
    }

    public ElevationLayerVariables GetSelectedOrFirstActiveSurface(List<ElevationLayerVariables> surfaces)
    {
        // A null or empty list gives null. Otherwise the first surface with IsSelected wins, or
        // the first entry if none is selected.
        if (surfaces == null || surfaces.Count == 0) return null;
        foreach (ElevationLayerVariables variables in surfaces)
            if (variables.IsSelected)
                return variables;
        return surfaces[0];
    }
    #endregion
}
