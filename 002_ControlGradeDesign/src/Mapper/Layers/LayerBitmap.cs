/*
 * Draws one image over a real-world rectangle on a WPF canvas, mapping it into pixels with a
 * CoordConverter built from the control's size, the current view rectangle and a heading. Update
 * and size changes rebuild the converter, SetImageData stores the image and its extent, and
 * OnRender rebuilds once more before drawing. Nothing appears until both an image and a view
 * rectangle exist.
 */
using Mapper.HelperCode;
using System.Windows;
using System.Windows.Media;

namespace Mapper.Layers
{
    public class LayerBitmap : System.Windows.Controls.Canvas, IMapperLayer
    {
        #region localvariables

        /// <summary>
        /// Stays null until a view rectangle has been given and the control has a size.
        /// </summary>
        CoordConverter? _coordConverter;

        Rect _viewCoordinatesReal = Rect.Empty;

        #endregion localvariables
        public string LayerName { get; set; } = string.Empty;
        public Rect Envelope { get; set; } = Rect.Empty;

        public LayerBitmap(string name)
        {
            LayerName = name;

            SizeChanged += sizeChanged;

        }
        private void sizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_viewCoordinatesReal != Rect.Empty)
                _coordConverter = new CoordConverter(new Rect(0, 0, RenderSize.Width, RenderSize.Height), _viewCoordinatesReal, UpHeading);
        }


        protected override void OnRender(DrawingContext dc)
        {

            if (_viewCoordinatesReal != Rect.Empty)
                _coordConverter = new CoordConverter(new Rect(0, 0, RenderSize.Width, RenderSize.Height), _viewCoordinatesReal, UpHeading);


            if (Bitmap != null && _coordConverter != null)
            {
                // Nearest-neighbor scaling keeps enlarged source pixels as sharp blocks instead of
                // blurring them.
                VisualBitmapScalingMode = BitmapScalingMode.NearestNeighbor;

                Rect rect = _coordConverter.RealToPixel_Rect(Envelope);

                dc.DrawImage(Bitmap, rect);
            }

            base.OnRender(dc);
        }


        public double UpHeading { get; set; }

        public ImageSource? Bitmap { get; set; }


        public double PixelSize
        {
            get
            {
                // Real units per image pixel across the width, e.g. a 1000-wide envelope over a
                // 500-pixel image gives 2; needs Bitmap set.
                return Envelope.Width / Bitmap.Width;
            }        
        }

        public void SetImageData(Rect coordsReal, ImageSource bitmap)
        {
            Envelope = coordsReal;
            Bitmap = bitmap;

            InvalidateVisual();
        }


        public void Update(Rect viewCoordinatesReal, double upHeading )
        {
            // Unchanged view and heading skip the rebuild and redraw.
            if (viewCoordinatesReal != _viewCoordinatesReal || UpHeading != upHeading)
            {
                UpHeading = upHeading;

                _viewCoordinatesReal = viewCoordinatesReal;

                // The new view is already stored, so sizeChanged or OnRender builds the converter
                // once a size exists.
                if (RenderSize.Width == 0 || RenderSize.Height == 0)
                    return;

                _coordConverter = new CoordConverter(new Rect(0, 0, RenderSize.Width, RenderSize.Height), _viewCoordinatesReal, UpHeading);


                InvalidateVisual();


            }

        }


    }
}
