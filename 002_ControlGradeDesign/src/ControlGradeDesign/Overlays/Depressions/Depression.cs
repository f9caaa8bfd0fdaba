/*
 * Holds the results of analysing one depression in a surface, which is found by searching from a
 * UTM point. Only SearchFromUtm is visible to XmlSerializer. Every other property is marked
 * XmlIgnore, so a saved and reloaded Depression keeps its start point, but its depths, volumes,
 * areas, masks and charts stay unset until they are computed again. Every setter goes through
 * setValue. The four volume and area setters also name the matching percentage property, because
 * those percentages are computed and have no setter of their own.
 */
using CtrlGradeDesign.UserControls;
using CommonLib.HelperCode;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Serialization;
using Color = System.Windows.Media.Color;

namespace ControlGradeDesign.Overlays.Depressions
{
    public class Depression : NotifyPropertyChanged
    {
        private Point _searchFromUtm;
        private bool _isPopulated;
        private bool _isShallowerThanFreeboard;
        private double _maxDepthM;
        private double _displayDepthM;
        private double _maxVolumeM3;
        private double _maxAreaM2;
        private double _freeboardVolumeM3;
        private double _freeboardAreaM2;
        private List<Point> _volumeM3AtDepthsM;
        private List<Point> _areaAtDepths;
        private OxyPlot.PlotModel _depressionFillModel;
        private OxyPlot.PlotModel _depressionAreaModel;
        private System.Collections.BitArray _mask;
        private System.Collections.BitArray _freeboardMask;
        private string _analysisInfo;
        public Point SearchFromUtm
        {
            get => _searchFromUtm;
            set => setValue(ref _searchFromUtm, value);
        }

        [XmlIgnore]
        public bool IsPopulated
        {
            get => _isPopulated;
            set => setValue(ref _isPopulated, value);
        }
        [XmlIgnore]
        public bool IsShallowerThanFreeboard
        {
            get => _isShallowerThanFreeboard;
            set => setValue(ref _isShallowerThanFreeboard, value);
        }
        [XmlIgnore]
        public double MaxDepthM
        {
            get => _maxDepthM;
            set => setValue(ref _maxDepthM, value);
        }
        [XmlIgnore]
        public double DisplayDepthM
        {
            get => _displayDepthM;
            set => setValue(ref _displayDepthM, value);
        }

        [XmlIgnore]
        public double MaxVolumeM3
        {
            get => _maxVolumeM3;
            // Passing FreeboardVolumePercentage along with this property's name lets bound views
            // refresh the computed percentage when the total changes; the freeboard setter below
            // does the same.
            set => setValue(ref _maxVolumeM3,value,  nameof(MaxVolumeM3), nameof(FreeboardVolumePercentage));
        }

        [XmlIgnore]
        public double MaxAreaM2
        {
            get => _maxAreaM2;
            set => setValue(ref _maxAreaM2,value, nameof(MaxAreaM2), nameof(FreeboardAreaPercentage));
        }

        [XmlIgnore]
        public double FreeboardVolumeM3
        {
            get => _freeboardVolumeM3;
            set => setValue(ref _freeboardVolumeM3,value, nameof(FreeboardVolumeM3), nameof(FreeboardVolumePercentage));
        }

        /// <summary>
        /// Freeboard volume as a percentage of the maximum volume, rounded to one decimal: 12.5 m3
        /// of 50 m3 gives 12.5 * 100 / 50 = 25.0. Because this is double division, a MaxVolumeM3 of
        /// zero gives NaN when the freeboard volume is also zero, and an infinity otherwise, never
        /// an exception.
        /// </summary>
        [XmlIgnore]
        public double FreeboardVolumePercentage => Math.Round(FreeboardVolumeM3 * 100 / MaxVolumeM3, 1);

        [XmlIgnore]
        public double FreeboardAreaM2
        {
            get => _freeboardAreaM2;
            set => setValue(ref _freeboardAreaM2,value, nameof(FreeboardAreaM2), nameof(FreeboardAreaPercentage));
        }

        /// <summary>
        /// Same rule for area: 30 m2 of 120 m2 gives 30 * 100 / 120 = 25.0, and a zero MaxAreaM2
        /// gives NaN or an infinity.
        /// </summary>
        [XmlIgnore]
        public double FreeboardAreaPercentage => Math.Round(FreeboardAreaM2 * 100 / MaxAreaM2, 1);

        [XmlIgnore]
        public List<Point> VolumeM3AtDepthsM
        {
            get => _volumeM3AtDepthsM;
            set => setValue(ref _volumeM3AtDepthsM, value);
        }
        [XmlIgnore]
        public List<Point> AreaM2AtDepthsM
        {
            get => _areaAtDepths;
            set => setValue(ref _areaAtDepths, value);
        }
        [XmlIgnore]
        public PlotModel DepressionFillModel
        {
            get => _depressionFillModel;
            set => setValue(ref _depressionFillModel, value);
        }

        [XmlIgnore]
        public PlotModel DepressionAreaModel
        {
            get => _depressionAreaModel;
            set => setValue(ref _depressionAreaModel, value);
        }
        /// <summary>
        /// Neither mask is checked for length here; whatever assigns it decides its size and what
        /// each bit stands for.
        /// </summary>
        [XmlIgnore]
        public System.Collections.BitArray Mask
        {
            get => _mask;
            set => setValue(ref _mask, value);
        }
        [XmlIgnore]
        public System.Collections.BitArray FreeboardMask
        {
            get => _freeboardMask;
            set => setValue(ref _freeboardMask, value);
        }


        [XmlIgnore]
        public string AnalysisInfo
        {
            get => _analysisInfo;
            set => setValue(ref _analysisInfo, value);
        }
    }
}
