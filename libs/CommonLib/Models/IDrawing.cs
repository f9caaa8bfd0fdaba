namespace CommonLib.Models
{
    /// <summary>
    /// A layer that can draw itself as a WPF drawing in map (UTM) coordinates.
    /// </summary>
    public interface IDrawing
    {
    }
}
