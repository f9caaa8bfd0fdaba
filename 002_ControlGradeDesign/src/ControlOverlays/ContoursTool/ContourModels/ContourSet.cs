using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using ControlOverlays.HelperCode;
using MapLib;
using Newtonsoft.Json;
using Shapes;
using SurfaceLib.HelperCode;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// Contours traced from one start line: each starts where the line reaches its rise (or its
    /// distance along the line) and runs to either side at the grade, on the ground smoothed over
    /// the kernel width.
    /// </summary>
    public class ContourSet : NotifyPropertyChanged
    {
        private ObservableCollection<Point> _startLine = new ObservableCollection<Point>();
        private ObservableCollection<Contour> _contours = new ObservableCollection<Contour>();
        private Contour _selectedContour;
        private string _name = "Contours";
        private bool _isUphill = true;
        private double _kernelWidth = 10;
        private double _slopePercent = 0.2;
        private bool _horizontalStartingSteps;
        private double _sampleDistance = 5;
        private Handedness _initialContourDirection = Handedness.Both;
        private bool _reverseRightGrade;
        private RasterStore _smoothedFrom;
        private double _smoothedWith;
        private RasterStoreFast _smoothed;

        public string Name
        {
            get => _name;
            set => setValue(ref _name, value);
        }

        /// <summary>
        /// The line the contours start on, from its first point.
        /// </summary>
        public ObservableCollection<Point> StartLine
        {
            get => _startLine;
            set => setValue(ref _startLine, value ?? new ObservableCollection<Point>());
        }

        public ObservableCollection<Contour> Contours
        {
            get => _contours;
            set => setValue(ref _contours, value ?? new ObservableCollection<Contour>());
        }

        [XmlIgnore]
        public Contour SelectedContour
        {
            get => _selectedContour;
            set => setValue(ref _selectedContour, value);
        }

        /// <summary>
        /// Whether the start line runs uphill from its first point, so that the contours start
        /// higher the further along it they are.
        /// </summary>
        public bool IsUphill
        {
            get => _isUphill;
            set => setValue(ref _isUphill, value);
        }

        /// <summary>
        /// The width (metres) the ground is smoothed over before the contours are traced.
        /// </summary>
        public double KernelWidth
        {
            get => _kernelWidth;
            set => setValue(ref _kernelWidth, value);
        }

        /// <summary>
        /// The grade the contours fall at from their start, in percent.
        /// </summary>
        public double SlopePercent
        {
            get => _slopePercent;
            set => setValue(ref _slopePercent, value);
        }

        /// <summary>
        /// The contours' start distances are distances along the start line (else rises along
        /// it).
        /// </summary>
        public bool HorizontalStartingSteps
        {
            get => _horizontalStartingSteps;
            set => setValue(ref _horizontalStartingSteps, value);
        }

        /// <summary>
        /// The length (metres) of each step of the tracing.
        /// </summary>
        public double SampleDistance
        {
            get => _sampleDistance;
            set => setValue(ref _sampleDistance, value);
        }

        /// <summary>
        /// The sides the contours are traced to.
        /// </summary>
        public Handedness InitialContourDirection
        {
            get => _initialContourDirection;
            set => setValue(ref _initialContourDirection, value);
        }

        /// <summary>
        /// The right sides rise at the grade instead of falling, so both sides drain the same way.
        /// </summary>
        public bool ReverseRightGrade
        {
            get => _reverseRightGrade;
            set => setValue(ref _reverseRightGrade, value);
        }

        /// <summary>
        /// A new contour a step above (or along) the last.
        /// </summary>
        public Contour AddContour(double step)
        {
            var contour = new Contour(Contours.Count == 0 ? 0 : Contours.Max(c => c.StartDistance) + step);
            Contours.Add(contour);
            SelectedContour = contour;
            return contour;
        }

        /// <summary>
        /// The surface smoothed over the kernel width (by planes of best fit, so a plane stays as
        /// it is); the last one is kept for the same surface and width.
        /// </summary>
        public RasterStoreFast GetSmoothedRasterForContouring(RasterStore raster)
        {
            if (raster == null)
                return null;
            if (ReferenceEquals(raster, _smoothedFrom) && _smoothedWith == KernelWidth && _smoothed != null)
                return _smoothed;
            var fast = raster as RasterStoreFast ?? raster.ToFastRaster();
            var smoothed = fast;
            if (KernelWidth / 2 > fast.CellWidth)
                smoothed = fast.Clone(PlanarSmoothing.SmoothField(fast.GetGrid(), fast.NullValue, fast.CellWidth, 0, KernelWidth / 2, KernelWidth / 2));
            _smoothedFrom = raster;
            _smoothedWith = KernelWidth;
            _smoothed = smoothed;
            return smoothed;
        }

        /// <summary>
        /// Traces the contours again on the surface, stopping at the stop lines, and puts the
        /// paths on their sweep lines.
        /// </summary>
        public void UpdateContourPaths(RasterStore raster, IEnumerable<ObservableCollection<Point>> stopLines)
        {
            if (raster == null || StartLine.Count == 0)
                return;
            ContourCalculations.CalculateContourPaths(raster, this, stopLines);
            foreach (var contour in Contours)
            {
                contour.Direction = InitialContourDirection;
                contour.UpdateSweepLine(IsUphill);
            }
        }

        /// <summary>
        /// The contours as lines for the map: those of the selected set in blue (the selected
        /// contour thicker), the others grey.
        /// </summary>
        public List<IShape> GetContourShapes(bool isSelected)
        {
            var shapes = new List<IShape>();
            int id = 1;
            foreach (var contour in Contours)
            {
                var path = contour.GetPath(IsUphill);
                if (path.Count < 2)
                    continue;
                var color = isSelected ? Colors.DodgerBlue : Colors.Gray;
                double width = isSelected && contour == SelectedContour ? 3.5 : 2;
                shapes.Add(new ShapePolyLine(path.Select(p => p.ToPoint()).ToArray(), color, width, DashStyles.Solid, PenLineCap.Flat, "Contour", id++));
            }
            return shapes;
        }
    }
}
