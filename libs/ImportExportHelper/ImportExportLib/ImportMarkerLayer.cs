/*
 * Presents an imported marker as a layer under the translated Markers heading.
 */
using System.Windows;
using CommonLib.HelperCode;
using static NGettext.Wpf.Translation;

namespace ImportExportLib
{
    /// <summary>
    /// An imported named location.
    /// </summary>
    public class ImportMarkerLayer : ImportLayer
    {
        public XYZPoint Position { get; }

        /// <summary>
        /// A point covers no area, so width and height are zero.
        /// </summary>
        public override Rect Extent => new Rect(Position.X, Position.Y, 0, 0);

        public override string LayerTypeDescription => _("Markers");
    }
}
