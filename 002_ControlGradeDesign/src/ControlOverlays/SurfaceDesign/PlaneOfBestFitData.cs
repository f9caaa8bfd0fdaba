/*
 * Holds the state of a slope indicator drawn on the map: a base point in UTM coordinates, a
 * manually set slope angle, and a slope fitted from the elevation grid under the base point.
 * Setting BasePointUtm, ElevationLayers or AreaSize to a new value reruns CalculateSlope.
 * CalculateSlope finds the first active elevation layer with data at the base point, fits a plane
 * over a square window of grid cells around it, and stores the direction and percent slope of that
 * plane. The two draggable vertices are read and moved through GetVertex and MoveVertex, which
 * keep the manual angle and the reference line length in step with the drag. Region and boundary
 * selections are kept alongside, with the outlines of the selected region cached until
 * SetSelection clears them; PlaneFitPartInfo is a plain record of fit results for one part.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using ControlLayerManagement.Models;
using Mapper;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TopoLib;

namespace ControlOverlays.SurfaceDesign;

public class PlaneOfBestFitData : LayerVariables, IGeometryLayer, IHasUtmZoneUtmNs, IHasUtmZone, IHasUtmNs
{
    public const string MAPPER_ID_PREFIX = "PlaneOfBestFit";

    #region DependencyProperties

    /// <summary>
    /// Starts in Smooth mode with its own SequentialAdjustmentVariables, so DesignParameters is not
    /// null unless a caller assigns null.
    /// </summary>
    private SurfaceDesignParameters _designParameters = new()
        { SequentialAdjustment = new SequentialAdjustmentVariables(), SurfaceDesignTypeMode = SurfaceDesignTypeMode.Smooth};

    public SurfaceDesignParameters DesignParameters
    {
        get { return _designParameters; }
        set { setValue(ref _designParameters, value); }
    }



    private Point _basePointUtm;

    public Point BasePointUtm
    {
        get { return _basePointUtm; }
        set
        {
            // setValue reports whether the value really changed, so assigning the same point again
            // does not refit the plane.
            bool changed = setValue(ref _basePointUtm, value);
            if (changed)
            {
                CalculateSlope();
            }
        }
    }

    private SlopeIndicatorMode _slopeIndicatorMode;

    public SlopeIndicatorMode SlopeIndicatorMode
    {
        get { return _slopeIndicatorMode; }
        set { setValue(ref _slopeIndicatorMode, value); }
    }

    private Color _lineColor = Colors.Blue;

    public Color LineColor
    {
        get { return _lineColor; }
        set
        {
            if (_lineColor != value)
            {
                _lineColor = value;
                OnPropertyChanged("LineColor");
            }
        }
    }

    private Color _autoSlopeLineColor = Colors.DarkRed;

    public Color AutoSlopeLineColor
    {
        get { return _autoSlopeLineColor; }
        set { setValue(ref _autoSlopeLineColor, value); }
    }

    private double _lineThickness = 2;

    public double LineThickness
    {
        get { return _lineThickness; }
        set { setValue(ref _lineThickness, value); }
    }

    private double _autoSlopeLineThickness = 2;

    public double AutoSlopeLineThickness
    {
        get { return _autoSlopeLineThickness; }
        set { setValue(ref _autoSlopeLineThickness, value); }
    }

    private double _manualSlopeAngle;

    public double ManualSlopeAngle
    {
        get { return _manualSlopeAngle; }
        set { setValue(ref _manualSlopeAngle, value); }
    }

    private double _fitPlaneSlopeAngle;

    public double FitPlaneSlopeAngle
    {
        get { return _fitPlaneSlopeAngle; }
        set { setValue(ref _fitPlaneSlopeAngle, value); }
    }

    private double _fitPlaneSlope;

    public double FitPlaneSlope
    {
        get { return _fitPlaneSlope; }
        set { setValue(ref _fitPlaneSlope, value); }
    }

    private double _referenceLineLength;

    public double ReferenceLineLength
    {
        get { return _referenceLineLength; }
        set { setValue(ref _referenceLineLength, value); }
    }

    /// <summary>
    /// Uses the manual angle only in Manual mode and the fitted angle otherwise. The angle passed
    /// to MovePoint is 90 minus the stored angle, the same relation MoveVertex inverts when it
    /// turns a dragged direction back into _manualSlopeAngle.
    /// </summary>
    public Point RotationPoint
    {
        get
        {
            double directionAngle = SlopeIndicatorMode == SlopeIndicatorMode.Manual
                ? 90 - ManualSlopeAngle
                : 90 - FitPlaneSlopeAngle;
            return Utility.MovePoint(BasePointUtm, ReferenceLineLength, directionAngle);
        }
    }

    public Point ManualAnglePoint
    {
        get
        {
            double directionAngle = 90 - ManualSlopeAngle;
            Point retVal = Utility.MovePoint(BasePointUtm, ManualLineLength, directionAngle);
            return retVal;
        }
    }

    public Point FitPlaneAnglePoint
    {
        get
        {
            double directionAngle = 90 - FitPlaneSlopeAngle;
            Point retVal = Utility.MovePoint(BasePointUtm, AutoLineLength, directionAngle);
            return retVal;
        }
    }

    /// <summary>
    /// Both lengths return ReferenceLineLength, so ManualAnglePoint and FitPlaneAnglePoint always
    /// lie at the same distance from the base point.
    /// </summary>
    public double ManualLineLength
    {
        get { return ReferenceLineLength; }
    }

    public double AutoLineLength
    {
        get { return ReferenceLineLength; }
    }

    private SelectionMode _selectionMode = SelectionMode.Boundary;

    public SelectionMode SelectionMode
    {
        get { return _selectionMode; }
        set { setValue(ref _selectionMode, value); }
    }

    private ControlLayerManagement.Models.LayerVariablesCollection _elevations;

    public ControlLayerManagement.Models.LayerVariablesCollection Elevations
    {
        get { return _elevations; }
        set { setValue(ref _elevations, value); }
    }

    private ControlLayerManagement.Models.LayerVariablesCollection _boundaries;

    public ControlLayerManagement.Models.LayerVariablesCollection Boundaries
    {
        get { return _boundaries; }
        set { setValue(ref _boundaries, value); }
    }

    private ControlLayerManagement.Models.LayerVariablesCollection _regions;

    public ControlLayerManagement.Models.LayerVariablesCollection Regions
    {
        get { return _regions; }
        set { setValue(ref _regions, value); }
    }

    private ControlLayerManagement.Models.LayerVariablesCollection _overlays;

    public ControlLayerManagement.Models.LayerVariablesCollection Overlays
    {
        get { return _overlays; }
        set { setValue(ref _overlays, value); }
    }

    public List<LayerVariables> ActiveBoundaries
    {
        // Null-conditional: returns null, not an empty list, while Boundaries is unset;
        // ActiveRegions does the same for Regions.
        get { return (Boundaries)?.GetActive(); }
    }

    public List<LayerVariables> ActiveRegions
    {
        get { return (Regions)?.GetActive(); }
    }

    private List<ElevationLayerVariables> _elevationLayers;

    public List<ElevationLayerVariables> ElevationLayers
    {
        get { return _elevationLayers; }
        set
        {
            bool changed = setValue(ref _elevationLayers, value);
            if (changed)
            {
                CalculateSlope();
            }
        }
    }

    private List<List<Point>> _selectedRegionBoundaries;

    /// <summary>
    /// Built on first read and then reused; SetSelection sets the cache to null so the next read
    /// rebuilds it from the new selection.
    /// </summary>
    public List<List<Point>> SelectedRegionBoundaries
    {
        get
        {
            if (_selectedRegionBoundaries == null)
            {
                _selectedRegionBoundaries = new();
                // With no selected region the result is an empty list. With a selected part it
                // holds one outline; otherwise it holds one outline per polygon of the region.
                // Each outline resolves its points against the region's shared Vertices.
                if (SelectedRegion != null)
                {
                    if (SelectedRegionPart != null)
                    {
                        _selectedRegionBoundaries.Add(
                            SelectedRegionPart.GetPointsList(SelectedRegion.Vertices));
                    }
                    else
                    {
                        foreach (RegionPolygon poly in
                                 SelectedRegion.Polygons)
                        {
                            _selectedRegionBoundaries.Add(
                                poly.GetPointsList(SelectedRegion.Vertices));
                        }
                    }
                }
            }

            return _selectedRegionBoundaries;
        }
    }

    public BoundaryLayerVariables SelectedBoundary { get; private set; }

    public RegionLayerVariables SelectedRegion { get; private set; }

    public RegionPolygon SelectedRegionPart { get; private set; }

    /// <summary>
    /// Only stores the selection and drops the cached outlines; no property change is raised here.
    /// </summary>
    public void SetSelection(BoundaryLayerVariables boundary, RegionLayerVariables region, RegionPolygon part)
    {
        SelectedBoundary = boundary;
        SelectedRegion = region;
        SelectedRegionPart = part;
        _selectedRegionBoundaries = null;
    }

    private double _areaSize = 10;

    public double AreaSize
    {
        get { return _areaSize; }
        set
        {
            bool changed = setValue(ref _areaSize, value);
            if (changed)
            {
                CalculateSlope();
            }
        }
    }

    private GeometryLayerVariables _potentialSelection;

    public GeometryLayerVariables PotentialSelection
    {
        get { return _potentialSelection; }
        set
        {
            bool hasChanged = setValue(ref _potentialSelection, value);
            if (hasChanged)
            {
                // A new layer makes any earlier part meaningless. The part can only be set through
                // SetPotentialSelection.
                PotentialSelectionPart = null;
            }
        }
    }

    public RegionPolygon PotentialSelectionPart { get; private set; }

    /// <summary>
    /// Writes the backing field directly so the PotentialSelection setter cannot clear the part
    /// just passed in, then raises a single notice. A call with the same layer and part does
    /// nothing.
    /// </summary>
    public void SetPotentialSelection(GeometryLayerVariables layer, RegionPolygon part)
    {
        if (layer == _potentialSelection && part == PotentialSelectionPart)
        {
            return;
        }

        _potentialSelection = layer;
        PotentialSelectionPart = part;
        OnPropertyChanged(nameof(PotentialSelection));
    }

    private int _utmZone;

    public int UtmZone
    {
        get { return _utmZone; }
        set { setValue(ref _utmZone, value); }
    }

    private string _utmNs = "S";

    public string UtmNs
    {
        get { return _utmNs; }
        set { setValue(ref _utmNs, value); }
    }

    /// <summary>
    /// Written only by CalculateSlope and raises no notice, so readers see it only after a refit.
    /// </summary>
    public bool IsOverSurface { get; private set; }


    private bool _showCutFillSurface;

    public bool ShowCutFillSurface
    {
        get { return _showCutFillSurface; }
        set { setValue(ref _showCutFillSurface, value); }
    }

    private bool _haveActiveDesignSurface;

    public bool HaveActiveDesignSurface
    {
        get { return _haveActiveDesignSurface; }
        set { setValue(ref _haveActiveDesignSurface, value); }
    }

    #endregion DependencyProperties

    private string _mapperId;

    public override string MapperId
    {
        // Falls back to MAPPER_ID_PREFIX when no id was assigned, and ??= stores that default for
        // later reads.
        get { return _mapperId ??= MAPPER_ID_PREFIX; }
        set { _mapperId = value; }
    }

    protected override BitmapSource CreateThumbview(int width, int height)
    {
        return null;
    }

    public const int VERTEX_BASE = 0;

    public const int VERTEX_MANUAL_ANGLE = 1;

    /// <summary>
    /// Vertex indices are VERTEX_BASE and VERTEX_MANUAL_ANGLE; any other index changes nothing and
    /// returns false. Backing fields are written directly so each case controls the order of refit
    /// and notification.
    /// </summary>
    public bool MoveVertex(int vertex, int feature, Point coordinates)
    {
        bool retVal = false;
        switch (vertex)
        {
            case VERTEX_BASE:
                _basePointUtm = coordinates;
                // The plane is refitted before BasePointUtm is announced, so listeners read a
                // FitPlaneSlopeAngle that already matches the new point.
                CalculateSlope();
                OnPropertyChanged(nameof(BasePointUtm));
                retVal = true;
                break;
            case VERTEX_MANUAL_ANGLE:
                // Converts the direction from the base point to the dragged point with the same
                // 90-minus relation RotationPoint uses. A single wrap keeps it in 0–360: for
                // example, a direction of 120 gives -30, which becomes 330.
                _manualSlopeAngle = 90 - CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(BasePointUtm, coordinates);
                if (_manualSlopeAngle < 0)
                {
                    _manualSlopeAngle += 360;
                }
                else if (_manualSlopeAngle > 360)
                {
                    _manualSlopeAngle -= 360;
                }
                // The drag distance also becomes the reference line length. For example, a point 3
                // east and 4 north of the base gives a length of 5, and both angle points move
                // with it.
                ReferenceLineLength = (coordinates - BasePointUtm).Length;
                OnPropertyChanged(nameof(ManualSlopeAngle));
                retVal = true;
                break;
        }
        return retVal;
    }

    /// <summary>
    /// The geometry has exactly two fixed vertices, so adding, inserting and deleting vertices
    /// report false and change nothing.
    /// </summary>
    public bool AddVertex(Point coordinates, int segment)
    {
        return false;
    }

    public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
    {
        return false;
    }

    public bool DeleteVertex(int index)
    {
        return false;
    }

    public GeometryState GetGeometryState()
    {
        return null;
    }

    public void ApplyGeometryState(GeometryState state)
    {
    }

    public GeometryValidityErrors IsGeometryValidAndTryFix()
    {
        return GeometryValidityErrors.None;
    }

    public Point GetVertex(int vertex)
    {
        switch (vertex)
        {
            case VERTEX_BASE:
                return BasePointUtm;
            case VERTEX_MANUAL_ANGLE:
                // Returns RotationPoint, which follows the manual angle only in Manual mode.
                // Unknown indices give the origin.
                return RotationPoint;
        }

        return new Point(0, 0);
    }

    public int VertexCount
    {
        get { return 2; }
    }

    private double[] _planeCoefficients;

    /// <summary>
    /// Returns false and leaves the previous fit values in place when AreaSize is zero, when no
    /// base point is set, or when no active elevation layer has data at the base point.
    /// </summary>
    public bool CalculateSlope()
    {
        if (AreaSize == 0d)
        {
            return false;
        }

        ElevationLayerVariables elevationLayer = null;
        // An X of exactly zero is taken to mean the base point has not been placed, so no
        // elevation lookup is done.
        if (BasePointUtm.X != 0d)
        {
            elevationLayer = FindElevation(BasePointUtm, out double? elevation);
        }

        if (elevationLayer == null)
        {
            IsOverSurface = false;
            return false;
        }

        IsOverSurface = true;
        double pixelSize = elevationLayer.GridLayer.PixelSize;

        // The window width in cells is AreaSize divided by the cell size, truncated and then made
        // odd so it has a middle cell. For example, AreaSize 10 with 2 m cells gives 5, which is
        // kept; with 1 m cells it gives 10, which becomes 11.
        int pixels = (int) (AreaSize / pixelSize);
        if ((pixels & 1) == 0)
        {
            pixels++;
        }

        _planeCoefficients = TopoLib.GridCalcs
            .PlaneCoefficientsAtPoint(elevationLayer.GridLayer.Grid, elevationLayer.GridLayer.Envelope,
                elevationLayer.GridLayer.NullValue, _basePointUtm, pixels);

        // Dividing by the cell size turns per-cell gradients into per-unit ones; the first
        // coefficient also has its sign flipped and the third is kept. For example, with 2 m
        // cells, (0.4, 0.2, c) becomes (-0.2, 0.1, c).
        double scale = elevationLayer.GridLayer.PixelSize;
        // the y distance between rows in the grids is consistent, but different by scale size.
        // to be consistent in scaling we need to create scaled planePoints where this offset is normalized by the scale.
        _planeCoefficients = new double[]{_planeCoefficients[0] / scale * -1,
                                   _planeCoefficients[1] / scale,
                                   _planeCoefficients[2]};
        double slopeAngle = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(_planeCoefficients);
        // Normalised to 0–360, the same range MoveVertex keeps for the manual angle. The percent
        // slope is then measured along that same bearing.
        slopeAngle = CommonLib.HelperCode.AngleCalcs.NormalizeAngle0To360(slopeAngle);
        FitPlaneSlopeAngle = slopeAngle;
        FitPlaneSlope = PlaneCalcs.CalculatePercentSlopeAlongBearing(_planeCoefficients, slopeAngle) ;
        return true;
    }

    /// <summary>
    /// Find the first active elevation layer that has an elevation at the point
    /// </summary>
    /// <param name="location">The point to look up</param>
    /// <param name="elevation">The resulting elevation at the point.</param>
    /// <returns>The elevation layer holding the point, or null</returns>
    public ElevationLayerVariables FindElevation(Point location, out double? elevation)
    {
        elevation = null;
        if (ElevationLayers == null || ElevationLayers.Count == 0)
        {
            return null;
        }

        // List order sets priority: the first active, non-null layer that returns an elevation
        // wins, and later layers are not queried.
        int count = ElevationLayers.Count;
        for (int i = 0; i < count; i++)
        {
            ElevationLayerVariables elevationLayer = ElevationLayers[i];
            if (elevationLayer != null && elevationLayer.IsActive)
            {
                elevation = elevationLayer.GetElevation(location, true);
                if (elevation != null)
                {
                    return elevationLayer;
                }
            }
        }

        return null;
    }
}

/// <summary>
/// Results for one part of a multi-part fit. The slope fields start as NaN, so a missing result can
/// be told apart from a zero slope; Best starts true.
/// </summary>
public class PlaneFitPartInfo
{
    public ElevationLayerVariables OriginalPartLayerClone;
    public ElevationLayerVariables SourcePartLayer;
    public double SourcePartArea;
    public double PrimarySlopeAngle = double.NaN;
    public double PrimarySlope = double.NaN;
    public double SecondarySlopeAngle = double.NaN;
    public double SecondarySlope = double.NaN;
    public double MaximumSlopeAngle = double.NaN;
    public double MaximumSlope = double.NaN;
    public bool Best = true;
    public ElevationLayerVariables ResultLayer;
    public GeometryLayerVariables BoundaryLayer;
    public GeometryLayerVariables RegionLayer;
    public RegionPolygon RegionPart;
    public bool Unchanged;
}
