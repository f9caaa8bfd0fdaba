/*
 * Runs a window that edits one PointLabel. It fills the symbol list from the PointTypes values and
 * keeps LatLonText in step with the point's Location. Setting PointLabel moves the PropertyChanged
 * subscription from the old label to the new one and recomputes the text. A later Location change
 * recomputes it again. Closing sets PointLabel to null, which detaches the handler from the last
 * label.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using MapLib;
using Shapes;

namespace ControlOverlays
{
    /// <summary>
    /// Edits one point of a point-label guide: its label, value, position and how it is drawn.
    /// The UTM zone is needed to show the position as latitude and longitude.
    /// </summary>
    public partial class WindowPointLabelControls : WindowBase
    {
        /// <summary>
        /// The change callback keeps the subscription and the latitude/longitude text in step with
        /// whichever label is set.
        /// </summary>
        public static readonly DependencyProperty PointLabelProperty = DependencyProperty.Register(nameof(PointLabel), typeof(PointLabel),
            typeof(WindowPointLabelControls), new PropertyMetadata(null, onPointLabelChanged));

        public static readonly DependencyProperty LatLonTextProperty = DependencyProperty.Register(nameof(LatLonText), typeof(string),
            typeof(WindowPointLabelControls), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Zone and hemisphere are fixed at construction. The conversion joins them as text, so
        /// zone 55 with "S" names "55S".
        /// </summary>
        private readonly int _utmZone;
        private readonly string _utmNs;

        public WindowPointLabelControls(int utmZone, string utmNs)
        {
            _utmZone = utmZone;
            _utmNs = utmNs;
            InitializeComponent();
            comboBoxSymbol.ItemsSource = Enum.GetValues(typeof(PointTypes));
            Closed += (sender, args) => PointLabel = null;
        }

        /// <summary>
        /// The point being edited.
        /// </summary>
        public PointLabel PointLabel
        {
            get => (PointLabel)GetValue(PointLabelProperty);
            set => SetValue(PointLabelProperty, value);
        }

        public string LatLonText
        {
            get => (string)GetValue(LatLonTextProperty);
            // The setter is private, so the text is only ever computed from the point and the
            // zone.
            private set => SetValue(LatLonTextProperty, value);
        }

        private static void onPointLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (WindowPointLabelControls)d;
            if (e.OldValue is PointLabel oldLabel)
            {
                oldLabel.PropertyChanged -= window.pointLabel_PropertyChanged;
            }
            if (e.NewValue is PointLabel newLabel)
            {
                newLabel.PropertyChanged += window.pointLabel_PropertyChanged;
            }
            // Runs on every change, including a change to null, which empties the text.
            window.updateLatLon();
        }

        private void pointLabel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes, such as the label's text or symbol, leave the coordinates
            // alone.
            if (e.PropertyName == nameof(MapLib.PointLabel.Location))
            {
                updateLatLon();
            }
        }

        private void updateLatLon()
        {
            var label = PointLabel;
            // A missing label, or a zone that CoordsConvert does not accept as UTM, gives empty
            // text instead of a conversion.
            if (label == null || !CoordsConvert.IsUtmZone(_utmZone))
            {
                LatLonText = string.Empty;
                return;
            }
            var lonLat = CoordsConvert.ConvertUtmToLl(label.Location, _utmZone + _utmNs);
            // Latitude (Y) comes first, then longitude (X), each with seven decimals in the user's
            // culture; for example "-12.5000000, 130.2500000" where the decimal mark is a point.
            LatLonText = string.Format(CultureInfo.CurrentCulture, "{0:F7}, {1:F7}", lonLat.Y, lonLat.X);
        }

        private void onClickClose(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
