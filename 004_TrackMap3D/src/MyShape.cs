/*
 * Base for the drawable shapes. Subclasses fill a world-space bounding box held in four fields.
 * Fill and selection colors are stored as GDI colors and exposed as WPF colors. The renderer first
 * calls Clip to test that box against the view for overlap, then calls Draw. Pens and brushes come
 * from GDIObjectCache through the helpers.
 */
using CommonLib.HelperCode;
using System.Drawing;
using System.Windows;

namespace TrackMap3D;

public abstract class MyShape : IShape
{
  protected double _xMin;
  protected double _xMax;
  protected double _yMin;
  protected double _yMax;
  protected Color _gdiFillColor;
  /// <summary>
  /// The default selection color is black at alpha 192.
  /// </summary>
  protected Color _gdiSelectedFillColor = System.Drawing.Color.FromArgb(192, 0, 0, 0);

  public abstract void Draw(Graphics gr, double x0, double y0, double xScale, double yScale);
  public Rect Extent
  {
    // Example: _xMin 2, _xMax 5, _yMin 1 and _yMax 4 give Rect(2, 1, 3, 3).
    get => new Rect(_xMin, _yMin, _xMax - _xMin, _yMax - _yMin);
    protected set
    {
      _xMin = value.X;
      _yMin = value.Y;
      _xMax = _xMin + value.Width;
      _yMax = _yMin + value.Height;
    }
  }
  /// <summary>
  /// Each get or set converts channel by channel between WPF and GDI color types.
  /// </summary>
  public System.Windows.Media.Color Color { get => System.Windows.Media.Color.FromArgb(_gdiFillColor.A, _gdiFillColor.R, _gdiFillColor.G, _gdiFillColor.B); set => _gdiFillColor = System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B); }
  public System.Windows.Media.Color SelectedColor { get => System.Windows.Media.Color.FromArgb(_gdiSelectedFillColor.A, _gdiSelectedFillColor.R, _gdiSelectedFillColor.G, _gdiSelectedFillColor.B); set => _gdiSelectedFillColor = System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B); }
  public bool IsSelected { get; set; }
  protected Color GdiFillColor { get => _gdiFillColor; set => _gdiFillColor = value; }
  protected Color GdiSelectedColor { get => _gdiSelectedFillColor; set => _gdiSelectedFillColor = value; }
  /// <summary>
  /// Selected shapes draw with the selection color instead of the fill color.
  /// </summary>
  protected Color GdiActiveFillColor => IsSelected ? _gdiSelectedFillColor : _gdiFillColor;

  protected System.Drawing.Brush GetBrush(Color color) => GDIObjectCache.GetBrush(color.ToArgb());
  protected System.Drawing.Pen GetPen(Color color, float width) => GDIObjectCache.GetPen(color.ToArgb(), width);
  public object Tag { get; set; }

  // this method determines whether the shape is inside the given boundaries that can be used for clipping
  public bool Clip(double xMin, double yMin, double xMax, double yMax) => _xMax >= xMin && xMax >= _xMin && _yMax >= yMin && yMax >= _yMin;

  /// <summary>
  /// This returns the same cached pen as GetPen, but publicly; MyLine and MyPolyline use it.
  /// </summary>
  public Pen GetGdiPen(Color color, float width) => GDIObjectCache.GetPen(color.ToArgb(), width);
}
