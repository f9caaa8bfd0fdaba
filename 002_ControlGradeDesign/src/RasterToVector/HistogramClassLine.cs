/*
 * Draws a narrow, transparent, draggable class break on a histogram: a dashed vertical line with a
 * small "-" delete button at its foot. Mouse down records the starting center and pointer position
 * and captures the mouse. Mouse moves then shift Center by the pointer's horizontal offset and
 * raise ClassLineChangedEvent with Value. The delete button raises the same event with NaN.
 * Hovering thickens the line and makes the button fully opaque.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RasterToVector
{
    public class HistogramClassLine: Canvas
    {
        public delegate void ClassLineChangedHandler(object sender, double value);
        /// <summary>
        /// Subscribers get the current Value after a drag step, or NaN when the delete button is
        /// clicked.
        /// </summary>
        public event ClassLineChangedHandler ClassLineChangedEvent;
        public Line ClassLine { get; set; } = new Line();

        private readonly Button _deleteButton = new Button();
        private double _center;
        Point _anchorPoint;
        bool _dragging;

        public HistogramClassLine(double value)
        {
            Value = value;
            Background = new SolidColorBrush(Colors.Transparent);
            Width = 3;
            VerticalAlignment = VerticalAlignment.Stretch;
            HorizontalAlignment = HorizontalAlignment.Left;
            SizeChanged += histogramClassLine_SizeChanged;
            MouseEnter += histogramClassLine_MouseEnter;
            MouseLeave += histogramClassLine_MouseLeave;
            MouseDown += histogramClassLine_MouseDown;
            MouseUp += histogramClassLine_MouseUp;
            MouseMove += histogramClassLine_MouseMove;

            Cursor = Cursors.SizeWE;
            
            ClassLine.Stroke = new SolidColorBrush(Colors.Brown);
            ClassLine.StrokeThickness = 1;
            ClassLine.StrokeDashArray = new DoubleCollection { 2, 2 };
            Children.Add(ClassLine);

            Label deleteContent = new Label {Content = "-", ToolTip = "Delete this class break", Margin = new Thickness(0), Padding = new Thickness(0)};
            _deleteButton.Content = deleteContent;
            _deleteButton.Padding = new Thickness(0);
            _deleteButton.Cursor = Cursors.Arrow;

            _deleteButton.Click += deleteButton_Click;
            _deleteButton.Opacity = 0.5;
            Children.Add(_deleteButton);
        }

        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
            // NaN stands in for a value here, so handlers must test for it to tell a deletion from
            // a move.
            ClassLineChangedEvent?.Invoke(this, double.NaN);
        }

        private void histogramClassLine_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                Console.WriteLine();
                // The new center is the start-of-drag center plus the pointer's horizontal travel.
                // For example, PreDragCenter 100, anchor X 40 and pointer X 55 give 115. The cast
                // requires the parent to be a Grid.
                Center = PreDragCenter + e.GetPosition((Grid)Parent).X - _anchorPoint.X;
                ClassLineChangedEvent?.Invoke(this, Value);
            }
        }

        private void histogramClassLine_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            ReleaseMouseCapture();
        }

        private void histogramClassLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragging = true;
            PreDragCenter = Center;
            _anchorPoint = e.GetPosition((Grid)Parent);
            // Capturing keeps move and up events coming to this control after the pointer leaves
            // its 3-pixel width.
            CaptureMouse();
        }

        private void histogramClassLine_MouseLeave(object sender, MouseEventArgs e)
        {
            ClassLine.StrokeThickness = 1;
            _deleteButton.Opacity = 0.5;
        }

        private void histogramClassLine_MouseEnter(object sender, MouseEventArgs e)
        {
            ClassLine.StrokeThickness = 3;
            _deleteButton.Opacity = 1;
        }

        private void histogramClassLine_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the line in the middle of the control's width and spanning its full height.
            ClassLine.X1 = ClassLine.X2 = Width / 2;
            ClassLine.Y1 = 0;
            ClassLine.Y2 = ActualHeight;
            // The left margin centers the button horizontally. The top margin places the button's
            // vertical midpoint on the bottom edge.
            _deleteButton.Margin=new Thickness(ActualWidth/2-_deleteButton.ActualWidth/2,ActualHeight-_deleteButton.ActualHeight/2,ActualHeight/2-_deleteButton.ActualWidth/2,-1*_deleteButton.ActualHeight/2);
        }

        public double Value { get; set; }
        public double PreDragCenter { get; set; }

        /// <summary>
        /// The left margin is the center minus half the width, so the line sits on Center. For
        /// example, 50 with Width 3 gives 48.5. With a Grid parent, values below 0 or at or beyond
        /// its ActualWidth are ignored. Without a parent, only negatives are.
        /// </summary>
        public double Center
        {
            get => _center;
            set
            {
                if (value == _center)
                    return;
                
                if (Parent != null)
                {
                    if ((value >= 0) && (value < ((Grid) Parent).ActualWidth))
                    {
                        _center = value;
                        Margin= new Thickness(_center-Width/2,Margin.Top,Margin.Right,Margin.Bottom);
                    }
                }
                else
                {
                    if (value >= 0)
                    {
                        _center = value;
                        Margin= new Thickness(_center-Width/2,Margin.Top,Margin.Right,Margin.Bottom);
                    }
                }
            }
        }

        public bool DeleteButtonIsVisible
        {
            // A Hidden button still reports true, because only Collapsed counts as invisible.
            get => _deleteButton.Visibility!=Visibility.Collapsed;
            set
            {
                if (value)
                    _deleteButton.Visibility=Visibility.Visible;
                else 
                {
                    _deleteButton.Visibility=Visibility.Collapsed;
                }
            }
        }
    }
}
