using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows;

namespace TrackMap3D;

public static class IShapeHelpers
{
  /// <summary>
  /// Draws a collection of shapes onto an empty <see cref="Bitmap"/> of the specified height and width.
  /// </summary>
  /// <param name="shapes">Shapes to draw. These shapes should not have coordinates drawn yet.</param>
  /// <param name="width">Width in pixels of the new image.</param>
  /// <param name="height">Height in pixels of the new image.</param>
  /// <param name="extent">Area in world coordinates that is mapped onto the image.</param>
  /// <param name="cancellationToken">Optional token which can be used to terminate the process.</param>
  /// <returns>The now-rendered image. This should be merged with <see cref="TrackMapData.CachedImage"/> after calling this method.</returns>
  /// <exception cref="ArgumentException">Thrown when <see cref="width"/> or <see cref="height"/> is less than or equal to zero.</exception>
  /// <exception cref="OperationCanceledException">The token has had cancellation requested.</exception>
  /// <exception cref="ObjectDisposedException">The token has already been disposed</exception>
  public static Bitmap Draw(this IEnumerable<MyShape> shapes, int width, int height, Rect extent, CancellationToken cancellationToken = default)
  {
    // Checked here because new Bitmap would otherwise fail on a zero or negative size.
    if (width <= 0 || height <= 0)
      throw new ArgumentException($"Width or height of image to draw was invalid. Height: {height}, width: {width}");

    Bitmap bmp = new Bitmap(width, height);
    // Draw Bitmap into GDI+ Graphics Object
    return Draw(shapes, extent, bmp, cancellationToken);
  }

  /// <summary>
  /// Draws a collection of shapes onto a new <see cref="Bitmap"/>.
  /// </summary>
  /// <param name="shapes">Shapes to draw. These shapes should not have coordinates drawn yet.</param>
  /// <param name="maxWidth">Width in pixels of the new image.</param>
  /// <param name="maxHeight">Height in pixels of the new image.</param>
  /// <param name="cancellationToken">Optional token which can be used to terminate the process.</param>
  /// <returns>The now-rendered image. This should be merged with <see cref="TrackMapData.CachedImage"/> after calling this method.</returns>
  /// <exception cref="ArgumentException">Thrown when <see cref="shapes"/> is empty.</exception>
  /// <exception cref="OperationCanceledException">The token has had cancellation requested.</exception>
  /// <exception cref="ObjectDisposedException">The token has already been disposed</exception>
  public static Bitmap Draw(this IEnumerable<MyShape> shapes, int maxWidth = 7680, int maxHeight = 4320, CancellationToken cancellationToken = default)
  {
    // Enumerates shapes once here and again below, so a lazy sequence is evaluated several times.
    if (!shapes.Any())
      throw new ArgumentException("No shapes were specified to draw", nameof(shapes));

    // Get minimum size
    Rect rect = shapes.First().Extent;

    // Bounds are padded by 10 world units per side so strokes and labels at the edge are not cut
    // off.
    foreach (MyShape shape in shapes)
    {
      cancellationToken.ThrowIfCancellationRequested();

      Rect curRect = shape.Extent;
      curRect.Inflate(10, 10);

      // Text extends above its anchor, so its box is moved a further 5 units.
      if (shape is MyText)
        curRect.Y -= 5;

      rect.Union(curRect);
    }

    // Two pixels per world unit before capping; e.g. a 100 x 50 extent gives 200 x 100 pixels.
    int width = (int)Math.Ceiling(rect.Width * 2);
    int height = (int)Math.Ceiling(rect.Height * 2);

    // resizing with aspect ratio
    if (width > maxWidth)
    {
      //resize
      height = (int)((double)height * maxWidth / width);
      width = maxWidth;
    }
    if (height > maxHeight)
    {
      //resize
      width = (int)((double)width * maxHeight / height);
      height = maxHeight;
    }

    return Draw(shapes, width, height, rect, cancellationToken);
  }

  // Draws shapes onto an existing Bitmap.
  // Returns the Bitmap after shapes are rendered onto it.
  // This does not clear the existing bitmap.
  public static Bitmap Draw(this IEnumerable<MyShape> shapes, Rect extent, Bitmap existingBitmap, CancellationToken cancellationToken = default)
  {
    if (shapes == null)
      throw new ArgumentNullException(nameof(shapes));

    if (existingBitmap == null)
      throw new ArgumentNullException(nameof(existingBitmap));

    cancellationToken.ThrowIfCancellationRequested();

    //Size of charting region in pixels
    int width = existingBitmap.Width;
    int height = existingBitmap.Height;
    double x0 = extent.X;
    double xMax = extent.X + extent.Width;
    double y0 = extent.Y;
    double yMax = extent.Y + extent.Height;

    //Drawing scale
    double xScale = width / extent.Width;
    double yScale = height / extent.Height;

    // Draw Bitmap into GDI+ Graphics Object
    using (Graphics g = Graphics.FromImage(existingBitmap))
    {
      g.SmoothingMode = SmoothingMode.AntiAlias;

      foreach (MyShape shape in shapes)
      {
        cancellationToken.ThrowIfCancellationRequested();

        if (shape == null)
          continue;

        // Shapes wholly outside the extent are skipped. yMax is passed as the origin because pixel
        // rows count down from the top edge.
        if (shape.Clip(x0, y0, xMax, yMax))
          shape.Draw(g, x0, yMax, xScale, yScale);
      }
    }

    return existingBitmap;
  }
}
