using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlResampleLayers
{
    /// <summary>
    /// Settings of the resample tool: the cell size every surface of the project is resampled to.
    /// </summary>
    public class ResampleLayerData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "ResampleLayerOverlay";

        /// <summary>
        /// The cell sizes offered, in metres; all are accepted grid cell sizes.
        /// </summary>
        private static readonly double[] _pixelSizes = { 0.1, 0.2, 0.25, 0.5, 1, 2, 2.5, 5, 10, 20, 25, 50, 100 };

        private ProjectVariables _projVars;
        private Tuple<double, string> _selectedPixelSize;
        private bool _canApply = true;
        private string _mapperId;

        public ResampleLayerData()
        {
            SurfacingPixelSizeOptions = _pixelSizes.Select(size => Tuple.Create(size, size.FormatAsChosenLengthUnits())).ToList();
            _selectedPixelSize = SurfacingPixelSizeOptions.First(option => option.Item1 == 1);
        }

        [XmlIgnore]
        public ProjectVariables ProjVars
        {
            get => _projVars;
            set => setValue(ref _projVars, value);
        }

        /// <summary>
        /// Each option is the cell size in metres and its text in the chosen length unit.
        /// </summary>
        [XmlIgnore]
        public List<Tuple<double, string>> SurfacingPixelSizeOptions { get; }

        [XmlIgnore]
        public Tuple<double, string> SelectedPixelSize
        {
            get => _selectedPixelSize;
            set => setValue(ref _selectedPixelSize, value, nameof(SelectedPixelSize), nameof(ResampleBy));
        }

        /// <summary>
        /// The new cell size in metres, the one selected.
        /// </summary>
        public double ResampleBy => _selectedPixelSize?.Item1 ?? 1;

        [XmlIgnore]
        public bool CanApply
        {
            get => _canApply;
            set => setValue(ref _canApply, value);
        }

        [XmlIgnore]
        public override string MapperId
        {
            get => _mapperId ??= MAPPER_ID_PREFIX + Id;
            set => _mapperId = value;
        }

        protected override BitmapSource CreateThumbview(int width, int height) => null;
    }
}
