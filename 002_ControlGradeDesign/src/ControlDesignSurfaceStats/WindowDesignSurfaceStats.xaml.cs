/*
 * Code-behind for the statistics window. On first load it copies the cached compaction ratio from
 * DirtBalancingOptions into the layer. On close it writes the layer's ratio back to the cache, but
 * only when statistics exist. The copy button puts the statistics text box contents on the
 * clipboard and beeps.
 */
using System.Windows;

using ControlLayerManagement.Models;

using CommonLib.HelperCode;

using CommonWindows.HelperCode;

namespace ControlDesignSurfaceStats
{
	public partial class WindowDesignSurfaceStats : WindowBase
	{
		DirtBalancingOptions _balancing = new DirtBalancingOptions();

		public WindowDesignSurfaceStats()
		{
			InitializeComponent();
			this.Loaded += this.onLoaded;
		}

		private DesignSurfaceStatistics _data =>
			this.DataContext as DesignSurfaceStatistics;

		#region EventHandlers
		
		private void onLoaded( object sender, RoutedEventArgs e )
		{
			this.Loaded -= this.onLoaded;

			_balancing.PopulateFromCache();
			_data.CompactionRatio = _balancing.CompactionRatio;
		}

		private void onClickClose( object sender, RoutedEventArgs args )
		{
			if( this._data.Statistics != null )
			{
				this._balancing.CompactionRatio = _data.CompactionRatio;
				this._balancing.SaveCachableValues();
			}

			this.Close();
		}

		private void onClickCopyToClipBoard( object sender, RoutedEventArgs e )
		{
			Clipboard.SetDataObject( this.textBoxDesignStats.Text );
			Beeper.Beep( 800, 200 );
		}

		#endregion
	}
}
