/*
 * Dragging with the left button turns the knob. A press on knobGrid captures the mouse and sets
 * Angle from the pointer. While captured, each move updates Angle again. Release ends the drag,
 * frees the capture and raises MouseRotationStopped. The _rotating flag links the three handlers,
 * so moves and releases outside a drag do nothing. Angle is a two-way dependency property, so a
 * bound value follows every update.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ControlRotatorKnob
{
    /// <summary>
    /// A knob turned by dragging with the left mouse button. Angle is in degrees clockwise from up
    /// (north), 0 to 360; MouseRotationStopped is raised when the button is released.
    /// </summary>
    public partial class ctrlRotatorKnob : UserControl
    {
        public static readonly DependencyProperty AngleProperty = DependencyProperty.Register(
            nameof(Angle), typeof(double), typeof(ctrlRotatorKnob),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public event EventHandler MouseRotationStopped;

        private bool _rotating = false;

        public ctrlRotatorKnob()
        {
            InitializeComponent();
        }

        public double Angle
        {
            get { return (double)GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value); }
        }

        private void onMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _rotating = true;
            // Capture keeps mouse input going to the grid when the pointer leaves it mid-drag, so
            // the release is still seen.
            knobGrid.CaptureMouse();
            setAngleFromMouse(e);
        }

        private void onMouseMove(object sender, MouseEventArgs e)
        {
            if (_rotating)
                setAngleFromMouse(e);
        }

        private void onMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release with no press on the knob raises no event.
            if (!_rotating)
                return;
            _rotating = false;
            knobGrid.ReleaseMouseCapture();
            MouseRotationStopped?.Invoke(this, EventArgs.Empty);
        }

        private void setAngleFromMouse(MouseEventArgs e)
        {
            var p = e.GetPosition(knobGrid);
            double dx = p.X - knobGrid.Width / 2;
            double dy = p.Y - knobGrid.Height / 2;
            // At the exact centre the direction is undefined, so Angle keeps its last value.
            if (dx == 0 && dy == 0)
                return;
            // Screen y grows downward, so -dy points up. Pointer right of centre (dx=10, dy=0)
            // gives 90, below gives 180, and left gives -90, which becomes 270.
            double angle = Math.Atan2(dx, -dy) * 180 / Math.PI;
            Angle = angle < 0 ? angle + 360 : angle;
        }
    }
}
