using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ControlLayerManagement
{
  /// <summary>
  /// The Adorner class integrates the Thumbnail of a Layer with the Display.
  /// It draws the bitmap at an offset from the AdornedElement.
  /// </summary>
  public class ThumbviewAdorner : Adorner
  {


    BitmapSource _bitmap;
    Rect _imageRect;
    double _leftOffset = 20;
    double _topOffset;
    AdornerLayer _adornerLayer;
    Size _size;
    /// <summary>
    /// Creates the adorner, adds it to the given adorner layer and sizes it
    /// to two thirds of the bitmap's pixel size.
    /// </summary>
    /// <param name="adornedElement">the parent object that is being adorned</param>
    /// <param name="adornerLayer">the layer the adorner is added to</param>
    /// <param name="bitmap">the image to draw</param>
    public ThumbviewAdorner(UIElement adornedElement, AdornerLayer adornerLayer, BitmapSource bitmap) :
      base(adornedElement)
    {
      _adornerLayer = adornerLayer;
      // A null layer leaves the adorner unattached, and UpdatePosition then only stores the
      // offsets.
      if (_adornerLayer != null)
        _adornerLayer.Add(this);
      _bitmap = bitmap;
      this.Width = (double)(_bitmap == null ? 1 : _bitmap.PixelWidth);
      this.Height = (double)(_bitmap == null ? 1 : _bitmap.PixelHeight);
      // Two thirds of the pixel size, e.g. a 300 x 150 bitmap is drawn at 200 x 100; with no
      // bitmap both sides fall back to 1.
      double nWidth = this.Width * 2 / 3;
      // Guards against a zero-pixel side so the adorner never measures to an empty size.
      if (nWidth == 0) nWidth = 1;
      double nHeight = this.Height * 2 / 3;
      if (nHeight == 0) nHeight = 1;

      _size = new Size(nWidth, nHeight);
      _imageRect = new Rect(0, 0, nWidth, nHeight);
      this.Opacity = 0.8;
    }

    protected override Size MeasureOverride(Size constraint)
    {
      return _size;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      drawingContext.DrawImage(_bitmap, _imageRect);
    }

    public void UpdatePosition(double left, double top)
    {
      // Fixed gaps of 20 to the right and 10 below the given point keep the preview beside the
      // pointer rather than under it.
      _leftOffset = left + 20;
      _topOffset = top + 10;
      if (_adornerLayer != null)
        _adornerLayer.Update(AdornedElement);
    }

    public override System.Windows.Media.GeneralTransform GetDesiredTransform(GeneralTransform transform)
    {
      GeneralTransformGroup result = new GeneralTransformGroup();
      result.Children.Add(base.GetDesiredTransform(transform));
      // The translation is applied after the adorned element's own transform, so the offsets are
      // in that element's coordinates.
      result.Children.Add(new TranslateTransform(_leftOffset, _topOffset));
      return result;
    }
  }
}
