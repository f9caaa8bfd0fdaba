/*
 * Code-behind for the blending dialog, tying its buttons and lifetime events to the editor of the
 * bound RegionBlendingData. Apply keeps the preview layers, while Close and Cancel delete them. On
 * closing, any running blend is cancelled, and if a preview remains the user is asked whether to
 * keep it.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlOverlays;
using ControlLayerManagement;
using ControlGradeDesign.HelperCode;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ControlRegionBlending
{
	public partial class WindowRegionBlendingControls : WindowBase
	{
		public WindowRegionBlendingControls()
		{
			InitializeComponent();
			Loaded += onLoaded;
			Closing += onClosing;
			Closed += onClosed;
		}

		private RegionBlendingData _data => DataContext as RegionBlendingData;

		/// <summary>
		/// Both properties read DataContext, so they only work once CreateControlWindow has set it.
		/// </summary>
		private RegionBlendingEditor _editor => _data.Editor as RegionBlendingEditor;
		private void onClickApply(object sender, RoutedEventArgs args)
		{
			_editor.PersistChanges();
			Close();
		}

		private void onClickClose(object sender, RoutedEventArgs args)
		{
			_editor.DeletePreviewLayers();
			Close();
		}

		private void onClickCancel(object sender, RoutedEventArgs args)
		{
			_editor.DeletePreviewLayers();
			Close();
		}

		private void onLoaded(object sender, RoutedEventArgs e)
		{
			_editor.OnLoaded();
		}

		private void onClosing(object sender, CancelEventArgs args)
		{
			// Cancels any running blend and resets the busy state before the preview layers are
			// handled.
			_editor.Layer.BusyStatus.Cancel();
			_editor.Layer.BusyStatus.FinishAndResetCancelled();

			// Apply, Close and Cancel have already emptied the tracked list, so this prompt shows
			// only when the window is closed some other way.
			if (_editor.HasChanges)
			{
				if (MessageBox.Show(Owner, "You made changes, would you like to keep them?", "Save changes",
					MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					_editor.PersistChanges();
				}
				else
				{
					_editor.DeletePreviewLayers();
				}
			}
		}

		private void onClosed(object sender, EventArgs args)
		{
			_editor.Clear();
		}

		private void buttonCancelRun_Click(object sender, RoutedEventArgs e)
		{
			_editor.Layer.BusyStatus.Cancel();
		}
	}
}
