/*
 * Renders a collection of MyShape objects into a WPF WriteableBitmap, drawing with GDI+ through a
 * Bitmap that wraps the WriteableBitmap's back buffer. A world-space rectangle (Extent) maps
 * linearly onto the pixel size, with world Y pointing up. A full Redraw clears the bitmap, draws
 * optional grid lines and then every shape that passes the extent and excluded-area clipping.
 * Items added to the collection are drawn on top at once. Other collection changes mark an area
 * dirty, and an adaptive DispatcherTimer then triggers a full Redraw. In double-buffer mode a
 * second bitmap keeps the shapes without the excluded area, and the front buffer is rebuilt from
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommonLib.HelperCode;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingBitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using CommonLib;

namespace TrackMap3D
{
    public class VectorOverlay
    {
        static readonly Color COLOR_TRANSPARENT = Colors.Transparent;
        public static readonly DrawingColor COLOR_TRANSPARENT_GDI = DrawingColor.Transparent;

        delegate void shapesCollectionChangedDelegate(object sender, NotifyCollectionChangedEventArgs args);

        protected WpfRect _extent;
        protected int _width, _height;

        //Двойная буферизация здесь существует, чтобы рисовать фигуры за краями области без рамки
        private DrawingBitmap _gdiBitmap;
        private DrawingBitmap _gdiBitmap2; //back-buffer
        /// <summary>
        /// Set when a new WriteableBitmap is created so the next Draw clears it whatever its clear
        /// argument; the inner Draw resets it after clearing.
        /// </summary>
        private bool _needsClearing;
        /// <summary>
        /// Rectangle filled with transparent colour over ExcludedExtent, drawn after clearing or
        /// after copying the back buffer.
        /// </summary>
        protected MyRectangle _excludedAreaShape;
        private readonly bool _doubleBuffer;
        private WpfRect _gridLinesExtent = WpfRect.Empty;
        private double _gridLinesSpacing;
        private double _gridLinesWidth;
        private DrawingColor _gridLinesGdiColor;
        private NotifyCollectionChangedEventHandler _shapesCollectionChangedHandler;
        private ExtendedObservableCollection<MyShape> _shapes;

        /// <summary>
        /// Defaults to a unit-square world extent without double buffering.
        /// </summary>
        public VectorOverlay(int width, int height) : this(width, height, new WpfRect(0, 0, 1, 1), false) { }
        public VectorOverlay(int width, int height, WpfRect extent, bool doubleBuffer)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("Width and height of overlay bitmap must be positive values.");
            if (extent.Width == 0 || extent.Height == 0)
                throw new ArgumentException("Width and height of extent must be non-null values.");
            this._width = width;
            this._height = height;
            this._extent = extent;
            this._doubleBuffer = doubleBuffer;
        }

        public ExtendedObservableCollection<MyShape> Shapes
        {
            get => _shapes;
            set
            {
                // Detaches from the previous collection before switching. A null value becomes an
                // empty collection. Removing the handler before adding it keeps it from being
                // attached twice when the same collection is assigned again.
                if (_shapes != null && _shapesCollectionChangedHandler != null)
                    ((ObservableCollection<MyShape>)_shapes).CollectionChanged -= _shapesCollectionChangedHandler;
                _shapes = value;
                if (_shapes == null)
                    _shapes = new ExtendedObservableCollection<MyShape>();
                if (_shapesCollectionChangedHandler == null)
                    _shapesCollectionChangedHandler = onShapesCollectionChanged;
                ((ObservableCollection<MyShape>)_shapes).CollectionChanged -= _shapesCollectionChangedHandler;
                ((ObservableCollection<MyShape>)_shapes).CollectionChanged += _shapesCollectionChangedHandler;
                Redraw();
            }
        }

        public double Width => _width;

        public double Height => _height;

        public WpfRect Extent
        {
            get => _extent;
            set
            {
                if (value.Width == 0 || value.Height == 0)
                    throw new ArgumentException("Width and height of extent must be positive values.");
                _extent = value;
                Redraw();
            }
        }

        WpfRect _excludedExtent;
        /// <summary>
        /// This area will be left empty. If bounds of excluded area happen to exceed bounds of layer extent, extent will not be expanded!
        /// </summary>
        public WpfRect ExcludedExtent
        {
            get => _excludedExtent;
            // Only rebuilds through the back-buffer copy path. In single-buffer mode that path
            // becomes a full clear and redraw that honours the new area.
            set
            {
                _excludedExtent = value;
                _excludedAreaShape = new MyRectangle(_excludedExtent, COLOR_TRANSPARENT);
                Draw(_shapes, false, true);
            }
        }

        protected WriteableBitmap _writeableBitmap;
        public WriteableBitmap OverlayBitmap
        {
            // Created on first access as 96-DPI Pbgra32, whose premultiplied BGRA layout matches
            // the Format32bppPArgb GDI bitmap that shares its back buffer.
            get
            {
                if (_writeableBitmap == null)
                {
                    _writeableBitmap = RunWith.RetryIfRunsOutOfMemory(() => new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Pbgra32, null));
                    _needsClearing = true;
                }
                return _writeableBitmap;
            }
        }

        private void onShapesCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // While no redraw is pending, added items are drawn straight on top without clearing.
            // Once a redraw is pending they are left to it, since it repaints every shape anyway.
            if ((_dirtyRectableToRedraw == default) && (args.Action == NotifyCollectionChangedAction.Add))
            {
                if ((args.NewItems?.Count ?? 0) > 0)
                {
                    Draw(args.NewItems.Cast<MyShape>().ToList(), false, false);
                    return;
                }
            }
            // Reset marks the whole extent dirty, and other actions add the extents of old and new
            // items. The dirty rectangle only acts as a pending flag, because the redraw it
            // triggers is always full.
            if (args.Action == NotifyCollectionChangedAction.Reset)
                _dirtyRectableToRedraw = Extent;
            else
            {
                var shapesToProcess = (args.OldItems?.Cast<MyShape>() ?? Enumerable.Empty<MyShape>()).Concat(args.NewItems?.Cast<MyShape>() ?? Enumerable.Empty<MyShape>());
                foreach (var shape in shapesToProcess)
                    _dirtyRectableToRedraw.Union(shape.Extent);
            }
            if (_redrawTimer == null)
            {
                // Created once and never stopped here. Each tick checks for pending work, and the
                // finally block restarts the timer even when there is nothing to do.
                _redrawTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(0.2) }; //delay, because user might be producing an edit to the whole object
                _redrawTimer.Tick += (s, e) =>
                {
                    var sw = new Stopwatch();
                    sw.Start();
                    try
                    {
                        if (_dirtyRectableToRedraw == default)
                            return;
                        _redrawTimer.Stop();
                        Redraw();
                        _dirtyRectableToRedraw = default;
                    }
                    finally
                    {
                        // The next delay equals the last tick's cost clamped to 100..2000 ms, so
                        // slow redraws are spaced further apart. A 350 ms redraw waits 350 ms, a 5
                        // ms one waits 100 ms, and a 3 s one waits 2 s.
                        _redrawTimer.Interval = TimeSpan.FromMilliseconds(Math.Min(2000, Math.Max(100, sw.ElapsedMilliseconds)));
                        _redrawTimer.Start();
                    }
                };
                _redrawTimer.Start();
            }
        }

        /// <summary>
        /// Releases the GDI bitmaps and the timer, drops the WriteableBitmap reference and detaches
        /// from the shape collection.
        /// </summary>
        public void Dispose()
        {
            if (_gdiBitmap != null)
            {
                _gdiBitmap.Dispose();
                _gdiBitmap = null;
            }
            if (_gdiBitmap2 != null)
            {
                _gdiBitmap2.Dispose();
                _gdiBitmap2 = null;
            }
            _writeableBitmap = null;
            if (_redrawTimer != null)
            {
                _redrawTimer.Stop();
                _redrawTimer = null;
            }
            ((ObservableCollection<MyShape>)_shapes).CollectionChanged -= _shapesCollectionChangedHandler;
        }

        /// <summary>
        /// The first pass clears and redraws everything. In double-buffer mode the second pass then
        /// replaces the front buffer with the back buffer plus the excluded-area rectangle.
        /// </summary>
        public void Redraw(CancellationToken token = default)
        {
            Draw(_shapes, true, false, token);
            if (_doubleBuffer)
                Draw(_shapes, false, true, token);
        }

        /// <summary>
        /// clear wipes the target before drawing, and copyFromBackBuffer rebuilds the front buffer
        /// from the back buffer instead of drawing shapes. The WriteableBitmap stays locked for the
        /// whole call so GDI+ can write into its back buffer, and the whole bitmap is then marked
        /// dirty.
        /// </summary>
        protected void Draw(IEnumerable<MyShape> shapes, bool clear, bool copyFromBackBuffer = false, CancellationToken cancellationToken = default)
        {
            clear = clear || _needsClearing;
            OverlayBitmap.Lock();
            try
            {
                if (_gdiBitmap == null)
                {
                    // Wraps the locked back-buffer memory directly, so GDI+ drawing lands in the
                    // WPF bitmap without a copy. The back buffer is a separate bitmap of the same
                    // size.
                    _gdiBitmap = new DrawingBitmap(this.OverlayBitmap.PixelWidth, this.OverlayBitmap.PixelHeight, this.OverlayBitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, this.OverlayBitmap.BackBuffer);
                    if (_doubleBuffer)
                        _gdiBitmap2 = new DrawingBitmap(_gdiBitmap.Width, _gdiBitmap.Height, _gdiBitmap.PixelFormat);
                }
            }
            catch (ArgumentException ex)
            {
                // On an ArgumentException while creating the GDI bitmap, the user gets a
                // non-blocking message and telemetry is sent. The bitmap field is nulled so the
                // next Draw tries again, memory is collected, and the call returns without drawing
                // after unlocking.
                MessageBoxHelper.ShowNonblocking(NGettext.Wpf.Translation._("This can occur when memory is low, or when loading very large files.") + Environment.NewLine + NGettext.Wpf.Translation._("If this keeps happening, please send us a report so we can help."), NGettext.Wpf.Translation._("Layer draw failure"), MessageBoxButton.OK, MessageBoxImage.None);
                Telemetry.TrackException(ex);
                Telemetry.Info("VectorOverlay_Draw", ("Width", this.OverlayBitmap.PixelWidth), ("Height", this.OverlayBitmap.PixelHeight), ("_doubleBuffer", _doubleBuffer), ("isGdiBitmapEmpty", _gdiBitmap == null), ("isGdiBitmap2Empty", _gdiBitmap2 == null));
                _gdiBitmap = null; //force recreate
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                OverlayBitmap.Unlock();
                return;
            }
            // Pixel origin is the top-left world corner (X, Y + Height), which the excluded
            // rectangle needs on the copy path.
            double _offsetX = _extent.X;
            double _offsetY = _extent.Y + _extent.Height;
            double xScale = this._width / _extent.Width;
            double yScale = this._height / _extent.Height;
            try
            {
                if (_doubleBuffer && _gdiBitmap2 != null)
                {
                    // When not copying, the back buffer gets the shapes without the excluded area
                    // and the front buffer gets them with it.
                    if (!copyFromBackBuffer)
                        using (var gr = Graphics.FromImage(_gdiBitmap2))
                            Draw(shapes, gr, clear, true, cancellationToken);
                    using (var gr = Graphics.FromImage(_gdiBitmap))
                    {
                        if (!copyFromBackBuffer)
                            Draw(shapes, gr, clear, false, cancellationToken);
                        else
                        {
                            // Clears the front buffer, copies the back buffer in unscaled, then
                            // draws the excluded rectangle over it.
                            gr.Clear(COLOR_TRANSPARENT_GDI);
                            gr.DrawImageUnscaled(_gdiBitmap2, 0, 0);
                            if (_excludedAreaShape != null)
                                _excludedAreaShape.Draw(gr, _offsetX, _offsetY, xScale, yScale);
                        }
                    }
                }
                else
                {
                    using (var gr = Graphics.FromImage(_gdiBitmap))
                        Draw(shapes, gr, clear || copyFromBackBuffer, false, cancellationToken);
                }
                OverlayBitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, _width, _height));
            }
            finally
            {
                OverlayBitmap.Unlock();
            }
        }

        /// <summary>
        /// Maps world to pixels as px = (X - Extent.X) * xScale and py = (Extent.Y + Extent.Height
        /// - Y) * yScale. With Extent (0,0,100,50) on a 200x100 bitmap, the point (25,40) lands at
        /// pixel (50,20).
        /// </summary>
        protected void Draw(IEnumerable<MyShape> shapes, Graphics gr, bool clear, bool ignoreExcludeArea, CancellationToken cancellationToken)
        {
            double _offsetX = _extent.X;
            double _minX = _extent.X;
            double _maxX = _extent.X + _extent.Width;
            double _minY = _extent.Y;
            double _offsetY = _extent.Y + _extent.Height;
            // A default rectangle or Rect.Empty has no positive width, so it disables the excluded
            // area.
            bool useExcludedArea = _excludedExtent.Width > 0 && !ignoreExcludeArea;
            double exclMinX = 0, exclMaxX = 0, exclMinY = 0, exclMaxY = 0;
            if (useExcludedArea)
            {
                exclMinX = _excludedExtent.X;
                exclMaxX = _excludedExtent.X + _excludedExtent.Width;
                exclMinY = _excludedExtent.Y;
                exclMaxY = _excludedExtent.Y + _excludedExtent.Height;
            }
            double xScale = this._width / _extent.Width;
            double yScale = this._height / _extent.Height;
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Grid lines and the excluded rectangle are drawn right after clearing, so every shape
            // is painted over them.
            if (clear)
            {
                gr.Clear(COLOR_TRANSPARENT_GDI);
                _needsClearing = false;
                drawGridLines(gr);
                if (useExcludedArea)
                    _excludedAreaShape.Draw(gr, _offsetX, _offsetY, xScale, yScale);
            }
            foreach (var shape in shapes)
            {
                // Cancellation can happen between shapes. The resulting exception passes up
                // through the outer Draw, whose finally still unlocks the bitmap.
                cancellationToken.ThrowIfCancellationRequested();
                // Null entries are skipped. A shape is drawn only if Clip returns true for the
                // layer extent and, when an excluded area is active, false for that area.
                if ((shape != null) && shape.Clip(_minX, _minY, _maxX, _offsetY))
                {
                    if (!(useExcludedArea && shape.Clip(exclMinX, exclMinY, exclMaxX, exclMaxY)))
                        shape.Draw(gr, _offsetX, _offsetY, xScale, yScale);
                }
            }
        }

        /// <summary>
        /// default means nothing is pending; the timer handler sets it back after each full redraw.
        /// </summary>
        private WpfRect _dirtyRectableToRedraw;
        private DispatcherTimer _redrawTimer;

        private void drawGridLines(Graphics gr)
        {
            // Skips drawing when the grid rectangle is empty, which ClearGridLines sets.
            if (_gridLinesExtent.IsEmpty)
                return;
            double linesMinX = _gridLinesExtent.X;
            double linesMaxX = _gridLinesExtent.X + _gridLinesExtent.Width;
            double linesMinY = _gridLinesExtent.Y;
            double linesMaxY = _gridLinesExtent.Y + _gridLinesExtent.Height;

            double _minX = _extent.X;
            double _maxX = _extent.X + _extent.Width;
            double _minY = _extent.Y;
            double _offsetY = _extent.Y + _extent.Height;

            double xScale = this._width / _extent.Width;
            double yScale = this._height / _extent.Height;

            var border = new MyLine(new WpfPoint(0, 0), new WpfPoint(0, 0), Colors.Black, _gridLinesWidth);
            // The grid width is in world units and is converted with the horizontal scale only.
            // One MyLine is reused for every line through SetPoints.
            float lineWidthPixel = (float)(_gridLinesWidth * xScale);
            var gridPen = GDIObjectCache.GetPen(_gridLinesGdiColor.ToArgb(), lineWidthPixel);

            // Lines start at the grid's lower edge and step by the spacing up to the upper edge
            // inclusive. A grid of (0,0,1000,500) with spacing 100 gives y = 0..500 (6 lines) and
            // x = 0..1000 (11 lines). Lines outside the layer extent are skipped.
            for (double y = linesMinY; y <= linesMaxY; y += _gridLinesSpacing) // грани по Y
            {
                if ((y < _minY) || (y > _offsetY))
                    continue;
                border.SetPoints(new WpfPoint(linesMinX, y), new WpfPoint(linesMaxX, y));
                border.Draw(gr, _minX, _offsetY, xScale, yScale, gridPen);
            }
            for (double x = linesMinX; x <= linesMaxX; x += _gridLinesSpacing) // грани по X
            {
                if ((x < _minX) || (x > _maxX))
                    continue;
                border.SetPoints(new WpfPoint(x, linesMinY), new WpfPoint(x, linesMaxY));
                border.Draw(gr, _minX, _offsetY, xScale, yScale, gridPen);
            }
        }

        /// <summary>
        /// A spacing of zero or less becomes 100 and a width of zero or less becomes 1. Without
        /// redraw the grid appears at the next clearing draw.
        /// </summary>
        public void SetGridLines(WpfRect extent, double spacing, Color color, double width = 1, bool redraw = false)
        {
            _gridLinesExtent = extent;
            if (spacing <= 0)
                spacing = 100;
            _gridLinesSpacing = spacing;
            _gridLinesGdiColor = DrawingColor.FromArgb(color.A, color.R, color.G, color.B);
            if (width <= 0)
                width = 1;
            _gridLinesWidth = width;
            if (redraw)
                Redraw();
        }

        /// <summary>
        /// Without redraw, existing grid lines remain until the next clearing draw.
        /// </summary>
        public void ClearGridLines(bool redraw = false)
        {
            _gridLinesExtent = WpfRect.Empty;
            if (redraw)
                Redraw();
        }
    }
}
