// Stand-in for the WPF Toolkit charting's Primitives.EdgePanel.
namespace System.Windows.Controls.DataVisualization.Charting.Primitives
{
    /// <summary>
    /// The chart area: each child fills the whole panel, layered by its ZIndex.
    /// </summary>
    public class EdgePanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0, height = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(availableSize);
                width = Math.Max(width, child.DesiredSize.Width);
                height = Math.Max(height, child.DesiredSize.Height);
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                child.Arrange(new Rect(finalSize));
            }
            return finalSize;
        }
    }
}
