/*
 * Describes one bindable image layer, raising change notices through setValue. A layer with no
 * GeoImage stands for the main surface. Name falls back to the file name of Path.
 */
using System.IO;
using CommonLib.HelperCode;
using GeoImageLib.GeoImages;
using System.Windows.Media;

namespace TrackMap3D;

public class OverlayImage : NotifyPropertyChanged
{
  private GeoImage _image;
  private string _path;
  private bool _isMerged = false;
  /// <summary>
  /// AddImagesToSurface passes this value as the brush Opacity, so 0.6 means 60 percent opaque and
  /// higher values are more opaque.
  /// </summary>
  private double _transparency = 0.6;
  private bool _isHidden = false;
  private AnnotationTypes _annotationType = AnnotationTypes.None;
  private bool _forceRedraw = false;

  public string Name => Image?.Name ?? System.IO.Path.GetFileName(Path);

  public string Path
  {
    get => _path;
    set => setValue(ref _path, value);
  }

  public AnnotationTypes AnnotationType
  {
    get => _annotationType; set => setValue(ref _annotationType, value);
  }

  public bool IsAnnotation => AnnotationType != AnnotationTypes.None;

  public bool ForceRedraw { get => _forceRedraw; set => setValue(ref _forceRedraw, value); }

  public bool IsMerged
  {
    get => _isMerged;
    set => setValue(ref _isMerged, value);
  }

  public double Transparency
  {
    get => _transparency;
    set => setValue(ref _transparency, value);
  }

  public GeoImage Image
  {
    get => _image;
    set
    {
      // BitmapImage, IsMainSurface and Name all derive from Image, so their notices are raised
      // only when setValue reports a change.
      if (setValue(ref _image, value))
        onPropertyChanged(nameof(BitmapImage), new[] { nameof(IsMainSurface), nameof(Name) });
    }
  }

  public bool IsMainSurface => Image == null;

  public bool IsHiddenWhenListing
  {
    get => _isHidden;
    set => setValue(ref _isHidden, value);
  }

  public ImageSource BitmapImage => Image?.Bitmap;
}
