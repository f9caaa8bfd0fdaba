// Stands in for OxyPlot.Wpf's PlotView (the package is not served): a WPF control that shows an
// OxyPlot.Core PlotModel, hands mouse input to OxyPlot.Core's PlotController and saves PNG images.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Keys and touch are not passed to the controller in this stub, unlike OxyPlot.Wpf's PlotView,
    /// so only the mouse pans, zooms and shows the tracker.
    /// </summary>
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView),
            new PropertyMetadata(null, (s, e) => ((PlotView)s).OnModelChanged((PlotModel)e.OldValue, (PlotModel)e.NewValue)));

        private readonly IController controller = new PlotController();
        private TrackerHitResult tracker;
        private OxyRect? zoomRectangle;
        private ScreenPoint mouseDownPoint;
        // The shown model, readable from any thread (PlotModel.InvalidatePlot may come from a worker).
        private PlotModel currentModel;

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public PlotModel ActualModel => currentModel;

        Model IView.ActualModel => currentModel;

        /// <summary>
        /// This is always the view's own PlotController, while OxyPlot.Wpf's PlotView takes a
        /// Controller property that replaces it.
        /// </summary>
        public IController ActualController => controller;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        /// <summary>Updates the model (its data too when updateData is true) and redraws it.</summary>
        public void InvalidatePlot(bool updateData = true)
        {
            var model = currentModel;
            if (model != null)
            {
                lock (model.SyncRoot)
                {
                    ((IPlotModel)model).Update(updateData);
                }
            }

            if (Dispatcher.CheckAccess())
            {
                InvalidateVisual();
            }
            else
            {
                Dispatcher.BeginInvoke(new System.Action(InvalidateVisual));
            }
        }

        /// <summary>Writes the plot, at its size on screen over a white background, as a PNG file.</summary>
        public void SaveBitmap(string fileName)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
                RenderModel(new WpfRenderContext(dc));
            }

            var bitmap = new RenderTargetBitmap((int)System.Math.Ceiling(ActualWidth), (int)System.Math.Ceiling(ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(fileName))
            {
                encoder.Save(stream);
            }
        }

        public void SetCursorType(CursorType cursorType)
        {
            // The cursors are fixed here, while OxyPlot.Wpf reads them from PanCursor,
            // ZoomRectangleCursor and its other cursor properties, which default to these same
            // cursors.
            Cursor = cursorType == CursorType.Pan ? Cursors.Hand : cursorType == CursorType.ZoomRectangle ? Cursors.SizeNWSE
                : cursorType == CursorType.ZoomHorizontal ? Cursors.SizeWE : cursorType == CursorType.ZoomVertical ? Cursors.SizeNS : Cursors.Arrow;
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
            tracker = trackerHitResult;
            InvalidateVisual();
        }

        public void HideTracker()
        {
            tracker = null;
            InvalidateVisual();
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
            zoomRectangle = rectangle;
            InvalidateVisual();
        }

        public void HideZoomRectangle()
        {
            zoomRectangle = null;
            InvalidateVisual();
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The transparent fill makes the whole area take mouse input, not only what is drawn.
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var rc = new WpfRenderContext(drawingContext, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            RenderModel(rc);
            // The zoom box is a fixed translucent black rectangle here, while OxyPlot.Wpf draws it
            // from its ZoomRectangleTemplate.
            if (zoomRectangle.HasValue)
            {
                rc.DrawRectangle(zoomRectangle.Value, OxyColor.FromAColor(40, OxyColors.Black), OxyColors.Black, 1, EdgeRenderingMode.Automatic);
            }

            // The tracker is drawn as a plain yellow label above and to the right of the point,
            // while OxyPlot.Wpf shows it through a templated TrackerControl.
            if (tracker != null && !string.IsNullOrEmpty(tracker.Text))
            {
                var size = rc.MeasureText(tracker.Text, null, 12, 400);
                var p = new ScreenPoint(tracker.Position.X + 8, tracker.Position.Y - size.Height - 8);
                rc.DrawRectangle(new OxyRect(p.X - 4, p.Y - 4, size.Width + 8, size.Height + 8), OxyColor.FromAColor(230, OxyColors.LightYellow), OxyColors.Black, 1, EdgeRenderingMode.Automatic);
                rc.DrawText(p, tracker.Text, OxyColors.Black, null, 12, 400, 0, OxyPlot.HorizontalAlignment.Left, OxyPlot.VerticalAlignment.Top, null);
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            CaptureMouse();
            mouseDownPoint = Position(e);
            var args = new OxyMouseDownEventArgs
            {
                ChangedButton = e.ChangedButton == MouseButton.Left ? OxyMouseButton.Left : e.ChangedButton == MouseButton.Right ? OxyMouseButton.Right
                    : e.ChangedButton == MouseButton.Middle ? OxyMouseButton.Middle : e.ChangedButton == MouseButton.XButton1 ? OxyMouseButton.XButton1 : OxyMouseButton.XButton2,
                ClickCount = e.ClickCount,
                Position = Position(e),
                ModifierKeys = Modifiers()
            };
            e.Handled = controller.HandleMouseDown(this, args);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            e.Handled = controller.HandleMouseMove(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            ReleaseMouseCapture();
            e.Handled = controller.HandleMouseUp(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });

            // A right click that did not move (no pan) opens the context menu, as the handled
            // mouse up keeps WPF from opening it.
            if (ContextMenu != null && e.ChangedButton == MouseButton.Right && Position(e).DistanceTo(mouseDownPoint) < 1e-8)
            {
                ContextMenu.DataContext = DataContext;
                ContextMenu.PlacementTarget = this;
                ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
                e.Handled = true;
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            controller.HandleMouseEnter(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            controller.HandleMouseLeave(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            e.Handled = controller.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = Position(e), ModifierKeys = Modifiers() });
        }

        private void OnModelChanged(PlotModel oldModel, PlotModel newModel)
        {
            // A model shows in one view at a time: the old one is let go before the new one is taken.
            if (oldModel != null)
            {
                ((IPlotModel)oldModel).AttachPlotView(null);
            }

            if (newModel != null)
            {
                ((IPlotModel)newModel).AttachPlotView(this);
            }

            currentModel = newModel;

            InvalidatePlot(true);
        }

        private void RenderModel(IRenderContext rc)
        {
            var model = currentModel;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            lock (model.SyncRoot)
            {
                ((IPlotModel)model).Render(rc, new OxyRect(0, 0, ActualWidth, ActualHeight));
            }
        }

        private ScreenPoint Position(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            return new ScreenPoint(p.X, p.Y);
        }

        private static OxyModifierKeys Modifiers()
        {
            var keys = OxyModifierKeys.None;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) keys |= OxyModifierKeys.Control;
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) keys |= OxyModifierKeys.Alt;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) keys |= OxyModifierKeys.Shift;
            if ((Keyboard.Modifiers & ModifierKeys.Windows) != 0) keys |= OxyModifierKeys.Windows;
            return keys;
        }
    }
}
