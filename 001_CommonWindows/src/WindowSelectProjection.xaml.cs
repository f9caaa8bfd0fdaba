/*
 * Lets the user choose a map projection through a data object, which is filled from a cache when
 * the caller passes none. The window counts as cancelled once loaded. Only an OK press whose
 * Validate call succeeds saves the values back to the cache, clears IsCancelled and closes the
 * window. The caller then checks IsCancelled and, when it is false, reads the result through
 * GetSelectedProjectionInfo.
 */
using System;
using System.Windows;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using DotSpatial.Projections;
using ImportExportLib.ReprojectionHelpers;
using Telemetry = CommonLib.Telemetry;

namespace CommonWindows
{
    /// <summary>
    ///     Interaction logic for WindowSelectProjection.xaml
    /// </summary>
    public partial class WindowSelectProjection : NotifyableWindow
    {
        private SelectProjectionData_WithInbuiltLalLonConversion _data;

        public WindowSelectProjection(SelectProjectionData_WithInbuiltLalLonConversion backing = null)
        {
            if (backing == null)
            {
                backing = new SelectProjectionData_WithInbuiltLalLonConversion();
                CacheUtil.PopulateFromCache(backing);
            }

            Data = backing;
            InitializeComponent();
            Loaded += windowSelectProjection_Loaded;
        }

        public SelectProjectionData_WithInbuiltLalLonConversion Data
        {
            get => _data;
            set => setValue(ref _data, value);
        }

        public bool IsCancelled { get; set; }

        private void windowSelectProjection_Loaded(object sender, RoutedEventArgs e)
        {
            // Marks the result cancelled once the window is shown, so closing by the Cancel button
            // or the title bar leaves it true.
            IsCancelled = true;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _data.Validate();
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // An out-of-range value is reported with the offending parameter name in the
                // title, and the window stays open for correction.
                System.Windows.MessageBox.Show(this,
                                               ex.Message,
                                               "Invalid " + ex.ParamName,
                                               MessageBoxButton.OK,
                                               MessageBoxImage.Exclamation);
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is sent to telemetry and reported with a general message; the
                // window also stays open.
                Telemetry.TrackException(ex, false);
                System.Windows.MessageBox.Show("Sorry, I could not handle your projection specification.");
                return;
            }

            CacheUtil.SaveCachableValues(_data);
            IsCancelled = false;
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public ProjectionInfo GetSelectedProjectionInfo()
        {
            return Data.GetSelectedProjectionInfo();
        }
    }
}
