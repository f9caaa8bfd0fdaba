/*
 * Layers overlay images onto a 3D surface. Each image with a GeoImage adds one frozen ImageBrush
 * material to the surface's MaterialGroup. The brush's viewport is placed in texture space from
 * the image's geographic extent relative to the surface center.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TrackMap3D
{
  public static class OverlayImageExtensions
  {
    public static void AddImagesToSurface(this GeometryModel3D surface, Point surfaceCenterInUtm, System.Collections.Generic.IEnumerable<OverlayImage> images)
    {
      if (surface == null)
        throw new ArgumentNullException(nameof(surface));

      // A null or empty collection returns without touching the surface.
      if (images == null || !images.Any())
        return;

      if (surface.IsFrozen)
        throw new InvalidOperationException("Can't add images to a frozen surface.");

      // The surface must already carry a MaterialGroup; any other material raises
      // InvalidOperationException.
      MaterialGroup surfaceMaterial = surface.Material as MaterialGroup;

      if (surfaceMaterial == null)
        throw new InvalidOperationException();

      foreach (OverlayImage image in images.Where(i => i.Image != null))
      {
        var geoImage = image.Image;

        // These are the offsets, in the surface's units, of the image's bottom-left corner from
        // the surface center.
        double viewportCenterXInDrawing = geoImage.Extent.BottomLeft.X - surfaceCenterInUtm.X;
        double viewportCenterYInDrawing = geoImage.Extent.BottomLeft.Y - surfaceCenterInUtm.Y;

        double viewportHeight = geoImage.Extent.Height / surface.Bounds.SizeY;
        double viewportWidth = geoImage.Extent.Width / surface.Bounds.SizeX;

        // Texture space puts the center at 0.5, with v growing downward, so the y offset is
        // subtracted. For a 1000×1000 surface and a 100×50 image 200 east and 100 north of center,
        // this gives 0.7 and 0.4 with a viewport of 0.1×0.05.
        double textureCenterX = 0.5 + (viewportCenterXInDrawing / surface.Bounds.SizeX);
        double textureCenterY = 0.5 - (viewportCenterYInDrawing / surface.Bounds.SizeY);

        ImageBrush brush = new ImageBrush
        {
          ImageSource = image.BitmapImage,
          Viewport = new Rect(textureCenterX, textureCenterY, viewportWidth, viewportHeight),
          Opacity = image.Transparency
        };

        // Freezing makes the brush unmodifiable from then on.
        brush.Freeze();

        surfaceMaterial.Children.Add(new DiffuseMaterial
        {
          Brush = brush
        });
      }

      // This assigns the same group object back to the surface, which now holds the added
      // children.
      surface.Material = surfaceMaterial;
    }
  }
}
