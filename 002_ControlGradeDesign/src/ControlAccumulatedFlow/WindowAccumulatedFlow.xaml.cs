/*
 * Drives an AccumulatedFlowEditor through the window's lifetime: loading starts the calculation,
 * closing cancels pending work, and the closed event removes the temporary layer. onClose saves
 * the cached settings and optionally outputs the surface layer on the UI thread. It then outputs
 * the flow paths on a worker thread and only afterwards calls Close, so the outputs finish before
 * cancellation and cleanup run.
 */
using System;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;

using CommonLib;
using CommonLib.HelperCode;

using CommonWindows.HelperCode;

namespace ControlAccumulatedFlow
{
    /// <summary>
    /// Interaction logic for WindowAccumulatedFlow.xaml
    /// </summary>
    public partial class WindowAccumulatedFlow
    {
        public WindowAccumulatedFlow()
        {
            InitializeComponent();

            Loaded += onLoaded;
            Closing += onClosing;
            Closed += onClosed;
        }

        private AccumulatedFlowData _data => DataContext as AccumulatedFlowData;
        /// <summary>
        /// Both properties depend on DataContext holding an AccumulatedFlowData whose Editor is an
        /// AccumulatedFlowEditor.
        /// </summary>
        private AccumulatedFlowEditor _editor => _data.Editor as AccumulatedFlowEditor;

        private void onClosing(object sender, CancelEventArgs args)
        {
            _editor.OnClosing();
        }

        async private void onClose(object sender, RoutedEventArgs args)
        {
            using (_data.BusyStatus.Start("Closing", false, null, 0, true))
            {
                // Saved before any output, so the current settings are kept even if an output step
                // throws.
                CacheUtil.SaveCachableValues(_data);

                if (_data.OutputSurfaceLayer)
                {
                    _data.BusyStatus.BusyIndicatorText = "Outputting surface layer";
                    _editor.OutputSurfaceLayer();
                }

                if (_data.OutputFlowPaths)
                {
                    try
                    {
                        _data.BusyStatus.BusyIndicatorText = "Outputting flow paths";
                        // Captured on the UI thread because _editor reads DataContext, which a
                        // worker thread may not access.
                        var editor = _editor;
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            editor.OutputFlowPaths();
                        });
                    }
                    catch (Exception exc)
                    {
                        Telemetry.TrackException(exc, false);
                        MessageBox.Show(exc.Message, "Issue creating flow paths", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }

            // Closing raises Closing and then Closed, which cancel pending work and delete the
            // temporary layer. The output surface layer is not tracked, so it stays.
            Close();
        }

        private void onLoaded(object sender, EventArgs args)
        {
            _editor.Update();
        }

        private void onClosed(object sender, EventArgs args)
        {
            _editor.Clear();
        }
    }
}
