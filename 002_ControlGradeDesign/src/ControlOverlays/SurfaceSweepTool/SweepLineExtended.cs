/*
 * Keeps a sweep line's 3D points and a drain-line longitudinal design in step, and formats
 * per-point cut/fill statistics. Edits to `Points` are copied into `LongitudinalDesign.Points` and
 * kick a throttle. The throttled update recalculates the drain profile from the working and
 * selected-surface rasters, then writes the profile elevations back into `Points` as Z values.
 * `_programmaticallyUpdatedSweepPoints` marks that write-back, so the change handler does not copy
 * it back into the design and restart the cycle. The serialization hooks normalise profiles after
 * loading, and `DrainsPointStatsLine` turns stats rows into a text table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using Xceed.Wpf.Toolkit;

namespace ControlOverlays.SurfaceSweepTool
{
public class SweepLineExtended : SweepLine
{
    internal readonly Throttle UpdateThrottle;
    public SweepLineExtended()
        : base(null, false)
    {
        // Throttles `updateLongitudinalBasedOnDesign`, so bursts of point and setting changes
        // collapse into fewer raster recalculations.
        UpdateThrottle = new Throttle(50, updateLongitudinalBasedOnDesign);

        PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(Points))
            {
                // A write-back from the design update sets this flag, so those points are not
                // copied back into the design and the throttle is not kicked again.
                if (!_programmaticallyUpdatedSweepPoints)
                {
                    LongitudinalDesign.Points = Points.Select(p => new XYZPoint(p.X, p.Y, p.Z)).ToObservable();
                    UpdateThrottle.Kick();
                }

                // `Distinct` drops every repeated point, not only adjacent ones. For a polygon
                // A,B,C,A the distinct list A,B,C gets A re-appended, so the count stays 4 and
                // `Points` is not reassigned. For an open line A,B,B,C the result is A,B,C, so the
                // count goes from 4 to 3 and `Points` is replaced.
                var distinctPoints = Points.Distinct().ToList();
                if (IsPolygon && distinctPoints.Count > 2)
                    distinctPoints.Add(distinctPoints[0]);
                if (!Points.CountIs(distinctPoints.Count))
                    Points = distinctPoints;    //points setter will raise property changed for points if they have changed
                // Cleared here so the next edit that does not come from the update is copied into
                // the design again.
                _programmaticallyUpdatedSweepPoints = false;
                onPropertyChanged(nameof(SelectedLineLength));
            }
        };

        // Moves the change subscription from the old design to the new one, so only the current
        // design can kick the throttle.
        PropertyChanging += (propertyName, oldVal, newVal) =>
        {
            if (propertyName == nameof(LongitudinalDesign))
            {
                if (oldVal is DrainLine oldDrainLine)
                    oldDrainLine.PropertyChanged -= longitudinalDesign_PropertyChanged;

                if (newVal is DrainLine newDrainLine)
                    newDrainLine.PropertyChanged += longitudinalDesign_PropertyChanged;
            }
        };

        Profiles.CollectionChanged += (s, e) =>
        {
            onPropertyChanged(nameof(IsSelectedProfileLast));
        };

        // Assigned after the `PropertyChanging` handler is attached, so this initial design gets
        // subscribed too.
        LongitudinalDesign = new DrainLine() { CreateMethod = DrainCreateMethod.ExplicitPoints };
    }

    private void longitudinalDesign_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // `Points` changes are skipped because the sweep-line handler copies them and kicks the
        // throttle itself. `DrainProfile` changes are skipped because the update rewrites the
        // profile. Any other design setting re-runs the update.
        if (e.PropertyName != nameof(DrainLine.Points) && e.PropertyName != nameof(DrainLine.DrainProfile))
            UpdateThrottle.Kick();
    }


    #region Json Settings
    [JsonIgnore]
    public bool IsSelectedProfileLast => SelectedSweepProfile == Profiles.OrderBy(p => p.Distance).LastOrDefault();

    private DrainLine _longitudinalDesign;
    public DrainLine LongitudinalDesign
    {
        get => _longitudinalDesign;
        set => setValue(ref _longitudinalDesign, value);
    }

    [JsonIgnore]
    public double SelectedLineLength => Points.LengthOfPolyline();


    private SweepProfileWithDrainByNumbers _selectedSweepProfile;
    [JsonIgnore, XmlIgnore]
    public SweepProfileWithDrainByNumbers SelectedSweepProfile
    {
  // If nothing is selected, or the selected profile was removed from `Profiles`, the getter falls
  // back to the first profile. It stores that profile through the setter, which raises change
  // notifications from inside the getter.
  get => _selectedSweepProfile != null && Profiles.Contains(_selectedSweepProfile)
            ? _selectedSweepProfile
            : SelectedSweepProfile = (SweepProfileWithDrainByNumbers)Profiles.FirstOrDefault();
        // Also notifies `IsSelectedProfileLast`, because it depends on the selection.
        set => setValue(ref _selectedSweepProfile, value, nameof(SelectedSweepProfile), nameof(IsSelectedProfileLast));
    }

    [JsonIgnore]
    internal Func<RasterStoreFast> GetWorkingRaster
    {
        get => _getWorkingRaster;
        set
        {
            // The update reads this delegate when it runs, so replacing the raster source
            // schedules a fresh recalculation.
            UpdateThrottle.Kick();
            _getWorkingRaster = value;
        }
    }

    [JsonIgnore]
    internal Func<RasterStoreFast> GetSelectedSurfaceRaster
    {
        get => _getSelectedSurfaceRaster;
        set
        {
            UpdateThrottle.Kick();
            _getSelectedSurfaceRaster = value;
        }
    }

    #endregion Json Settings

    #region Volume Stats

    private Func<RasterStoreFast> _getWorkingRaster;
    private Func<RasterStoreFast> _getSelectedSurfaceRaster;
    private string _statsSansPoints = null;
    private IEnumerable<DrainsPointStatsLine> _statsForPoints = null;
    private bool _interpolatePoints;
    private double _interpolationDistance = 50;
    private SweepSurfaceStatsFormat _statsFormat = SweepSurfaceStatsFormat.HumanReadable;

    [JsonIgnore]
    internal string StatsSansPoints
    {
        get => _statsSansPoints;
        // Each stats setter also names `Stats`, so bindings to the combined text refresh.
        set => setValue(ref _statsSansPoints, value, "StatsSansPoints", nameof(Stats));
    }

    [JsonIgnore, XmlIgnore]
    public IEnumerable<DrainsPointStatsLine> StatsForPoints
    {
        get => _statsForPoints;
        set => setValue(ref _statsForPoints, value, "StatsForPoints", nameof(Stats));
    }

    [JsonIgnore]
    public string Stats
        => StatsSansPoints + "\n" + DrainsPointStatsLine.ConvertToString(StatsForPoints, StatsFormat);

    private bool _programmaticallyUpdatedSweepPoints { get; set; }

    [JsonIgnore]
    public bool InterpolatePointsForStats
    {
        get => _interpolatePoints;
        set => setValue(ref _interpolatePoints, value, "InterpolatePointsForStats", nameof(Stats));
    }

    [JsonIgnore]
    public double InterpolationDistanceForStats
    {
        get => _interpolationDistance;
        set => setValue(ref _interpolationDistance, value, "InterpolationDistanceForStats", nameof(Stats));
    }

    public SweepSurfaceStatsFormat StatsFormat
    {
        get => _statsFormat;
        set => setValue(ref _statsFormat, value, nameof(StatsFormat), nameof(Stats));
    }

    [JsonIgnore, XmlIgnore]
    public ReadOnlyCollection<Point3D> ComputedPoints
    {
        get
        {
            // In design-driven modes, each design point is paired by index with the `DrainProfile`
            // entry of the same index, and that entry's Y becomes the point's Z. The profile needs
            // at least as many entries as there are design points.
            if (LongitudinalDesign.CreateMethod != DrainCreateMethod.ExplicitPoints && LongitudinalDesign?.DrainProfile != null)
                return LongitudinalDesign.Points
                    .Select((point, i) => new Point3D(point.X, point.Y, LongitudinalDesign.DrainProfile[i].Y))
                    .ToList()
                    .AsReadOnly();

            return Points.ToList().AsReadOnly();
        }
    }

    private void updateLongitudinalBasedOnDesign(CancellationToken cancellationToken)
    {
        // Needs at least two sweep points. A null `Points` also returns here, through the `??
        // true`.
        if (!Points?.CountIsGreaterOrEqualTo(2) ?? true)
            return;
        try
        {
            if (LongitudinalDesign.CreateMethod != DrainCreateMethod.ExplicitPoints)
            {
                var workingRaster = GetWorkingRaster?.Invoke();
                if (workingRaster == null)
                    return;

                // The design may hold more points than the sweep line, such as intermediate points
                // added between the real ones, but never fewer for this update to run.
                if (LongitudinalDesign.Points.CountIsGreaterOrEqualTo(Points.Count()))
                {
                    var selectedSurfaceRaster = GetSelectedSurfaceRaster?.Invoke();
                    if (selectedSurfaceRaster == null)
                        return;
                    // Throws `OperationCanceledException` to the throttle when a newer kick
                    // cancels this run. It is not caught below.
                    cancellationToken.ThrowIfCancellationRequested();
                    LongitudinalDesign.RecalculateDrainProfileFromSettings(workingRaster, selectedSurfaceRaster,
                        MeasurementSettings.Instance.LengthType, true, Name, cancellationToken);

                    if (LongitudinalDesign.DrainProfile == null)
                        return;

                    var index = 0;
                    var newPoints = Points.ToArray();
                    var programmaticallyUpdatedSweepPoints = false;
                    for (var i = 0; i < newPoints.Length; i++)
                    {
                        XYZPoint pointSweep;
                        var point = newPoints[i];
                        // Advances through the design points to the next one listed in
                        // `RealPoints`. The match is by order, not by coordinates. Example: design
                        // [R0, I, R1] with real points R0 and R1 maps sweep point 0 to profile
                        // index 0 and sweep point 1 to profile index 2.
                        do
                        {
                            pointSweep = LongitudinalDesign.Points.ElementAtOrDefault(index);
                            if (LongitudinalDesign.RealPoints.Any(r => r.Equals(pointSweep)))
                                break;
                            index++;
                        } while (pointSweep != null);

                        // Past the end of the design points, `ElementAtOrDefault` yields null. The
                        // method then returns without writing any Z values.
                        if (pointSweep == null)
                            return;

                        var newDistance = LongitudinalDesign.DrainProfile[index];
                        if (point.Z != newDistance.Y)
                        {
                            programmaticallyUpdatedSweepPoints = true;
                            point.Z = newDistance.Y;
                            // The point is a struct copy, so the changed value has to be stored
                            // back into the array.
                            newPoints[i] = point;
                        }
                        index++;
                    }
                    if (programmaticallyUpdatedSweepPoints)
                    {
                        // Set before assigning `Points`, so the change handler skips copying these
                        // points into the design and kicking the throttle.
                        _programmaticallyUpdatedSweepPoints = true;
                        Points = newPoints;
                    }
                }
            }
        }
        catch (NullReferenceException err)
        {
            // A null design, raster or profile during the walk ends this run and is reported. An
            // index outside `DrainProfile` is dropped silently below.
            Telemetry.TrackException(err);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Just ignore the problem and keep going
        }
    }
    #endregion Volume Stats

    #region Serialization

    [OnSerializing]
    internal void OnSerializingMethod(StreamingContext context)
    {
        // Clears the bank-bottom polygon, so it is written as null.
        if (LongitudinalDesign?.Points != null)
            LongitudinalDesign.BankBottomPolygon = null;
    }

    [OnSerialized]
    internal void OnSerializedMethod(StreamingContext context) { }

    private bool _isDeserializing = false;

    [OnDeserializing]
    internal void OnDeserializingMethod(StreamingContext context)
    {
        _isDeserializing = true;
    }

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
        if (Points != null)
        {
            // Replays the `Points` change so the handler copies the loaded points into the design,
            // removes duplicates and schedules a recalculation.
            onPropertyChanged(nameof(Points));
        }
        // remove single-node profiles from deserialized sweep lines
        Profiles.RemoveAll(Profiles.Where(p => p.Nodes.CountIsLesserThan(2)));

        for (var i = 0; i < Profiles.Count; i++)
        {
            var profile = Profiles.ToList()[i];
            if (!(profile is SweepProfileWithDrainByNumbers))
            {
                // Replaces any profile of the base type with a clone of the derived type at the
                // same position. This keeps the cast in `SelectedSweepProfile` valid.
                Profiles[i] = (SweepProfileWithDrainByNumbers)profile.Clone<SweepProfileWithDrainByNumbers>();
            }
        }

        if (!Profiles.Any())
        {
            // Guarantees at least one profile, so `SelectedSweepProfile` has something to fall
            // back to.
            Profiles.Add(new SweepProfileWithDrainByNumbers(new Point(-2.5, -1.0), new Point(2.5, -1.0)));
        }

        _isDeserializing = false;
    }

    #endregion Serialization
}

public struct DrainsPointStatsLine
{
    public string Name;
    public double Distance;
    public Point LonLatPoint;
    public double? ElevationSource;
    public double? ElevationDesignDesired;
    public double? ElevationDesignActual;
    /// <summary>
    /// Lifted nullable subtraction: null when either elevation is null.
    /// </summary>
    public double? ElevationDifference => ElevationDesignActual - ElevationSource;
    public CutFill CutFill;
    public double CompactionRatio;

    public static readonly string[] TitleRow = new[]
    {
        "Name",
        "Dist.",
        "Elevation",
        "Design",
        "Design As Applied",
        "Diff.",
        "Cut Vol.",
        "Fill Vol.",
        "Imbalance",
        "Longitude",
        "Latitude"
    };

    public string[] ToStringArray(System.Globalization.NumberFormatInfo format = null)
    {
        // Entries follow `TitleRow` one to one, 11 each. Lengths and volumes are converted from
        // metres and cubic metres into the user's chosen units. Longitude and latitude use seven
        // fixed decimals. A null `format` uses the current culture.
        return new[]
        {
            Name ?? "",
            Units.Meters2ChosenLengthUnits(Distance).ToString("N2", format),
            ElevationSource.HasValue ? Units.Meters2ChosenLengthUnits(ElevationSource.Value).ToString("N3", format) : "Off surface",
            ElevationDesignDesired.HasValue ? Units.Meters2ChosenLengthUnits(ElevationDesignDesired.Value).ToString("N3", format) : "Off surface",
            ElevationDesignActual.HasValue ? Units.Meters2ChosenLengthUnits(ElevationDesignActual.Value).ToString("N3", format) : "Off surface",
            ElevationSource.HasValue && ElevationDesignActual.HasValue ? Units.Meters2ChosenLengthUnits(ElevationDifference.Value).ToString("N3", format) : "Off surface",
            Units.CubicMeters2ChosenVolumeUnits(CutFill.Cut).ToString("N2", format),
            Units.CubicMeters2ChosenVolumeUnits(CutFill.Fill).ToString("N2", format),
            Units.CubicMeters2ChosenVolumeUnits(CutFill.TotalWithCompaction(CompactionRatio)).ToString("N2", format),
            LonLatPoint.X.ToString("F7", format),
            LonLatPoint.Y.ToString("F7", format),
        };
    }

    public static string ConvertToString(IEnumerable<DrainsPointStatsLine> data, SweepSurfaceStatsFormat format)
    {
        var convertType = format switch
        {
            SweepSurfaceStatsFormat.Comma => StatsFormat.Csv,
            SweepSurfaceStatsFormat.Tab => StatsFormat.Tab,
            _ => StatsFormat.HumanReadable
        };

        // The number format follows the output type, so for example CSV output can avoid
        // separators that clash with its delimiter.
        var nfi = convertType.GetCompatibleNumberFormat();

        if (data is null || !data.Any())
            return "";

        var s = new StringBuilder();
        s.AppendLine("Points (in " + MeasurementSettings.Instance.LengthType.Description() + ", volumes in " +
                     MeasurementSettings.Instance.SolidVolumeType.Description() + " and include all dirt moved up to next point)");

        // The title row goes first, then one row per data entry.
        var stringData = new[] { TitleRow }.Concat(data.Select(d => d.ToStringArray(nfi)).ToArray()).ToArray();
        s.AppendTable(stringData, convertType);

        // Removes every trailing CR and LF. For example, a table ending in "\r\n" loses both
        // characters, so appending this text to `Stats` adds no blank lines.
        while (s.Length > 0 && (s[s.Length - 1] == '\n' || s[s.Length - 1] == '\r'))
            s.Remove(s.Length - 1, 1);

        return s.ToString();
    }
}
}
